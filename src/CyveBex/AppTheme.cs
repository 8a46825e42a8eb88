/*
 * Holds the app's dark-and-red palette and factory methods that return new, pre-styled WinForms
 * controls, so screens share one look. The factories set only appearance and spacing. Callers add
 * the result to a parent, and everywhere except CreateBorderHost they set docking themselves. The
 * brand loaders read images embedded in the assembly and return null when the resource name is not
 * found.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace CyveBex;

internal static class AppTheme
{
    /// <summary>
    /// The blacks are background shades, lightest last. BrightRed is the usual text colour, and
    /// BorderRed is used for edges.
    /// </summary>
    public static readonly Color AppBlack = Color.FromArgb(8, 8, 8);
    public static readonly Color PanelBlack = Color.FromArgb(18, 18, 18);
    public static readonly Color PanelBlackAlt = Color.FromArgb(24, 24, 24);
    public static readonly Color Red = Color.FromArgb(232, 34, 34);
    public static readonly Color BrightRed = Color.FromArgb(255, 88, 88);
    public static readonly Color SoftRed = Color.FromArgb(255, 171, 171);
    public static readonly Color BorderRed = Color.FromArgb(110, 20, 20);

    /// <summary>
    /// AutoSize plus the padding grows the button around its text. The 8-pixel right margin spaces
    /// buttons laid out side by side.
    /// </summary>
    public static Button CreateActionButton(string text)
    {
        return new Button
        {
            Text = text,
            AutoSize = true,
            Padding = new Padding(14, 8, 14, 8),
            FlatStyle = FlatStyle.Flat,
            BackColor = PanelBlackAlt,
            ForeColor = BrightRed,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 8, 0)
        };
    }

    /// <summary>
    /// No scroll bars are drawn, so the surrounding layout must give the box room for its text.
    /// </summary>
    public static RichTextBox CreateReadOnlyBox()
    {
        return new RichTextBox
        {
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Color.Black,
            ForeColor = BrightRed,
            Font = new Font("Consolas", 10),
            DetectUrls = true,
            ScrollBars = RichTextBoxScrollBars.None
        };
    }

    public static CheckBox CreateCheckBox(string text, bool isChecked)
    {
        return new CheckBox
        {
            Text = text,
            AutoSize = true,
            Checked = isChecked,
            BackColor = PanelBlackAlt,
            ForeColor = BrightRed,
            Font = new Font("Segoe UI", 9.75f, FontStyle.Bold)
        };
    }

    public static TabPage CreateTabPage(string title)
    {
        return new TabPage
        {
            Text = title,
            BackColor = AppBlack,
            ForeColor = BrightRed,
            Padding = new Padding(8)
        };
    }

    public static BorderPanel CreateCardPanel()
    {
        return new BorderPanel
        {
            BackColor = PanelBlackAlt,
            Margin = new Padding(6),
            BorderColor = BorderRed
        };
    }

    /// <summary>
    /// The host's padding leaves a ring of its back colour showing around the filled content. With
    /// the defaults (padding 1, no backColor), content sits inside a 1-pixel BorderRed edge;
    /// padding 3 gives a 3-pixel edge.
    /// </summary>
    public static BorderPanel CreateBorderHost(Control content, int padding = 1, Color? backColor = null)
    {
        // This overwrites any docking the caller set, so the content always fills the host's
        // padded area.
        content.Dock = DockStyle.Fill;
        var host = new BorderPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(padding),
            BackColor = backColor ?? BorderRed,
            BorderColor = BorderRed,
            Margin = Padding.Empty
        };

        host.Controls.Add(content);
        return host;
    }

    public static Label CreateCardTitle(string text)
    {
        return new Label
        {
            Text = text,
            Height = 34,
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            ForeColor = BrightRed,
            BackColor = PanelBlackAlt
        };
    }

    public static Image? LoadBrandLogo()
    {
        // The stream is null when no embedded resource has exactly this name.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CyveBex.Assets.raltatec-logo.png");
        // GDI+ reads from an image's stream for as long as the image lives, so the image gets its
        // own copy in memory; the resource stream is disposed at the end of the method.
        var copy = new MemoryStream();
        stream?.CopyTo(copy);
        // When the resource is missing nothing is copied, and the empty copy is never decoded.
        return stream is null ? null : Image.FromStream(copy);
    }

    public static Icon? LoadBrandIcon()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CyveBex.Assets.raltatec-logo.ico");
        // A missing resource gives null rather than an exception, so callers must handle a form
        // without a custom icon.
        return stream is null ? null : new Icon(stream);
    }
}
