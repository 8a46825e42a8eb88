using System.Drawing;
using System.Windows.Forms;

namespace CyveBex;

/// <summary>
/// A panel that draws a 1-pixel frame in BorderColor around its client area.
/// </summary>
internal sealed class BorderPanel : Panel
{
    private Color _borderColor = AppTheme.BorderRed;

    public BorderPanel()
    {
        // Redrawing on resize keeps the frame on the new edges.
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public Color BorderColor
    {
        get => _borderColor;
        set
        {
            _borderColor = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(_borderColor);
        e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }
}
