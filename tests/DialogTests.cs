using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Licensing;
using Xunit;
using static a.Strings;
using static KnxScanner.Tests.Ui;

namespace KnxScanner.Tests
{
    public class DialogTests
    {
        [Fact]
        public void OptionsEnableTheLogFileForTheFollowingLines() => Run(settings =>
        {
            string folder = Path.Combine(Path.GetTempPath(), "knx-log-" + Guid.NewGuid().ToString("N"));
            MainForm form = Shown();
            // The options dialog is modal, so it is handled inside Modal while it is open.
            Modal<OptionsForm>(() => Click(Get<ThemedTab>(form, "optionsTab")), options =>
            {
                All<CheckBox>(options).Single().Checked = true;
                All<TextBox>(options).Single().Text = folder;
                Click(options, aju());
            });

            Assert.True(Reload().Enabled);
            // The log file name comes from apm() formatted with today's date.
            string file = Path.Combine(folder, string.Format(apm(), DateTime.Now));
            // One line right after enabling; the next AppendLog must add a second.
            Assert.Single(File.ReadAllLines(file));
            Call(form, "AppendLog", "next", ThemePalettes.Current.Text);
            Assert.Equal(2, File.ReadAllLines(file).Length);
        });

        [Fact]
        public void WelcomeShowsOnceAndNotBelowInterval5() => Run(settings =>
        {
            int shown = 0;
            // Every 20 ms any open NameEntryForm is counted and closed, so a modal welcome cannot
            // block the test.
            using var closer = new Timer { Interval = 20 };
            closer.Tick += (_, __) => { foreach (NameEntryForm w in Application.OpenForms.OfType<NameEntryForm>().ToList()) { shown++; w.Close(); } };
            closer.Start();
            // Saved false so the first window shows the welcome once.
            settings.ShowPreview = false;
            SettingsStore.Save();

            Shown();
            Pump(() => shown == 1);
            // Showing the welcome stores ShowPreview as true, so the second window does not show
            // it.
            Assert.True(Reload().ShowPreview);
            Shown();
            settings = Reload();
            settings.ShowPreview = false;
            // Interval 4 is below 5, so this window must not show it even with ShowPreview false.
            settings.Interval = 4;
            Shown();
            // Gives the closer timer time to catch a welcome that should not appear.
            Settle(500);

            Assert.Equal(1, shown);
        });

        [Fact]
        public void TrialRegistrationReportsTheRefusal() => Run(settings =>
        {
            var welcome = new NameEntryForm(Shown().Icon);
            welcome.Show();
            All<TextBox>(welcome).First().Text = "Jane";

            Click(welcome, abn());

            Pump(() => All<Label>(welcome).Any(l => l.Text == aoc()));
        });

        [Fact]
        public void AboutShowsNameAndVersionAndReportsRefusedFeedback() => Run(settings =>
        {
            MainForm form = Shown();
            Modal<AboutForm>(() => Click(Get<ThemedTab>(form, "aboutTab")), about =>
            {
                Assert.Contains(All<Label>(about), l => l.Text == aoq());
                Assert.Contains(All<Label>(about), l => l.Text == UpdateChecker.FormatCurrentVersion());
                All<TextBox>(about).First().Text = "works";
                Click(about, zr());
                Pump(() => All<Label>(about).Any(l => l.Text == aiz()));
            });
        });

        [Fact]
        public void LicenceSetupShowsUnknownStatusAndRefusals() => Run(settings =>
        {
            MainForm form = Shown();
            Modal<SetupDialog>(() => Click(Get<ThemedTab>(form, "setupTab")), setup =>
            {
                Assert.Contains(All<TextBox>(setup), t => t.Text == LicenseManager.GetMachineFingerprint());
                Pump(() => All<Label>(setup).Any(l => l.Text == aml()));
                // The result label is cleared before each click, so the wait only sees the new
                // reply.
                foreach (string button in new[] { aly(), aaq() })
                {
                    Label result = All<Label>(setup).Last();
                    result.Text = string.Empty;
                    Click(setup, button);
                    Pump(() => result.Text.StartsWith(ahs() + atq()));
                }
            });
        });
    }
}
