using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

// net48 lacks two WinForms members that the form calls: Application.SetHighDpiMode with its
// HighDpiMode, and TextBox.PlaceholderText. These extension members give them to net48.
internal enum HighDpiMode
{
    SystemAware
}

internal static class NetFrameworkExtensions
{
    private static readonly ConditionalWeakTable<TextBox, string> PlaceholderTexts = new();

    extension(Application)
    {
        /// <summary>
        /// Makes the process system DPI aware on Windows, where user32 offers it; returns whether
        /// that was done.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
        }
    }

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => PlaceholderTexts.TryGetValue(box, out var text) ? text : string.Empty;
            set
            {
                PlaceholderTexts.Remove(box);
                PlaceholderTexts.Add(box, value);
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();
}
