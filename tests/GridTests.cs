using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App.Licensing;
using Xunit;
using static a.Strings;
using static KnxScanner.Tests.Ui;

namespace KnxScanner.Tests
{
    public class GridTests
    {
        static DataGridView Grid(MainForm form, params KnxDevice[] found)
        {
            Call(form, "ShowDevices", found.ToList());
            return Get<DataGridView>(form, "resView");
        }

        static string Tip(MainForm form, DataGridViewCell cell)
        {
            // This event args type has only a non-public constructor. Its parameters are filled by
            // name: row and column index, null for the rest.
            ConstructorInfo ctor = typeof(DataGridViewCellToolTipTextNeededEventArgs).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0];
            var args = (DataGridViewCellToolTipTextNeededEventArgs)ctor.Invoke(ctor.GetParameters()
                .Select(p => p.Name == "rowIndex" ? cell.RowIndex : p.Name == "columnIndex" ? (object)cell.ColumnIndex : null).ToArray());
            // Calls the handler directly; a real tooltip would need mouse hover.
            Call(form, "ResCell_Tip", null, args);
            return args.ToolTipText;
        }

        [Fact]
        public void ColumnClickSortsByTheRawValue() => Run(settings =>
        {
            MainForm form = Shown();
            // Given unsorted as 100, 3, 20.
            DataGridView grid = Grid(form, new KnxDevice { ResponseMs = 100 }, new KnxDevice { ResponseMs = 3 }, new KnxDevice { ResponseMs = 20 });
            int column = Cell(grid, 0, apa()).ColumnIndex;
            long[] Order() => grid.Rows.Cast<DataGridViewRow>().Select(r => ((KnxDevice)r.DataBoundItem).ResponseMs).ToArray();
            // The protected header handler is called directly. The first click sorts ascending and
            // the second descending.
            void HeaderClick() => Call(grid, "OnColumnHeaderMouseClick",
                new DataGridViewCellMouseEventArgs(column, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)));

            HeaderClick();
            // The raw long is compared: as formatted text, 100 would sort before 20.
            Assert.Equal(new long[] { 3, 20, 100 }, Order());
            HeaderClick();
            Assert.Equal(new long[] { 100, 20, 3 }, Order());
        });

        [Fact]
        public void CellsAreFormattedAndExplainedByTooltips() => Run(settings =>
        {
            MainForm form = Shown();
            DataGridView grid = Grid(form,
                new KnxDevice { ResponseMs = 12, Secure = true, SecuredServices = "04v1", Medium = ada() + abw() + "(twisted pair)" },
                new KnxDevice { Secure = true, Medium = "7" },
                new KnxDevice { Medium = "(x)(y)" });

            Assert.Equal(string.Format(apf(), 12L), Cell(grid, 0, apa()).FormattedValue);
            Assert.Equal(agc(), Cell(grid, 0, agc()).FormattedValue);
            Assert.Equal(abc(), Cell(grid, 2, agc()).FormattedValue);
            Assert.Equal(ada(), Cell(grid, 0, afn()).FormattedValue);
            Assert.Equal("7", Cell(grid, 1, afn()).FormattedValue);

            Assert.Equal(aio(), Tip(form, Cell(grid, 0, afn())));
            Assert.Equal("7", Tip(form, Cell(grid, 1, afn())));
            // The tip is the text between the first '(' and the last ')': "(x)(y)" gives "x)(y".
            Assert.Equal("x)(y", Tip(form, Cell(grid, 2, afn())));
            Assert.Equal(ago(), Tip(form, Cell(grid, 0, agc())));
            Assert.Equal(agl(), Tip(form, Cell(grid, 1, agc())));
            // A device that is not secure gets no tooltip on that column.
            Assert.Null(Tip(form, Cell(grid, 2, agc())));
        });

        [Fact]
        public void RoleAndSecureCellsArePaintedAsChips() => Run(settings =>
        {
            MainForm form = Shown();
            DataGridView grid = Grid(form, new KnxDevice { Role = acd() + ach() + acf(), Secure = true });
            Color[] Paint(string column)
            {
                DataGridViewCell cell = Cell(grid, 0, column);
                var bounds = new Rectangle(0, 0, 300, 38);
                using var bitmap = new Bitmap(bounds.Width, bounds.Height);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    var e = new DataGridViewCellPaintingEventArgs(grid, g, bounds, bounds, 0, cell.ColumnIndex, DataGridViewElementStates.None,
                        cell.Value, cell.FormattedValue, string.Empty, cell.InheritedStyle, new DataGridViewAdvancedBorderStyle(), DataGridViewPaintParts.All);
                    Call(form, "ResCell_Paint", null, e);
                    Assert.True(e.Handled);
                }
                // Pixels in row-major order over the 300x38 cell.
                return Enumerable.Range(0, bounds.Width * bounds.Height).Select(i => bitmap.GetPixel(i % bounds.Width, i / bounds.Width)).ToArray();
            }

            // Each role part gets its own chip, tinted with its accent over the row's background.
            Color background = grid.Rows[0].Selected ? Cell(grid, 0, afl()).InheritedStyle.SelectionBackColor : ThemePalettes.Current.Surface;
            // Each channel must equal the accent at alpha 28 over the background, within 3. E.g.
            // background 255 and accent 0 give 227.
            bool Tinted(Color p, Color accent) => new[] { (p.R, background.R, accent.R), (p.G, background.G, accent.G), (p.B, background.B, accent.B) }
                .All(c => System.Math.Abs(c.Item1 - (c.Item2 + (c.Item3 - c.Item2) * 28 / 255.0)) < 3);
            Color[] role = Paint(afl());
            Assert.Contains(role, p => Tinted(p, ThemePalettes.Current.AccentPressed));
            Assert.Contains(role, p => Tinted(p, ThemePalettes.Current.Info));
            // The secure chip is drawn in exactly the Link colour.
            Assert.Contains(Paint(agc()), p => p.ToArgb() == ThemePalettes.Current.Link.ToArgb());
        });

        [Fact]
        public void ProgrammingModeRowsGetWarningColours() => Run(settings =>
        {
            MainForm form = Shown();
            DataGridView grid = Grid(form, new KnxDevice { ProgrammingMode = true }, new KnxDevice());

            Assert.Equal(ThemePalettes.Current.WarningSurface, grid.Rows[0].DefaultCellStyle.BackColor);
            Assert.Equal(ThemePalettes.Current.WarningText, grid.Rows[0].DefaultCellStyle.ForeColor);
            Assert.Equal(ThemePalettes.Current.Surface, grid.Rows[1].DefaultCellStyle.BackColor);
        });

        [Fact]
        public void CopyPutsTheValueOrTheRowOnTheClipboard() => Run(settings =>
        {
            MainForm form = Shown();
            DataGridView grid = Grid(form, new KnxDevice { IndividualAddress = "1.1.7", Name = "Dimmer", IP = "127.0.0.9", ResponseMs = 5 });
            // Opens the menu on the afd column, so miValue copies that cell.
            Call(form, "ResCell_ContextMenu", null, new DataGridViewCellContextMenuStripNeededEventArgs(Cell(grid, 0, afd()).ColumnIndex, 0));

            Get<ToolStripMenuItem>(form, "miValue").PerformClick();
            Assert.Equal("Dimmer", Clipboard.GetText());
            Get<ToolStripMenuItem>(form, "miRow").PerformClick();
            // The row is joined with apg() in column order; StartsWith because the later columns
            // follow.
            Assert.StartsWith("1.1.7" + apg() + "Dimmer" + apg() + "127.0.0.9", Clipboard.GetText());
        });
    }
}
