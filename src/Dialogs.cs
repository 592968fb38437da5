using System.Drawing;
using System.Windows.Forms;

namespace KnxScanner
{
    internal sealed class OptionsForm : Form { public OptionsForm(Icon icon) { Icon = icon; } }
    internal sealed class AboutForm : Form { public AboutForm(Icon icon) { Icon = icon; } }
    internal sealed class SetupDialog : Form { public SetupDialog(Icon icon) { Icon = icon; } }
    internal sealed class NameEntryForm : Form { public NameEntryForm(Icon icon) { Icon = icon; } }
    internal sealed class UpdateForm : Form { public UpdateForm(Icon icon, UpdateInfo? info, string? message) { Icon = icon; } }
    internal sealed class UpdateInfo { public string Version { get; set; } = string.Empty; }
    internal static class UpdateChecker
    {
        public static UpdateInfo? LatestUpdate { get; private set; }
        public static string FormatCurrentVersion() => string.Empty;
        public static System.Threading.Tasks.Task<UpdateInfo?> CheckForUpdateAsync(string current) => System.Threading.Tasks.Task.FromResult<UpdateInfo?>(null);
    }
}
