using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using App.Licensing;
using Xunit;
using static a.Strings;
using static KnxScanner.Tests.DeviceStandIn;
using static KnxScanner.Tests.Ui;

namespace KnxScanner.Tests
{
    public class ScanTests : IClassFixture<DeviceStandIn>
    {
        static readonly string Router = Device("Router Hall", "1.0.0", "00:24:6d:01:02:03");
        static readonly string Interface = Device("Interface Office", "1.1.250", "00:24:6d:0a:0b:0c");
        static readonly string Sensor = Device("Sensor Roof", "1.1.12", "00:24:6d:10:20:30");
        readonly DeviceStandIn devices;

        public ScanTests(DeviceStandIn devices) { this.devices = devices; }

        /// <summary>
        /// A one-second timeout keeps each scan pass short, and the tests pump the UI until a pass
        /// ends.
        /// </summary>
        static MainForm ShownWithShortTimeout()
        {
            MainForm form = Shown();
            Get<NumericUpDown>(form, "timeout").Value = 1;
            return form;
        }

        [Fact]
        public void ManualScanListsTheDevices() => Run(settings =>
        {
            devices.Answer(Router, Interface);
            MainForm form = ShownWithShortTimeout();
            DataGridView grid = Get<DataGridView>(form, "resView");

            Click(Get<ThemedButton>(form, "scanButton"));
            // A re-enabled button alone could be seen before the grid is filled, so the wait also
            // needs rows.
            Pump(() => Get<ThemedButton>(form, "scanButton").Enabled && grid.Rows.Count > 0);

            Assert.Equal(2, grid.Rows.Count);
            // Row order is not asserted, so the router row is found by its "1.0.0" cell.
            int router = Enumerable.Range(0, 2).Single(r => (string)Cell(grid, r, aow()).FormattedValue == "1.0.0");
            Assert.Equal("Router Hall", Cell(grid, router, afd()).FormattedValue);
            Assert.Equal("127.0.0.2", Cell(grid, router, aox()).FormattedValue);
            // The address is given in lowercase but is expected in uppercase in the grid.
            Assert.Equal("00:24:6D:01:02:03", Cell(grid, router, afi()).FormattedValue);
            Assert.Equal(ahm(), Get<Label>(form, "statusLabel").Text);
            Assert.Contains(aih(), Get<RichTextBox>(form, "logBox").Text);
        });

        [Fact]
        public void UnansweredScanTakesTheEmptyPath() => Run(settings =>
        {
            // With no answers, the pass finds nothing and the grid stays empty.
            devices.Answer();
            MainForm form = ShownWithShortTimeout();

            Click(Get<ThemedButton>(form, "scanButton"));
            // No rows ever appear here, so only the re-enabled button marks the end.
            Pump(() => Get<ThemedButton>(form, "scanButton").Enabled);

            Assert.Equal(0, Get<DataGridView>(form, "resView").Rows.Count);
            Assert.Equal(ahg(), Get<Label>(form, "statusLabel").Text);
            Assert.Contains(ahj(), Get<RichTextBox>(form, "logBox").Text);
        });

        [Fact]
        public void AutoScanLogsVanishedAndNewDevicesAndStopUnlocks() => Run(settings =>
        {
            devices.Answer(Router, Interface);
            MainForm form = ShownWithShortTimeout();
            RichTextBox log = Get<RichTextBox>(form, "logBox");
            // The first pass logs one change per device (2); swapping Interface for Sensor adds
            // one vanished and one new line (4).
            int Changes() => Regex.Matches(log.Text, atd()).Count;

            Click(Get<ThemedButton>(form, "autoScan"));
            Pump(() => Changes() == 2);
            // Manual scanning stays locked while auto scan runs.
            Assert.False(Get<ThemedButton>(form, "scanButton").Enabled);
            devices.Answer(Router, Sensor);
            // The second pass starts only after the interval, so this wait is longer.
            Pump(() => Changes() == 4, 30000);

            // Each change line is coloured: red for the vanished device, green for the new one.
            var colours = Enumerable.Range(0, log.Lines.Length).Where(i => log.Lines[i].EndsWith(atd())).Skip(2).Select(i =>
            {
                // The colour is read from the last character of each change line.
                log.Select(log.GetFirstCharIndexFromLine(i) + log.Lines[i].Length - 1, 1);
                return log.SelectionColor;
            }).ToList();
            Assert.Contains(ThemePalettes.Current.Danger, colours);
            Assert.Contains(ThemePalettes.Current.Success, colours);
            // The snapshot keeps only the latest pass, with Interface dropped. It is sorted
            // because a HashSet has no order.
            Assert.Equal(new[] { "1.0.0 Router Hall 127.0.0.2", "1.1.12 Sensor Roof 127.0.0.3" },
                Get<System.Collections.Generic.HashSet<string>>(form, "snap").OrderBy(s => s));

            // The second click stops auto scan and unlocks the controls.
            Click(Get<ThemedButton>(form, "autoScan"));
            Assert.True(Get<ThemedButton>(form, "scanButton").Enabled);
            Assert.True(Get<NumericUpDown>(form, "timeout").Enabled && Get<NumericUpDown>(form, "interval").Enabled);
            Assert.Contains(ahy(), log.Text);
        });

        [Fact]
        public void AdapterListHoldsAllInterfacesAndLoAndKeepsTheChoice() => Run(settings =>
        {
            // Title holds the chosen adapter key; clearing it makes the form start on the first
            // entry, whose key is null.
            settings.Title = null;
            MainForm first = Shown();
            ComboBox network = Get<ThemedComboBox>(first, "network");
            string Key(object item) => (string)item.GetType().GetField("InterfaceKey").GetValue(item);

            Assert.Null(Key(network.Items[0]));
            Assert.Equal(aeu(), network.Items[0].ToString());
            Assert.Equal(0, network.SelectedIndex);
            network.SelectedIndex = Enumerable.Range(0, network.Items.Count).Single(i => Key(network.Items[i]) == "lo");
            // The refresh rebuilds the list, and the chosen entry must survive it.
            Click(Get<ThemedButton>(first, "refreshButton"));

            Assert.Equal("lo", Key(network.SelectedItem));
            // The choice is persisted, and a new form restores it.
            Assert.Equal("lo", Reload().Title);
            Assert.Equal("lo", Key(Get<ThemedComboBox>(Shown(), "network").SelectedItem));
        });
    }
}
