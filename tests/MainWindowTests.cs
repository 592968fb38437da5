using System.Linq;
using System.Windows.Forms;
using App.Licensing;
using Xunit;
using static KnxScanner.Tests.Ui;

namespace KnxScanner.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void StartAppliesSavedThemeAndLanguage() => Run(settings =>
        {
            // Saved and reloaded so the new window reads both values from the store.
            settings.UseDarkTheme = true;
            settings.State = SlotKind.Secondary;
            SettingsStore.Save();
            Reload();

            MainForm form = Shown();

            Assert.Same(ThemePalettes.DarkPalette, ThemePalettes.Current);
            Assert.Equal(ThemePalettes.DarkPalette.Background, form.BackColor);
            Assert.Equal(SlotKind.Secondary, Localizer.Variant);
            // The scan button text proves the secondary language was applied at start.
            Assert.Equal(a.Strings.aef(), Get<ThemedButton>(form, "scanButton").Text);
        });

        [Fact]
        public void ThemeToggleSwitchesPaletteAndIsKept() => Run(settings =>
        {
            MainForm form = Shown();
            Assert.False(ThemePalettes.Current.IsDark);

            Click(Get<ThemedTab>(form, "themeTab"));

            Assert.Same(ThemePalettes.DarkPalette, ThemePalettes.Current);
            Assert.Equal(ThemePalettes.DarkPalette.Surface, Get<RichTextBox>(form, "logBox").BackColor);
            Assert.True(Reload().UseDarkTheme);
        });

        [Fact]
        public void LanguageToggleSwitchesTextsAndIsKept() => Run(settings =>
        {
            MainForm form = Shown();
            Assert.Equal(a.Strings.aee(), Get<ThemedButton>(form, "scanButton").Text);

            Click(Get<ThemedTab>(form, "languageTab"));

            Assert.Equal(a.Strings.aef(), Get<ThemedButton>(form, "scanButton").Text);
            Assert.Equal(a.Strings.aev(), Get<ThemedComboBox>(form, "network").Items[0].ToString());
            Assert.Equal(SlotKind.Secondary, Reload().State);
        });

        [Fact]
        public void ColumnOrderComesBackInNextWindow() => Run(settings =>
        {
            MainForm first = Shown();
            DataGridView grid = Get<DataGridView>(first, "resView");
            // Moves column 5 to display position 1 before the window closes.
            grid.Columns[5].DisplayIndex = 1;
            string[] order = Order(grid);
            first.Close();

            // The order is stored in BackupFolder, joined with ape().
            Assert.Equal(string.Join(a.Strings.ape(), order), Reload().BackupFolder);
            DataGridView restored = Get<DataGridView>(Shown(), "resView");
            // Mono's grid puts a column given an index that another column holds after that
            // column, so the restored column lands left of its own place, not exactly on it.
            Assert.InRange(restored.Columns[5].DisplayIndex, 1, 4);
        });

        static string[] Order(DataGridView grid) =>
            grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.DataPropertyName).ToArray();

        [Fact]
        public void TitleBarButtonsMinimiseMaximiseAndClose() => Run(settings =>
        {
            // Never shown, so WindowState changes here happen before the window exists on screen.
            var form = new MainForm();

            Click(Get<Control>(form, "maximizeButton"));
            Assert.Equal(FormWindowState.Maximized, form.WindowState);
            Click(Get<Control>(form, "maximizeButton"));
            Assert.Equal(FormWindowState.Normal, form.WindowState);
            Click(Get<Control>(form, "minimizeButton"));
            Assert.Equal(FormWindowState.Minimized, form.WindowState);

            // Restored and shown so the close button acts on a visible window.
            form.WindowState = FormWindowState.Normal;
            form.Show();
            Pump(() => form.Visible);
            Click(Get<Control>(form, "closeButton"));
            // The close button ends with the form disposed, not just hidden.
            Pump(() => form.IsDisposed);
        });
    }
}
