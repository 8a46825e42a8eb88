using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using CyveBex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyveBex.Tests;

/// <summary>
/// Drives the real window as a user would: open a tab, click a button by its text, wait for the
/// grid or box to show the result.
/// </summary>
internal static class FormDriver
{
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    /// <summary>
    /// Runs the test on the one UI thread that all tests share, with a new window shown, so the
    /// form's async handlers come back to that thread as they do in the program.
    /// </summary>
    public static void Run(Action<RepairForm> test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try
            {
                using var form = new RepairForm();
                form.Show();
                test(form);
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            done.Set();
        });
        done.Wait();
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (var item in work.GetConsumingEnumerable())
            {
                item();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    public static TabPage OpenTab(RepairForm form, string title)
    {
        var tabs = All(form).OfType<TabControl>().Single();
        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(page => page.Text == title);
        Application.DoEvents();
        return tabs.SelectedTab;
    }

    public static Button Button(Control page, string text) => All(page).OfType<Button>().Single(button => button.Text == text);

    public static void Click(Control page, string text) => Button(page, text).PerformClick();

    public static string Box(Control page) => All(page).OfType<RichTextBox>().First().Text;

    public static string Log(RepairForm form) => All(form).OfType<RichTextBox>().Last().Text;

    public static string Summary(Control page) => All(page).OfType<Label>().Single(label => label.TextAlign == System.Drawing.ContentAlignment.MiddleLeft).Text;

    public static List<T> Rows<T>(Control page) =>
        All(page).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Select(row => (T)row.DataBoundItem).ToList();

    public static void Select<T>(Control page, Func<T, bool> match)
    {
        var grid = All(page).OfType<DataGridView>().Single();
        grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(row => match((T)row.DataBoundItem)).Cells[0];
        Application.DoEvents();
    }

    public static void WaitFor(Func<bool> condition, string what, int seconds = 90)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException($"Timed out waiting for {what}.");
            }

            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Where the explorer.exe and regedit.exe stand-ins write what they were asked to open.
    /// </summary>
    public static string WindowsRequestLog => Path.Combine(Path.GetTempPath(), "cyvebex-windows-requests.log");
}
