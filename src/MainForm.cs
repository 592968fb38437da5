/*
 * Runs the main window of a device-discovery tool. The window extends its client area over the
 * native caption and paints its own title bar. It also holds a toolbar for a single scan or a
 * repeating auto scan on a chosen adapter, a results grid bound to a list of KnxDevice, and a
 * colored activity log that can be mirrored to a file. A scan runs KnxDiscovery.Scan on the thread
 * pool. ShowDevices then rebinds the grid, StyleRows and the cell painting handlers restyle it,
 * and SetStatus and AppendLog report the result, marshaling to the UI thread when needed.
 * SettingsStore carries theme, language, selected adapter and column order between runs and is
 * saved whenever one of them changes. Theme and language switches are wrapped in
 * BeginBulkUpdate/EndBulkUpdate so all their changes repaint once, and the snap field lets each
 * auto round log which devices appeared or vanished since the previous scan.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using a;
using KnxScanner;

namespace App.Licensing
{
    /// <summary>
    /// CreateParams and WndProc cooperate: the style bits keep the native frame, resizing and
    /// min/max behaviour, while WM_NCCALCSIZE hands the caption area to the client, where titleBar
    /// is drawn.
    /// </summary>
    public sealed class MainForm : Form
    {
        readonly ThemedButton scanButton;
        readonly ThemedButton autoScan;
        /// <summary>
        /// True from the first auto-scan click until the stop click or a failed round; Scan and
        /// ToggleAutoScan both read it to decide which controls to re-enable.
        /// </summary>
        bool autoRunning;
        readonly ThemedTab themeTab;
        readonly ThemedTab aboutTab;
        readonly ThemedTab setupTab;
        readonly ThemedTab languageTab;
        readonly ThemedTab optionsTab;
        readonly ThemedTab updateTab;
        readonly Label versionLabel;
        readonly NumericUpDown timeout;
        readonly NumericUpDown interval;
        readonly Label lblNetwork;
        readonly ThemedComboBox network;
        readonly ThemedButton refreshButton;
        /// <summary>
        /// Set while RefreshNetworks rebuilds the combo box so that NetChanged does not save the
        /// transient selections made during the rebuild.
        /// </summary>
        bool networksRefreshing;
        const int TitleBarHeight = 40;
        readonly Panel titleBar;
        readonly PictureBox titleIcon;
        readonly Label titleLabel;
        readonly CaptionButton minimizeButton;
        readonly CaptionButton maximizeButton;
        readonly CaptionButton closeButton;
        readonly Panel toolbar;
        readonly Label lblTimeout;
        readonly Label lblTimeoutUnit;
        readonly Label lblInterval;
        readonly Label lblIntervalUnit;
        readonly Panel resContainer;
        readonly DataGridView resView;
        readonly ContextMenuStrip cellMenu;
        readonly ToolStripMenuItem miValue;
        readonly ToolStripMenuItem miRow;
        /// <summary>
        /// The cell under the last right-click, captured by ResCell_ContextMenu and read by
        /// CopyValue and CopyRow; null until a menu has been opened on a cell.
        /// </summary>
        DataGridViewCell? activeCell;
        /// <summary>
        /// Guards SaveColumnOrder while RestoreColumnOrder assigns DisplayIndex values, since each
        /// assignment raises ColumnDisplayIndexChanged.
        /// </summary>
        bool columnsLoading;
        readonly SplitContainer splitter;
        readonly Panel logPanel;
        readonly Panel logContainer;
        readonly Label logHeader;
        readonly RichTextBox logBox;
        readonly Panel footer;
        readonly Label statusLabel;
        /// <summary>
        /// Created fresh on every auto-scan start; cancelled by the stop click and by
        /// OnFormClosing.
        /// </summary>
        CancellationTokenSource? autoCts;

        /// <summary>
        /// Sent through SendMessage with false to stop painting and with true to resume it;
        /// BeginBulkUpdate and EndBulkUpdate use it as a pair.
        /// </summary>
        const int WM_SETREDRAW = 11;
        const uint RDW_INVALIDATE = 1, RDW_ERASE = 4, RDW_ALLCHILDREN = 128, RDW_FRAME = 1024;
        // Extend the client area over the caption so the title bar can be custom-painted. Keep borders & top edge.
        const int WM_NCCALCSIZE = 131, WM_NCHITTEST = 132, WM_GETMINMAXINFO = 36;
        const int HTCLIENT = 1, HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13,
            HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
        const int ResizeBorder = 7;
        const int SM_CXFRAME = 32, SM_CYFRAME = 33, SM_CXPADDEDBORDER = 92;
        const int WM_NCLBUTTONDOWN = 161;

        // ------- DWM: rounded corners (Windows 11) + dark title bar -------
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int v, int sz);
        [DllImport("user32.dll")] static extern int SendMessage(IntPtr h, int msg, bool w, int l);
        [DllImport("user32.dll")] static extern bool RedrawWindow(IntPtr h, IntPtr r, IntPtr u, uint f);
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] static extern int SetWindowTheme(IntPtr h, string? a, string? id);
        [DllImport("uxtheme.dll", EntryPoint = "#135", SetLastError = true)] static extern int SetPreferredAppMode(int p);
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr p, ChildWindowCallback f, IntPtr l);
        [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr h);
        [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Adding these style bits to the form keeps the system menu, the thick resize
                // frame and the minimize and maximize behaviour, even though the caption itself is
                // covered by client area.
                cp.Style |= 0xC70000;   // WS_CAPTION | WS_SYSMENU | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX
                return cp;
            }
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                // Limits maximizing to the working area of the monitor that holds the window, so
                // the taskbar stays visible. For a monitor at (0,0) sized 1920x1080 with a 40 px
                // bottom taskbar, MaxPosition becomes (0,0) and MaxSize becomes 1920x1040.
                // MaxPosition is taken relative to the monitor bounds, so it also works on a
                // secondary screen.
                case WM_GETMINMAXINFO:
                    var mmi = (MinMaxInfo)Marshal.PtrToStructure(m.LParam, typeof(MinMaxInfo));
                    var screen = Screen.FromHandle(Handle);
                    mmi.MaxPosition.X = screen.WorkingArea.Left - screen.Bounds.Left;
                    mmi.MaxPosition.Y = screen.WorkingArea.Top - screen.Bounds.Top;
                    mmi.MaxSize.X = screen.WorkingArea.Width;
                    mmi.MaxSize.Y = screen.WorkingArea.Height;
                    // Feeding MinimumSize into the tracking minimum makes drag-resizing stop at
                    // the same 1128x520 the form enforces.
                    mmi.MinTrackSize.X = MinimumSize.Width;
                    mmi.MinTrackSize.Y = MinimumSize.Height;
                    Marshal.StructureToPtr(mmi, m.LParam, true);
                    m.Result = IntPtr.Zero;
                    return;
                case WM_NCCALCSIZE:
                    // A nonzero wParam means lParam points at the proposed window rectangle, whose
                    // first RECT this code rewrites in place into the client rectangle.
                    if (m.WParam != IntPtr.Zero)
                    {
                        // When maximized, the window extends past the screen by the frame
                        // thickness, so the rectangle is shrunk by frame plus padded border on
                        // every side. Without this, the top of the title bar and the edges would
                        // be drawn off-screen. The default handler is skipped and 0 is returned.
                        if (IsZoomed(Handle))
                        {
                            var frameX = GetSystemMetrics(SM_CXFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER);
                            var frameY = GetSystemMetrics(SM_CYFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER);
                            var np = (WindowRect)Marshal.PtrToStructure(m.LParam, typeof(WindowRect));
                            np.Left += frameX; np.Top += frameY; np.Right -= frameX; np.Bottom -= frameY;
                            Marshal.StructureToPtr(np, m.LParam, false);
                            m.Result = IntPtr.Zero;
                            return;
                        }
                        var p = (WindowRect)Marshal.PtrToStructure(m.LParam, typeof(WindowRect));
                        // The default handler computes the client rectangle with frame borders and
                        // caption. Restoring only the original Top afterwards removes the caption
                        // height while keeping the left, right and bottom borders usable for
                        // resizing.
                        int originalTop = p.Top; base.WndProc(ref m);
                        var after = (WindowRect)Marshal.PtrToStructure(m.LParam, typeof(WindowRect));
                        after.Top = originalTop; Marshal.StructureToPtr(after, m.LParam, false);
                        return;
                    }
                    break;
            }
            // Every other message, and WM_NCCALCSIZE with a zero wParam, takes the default path.
            base.WndProc(ref m);
        }

        void TitleDrag()
        {
            // Releasing the mouse capture first lets the faked non-client press start the system's
            // own window-move loop, as if the native caption had been pressed.
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        void TitleBar_MouseDown(object? s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // A double press toggles maximize instead of starting a drag, mirroring what a native
            // caption does; other buttons are ignored.
            if (e.Clicks == 2) ToggleMaximize();
            else TitleDrag();
        }

        readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// The collection bound to the results grid; ShowDevices replaces its contents after every
        /// scan.
        /// </summary>
        readonly SortableBindingList<KnxDevice> devices = new SortableBindingList<KnxDevice>();
        /// <summary>
        /// The font for the pill-shaped chips drawn in the role and secure columns; it is shared by
        /// ResCell_Paint and DrawSecureTag, so both measure text the same way.
        /// </summary>
        readonly Font chipFont = new Font(Strings.zm(), 8f);
        Color statusAccent = ThemePalettes.Current.TextMuted;          // Colors the small dot just to the left of the status text.
        HashSet<string> snap = new HashSet<string>();  // Previous scan's device keys, for the log highlights.
        /// <summary>
        /// Holds the grid's autosize mode between BeginBulkUpdate and EndBulkUpdate; it has one
        /// slot, so those calls must not nest.
        /// </summary>
        DataGridViewAutoSizeColumnsMode savedAutoSizeMode = DataGridViewAutoSizeColumnsMode.AllCells;

        public MainForm()
        {
            // The palette and language are chosen from settings before any control is built,
            // because ApplyTexts and ApplyTheme at the end read them.
            ThemePalettes.Current = SettingsStore.GetCurrent().UseDarkTheme ? ThemePalettes.DarkPalette : ThemePalettes.LightPalette;
            Localizer.Variant = SettingsStore.GetCurrent().State;
            Text = Strings.aoq();
            // A failure to read the executable's icon leaves the default icon; the title icon
            // below falls back to this Icon when no embedded logo bitmap is produced.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Width = 1160; Height = 740; StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1128, 520);
            Font = new Font(Strings.zk(), 9.5f);
            AutoScaleMode = AutoScaleMode.Dpi;

            // Custom title bar (no native caption)
            titleBar = new Panel { Dock = DockStyle.Top, Height = TitleBarHeight };
            // The 20x20 icon at (12,10) centres in the 40 px bar; TitleBarLayout recomputes the
            // vertical position when the bar height changes.
            titleIcon = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(20, 20), Location = new Point(12, 10), BackColor = Color.Transparent };
            try { titleIcon.Image = EmbeddedResources.CreateLogoBitmap(20) ?? (Icon != null ? new Icon(Icon, 20, 20).ToBitmap() : null); } catch { }
            titleLabel = new Label
            {
                Text = Strings.aoq(), Font = new Font(Strings.zm(), 10.5f), AutoSize = true,
                Location = new Point(40, 0), BackColor = Color.Transparent
            };
            themeTab = new ThemedTab { Width = 82 }; themeTab.Click += (_, __) => ToggleTheme();
            languageTab = new ThemedTab { Width = 46 }; languageTab.Click += (_, __) => ToggleLanguage();
            aboutTab = new ThemedTab { Width = 72 };
            aboutTab.Click += (_, __) => { using (var d = new AboutForm(Icon)) d.ShowDialog(this); };
            setupTab = new ThemedTab { Width = 92 };
            setupTab.Click += (_, __) => { using (var d = new SetupDialog(Icon)) d.ShowDialog(this); };
            optionsTab = new ThemedTab { Width = 118 }; optionsTab.Click += (_, __) => ShowOptions();
            // The update tab starts hidden and is shown only by ShowUpdateAvailable;
            // TitleBarLayout skips invisible tabs, so it takes no space until then.
            updateTab = new ThemedTab { Width = 104 }; updateTab.Active = true; updateTab.Visible = false;
            updateTab.Click += (_, __) => ShowUpdateDialog(UpdateChecker.LatestUpdate);
            minimizeButton = new CaptionButton(CaptionButton.ButtonKind.Min) { Size = new Size(46, TitleBarHeight) };
            minimizeButton.Click += (_, __) => WindowState = FormWindowState.Minimized;
            maximizeButton = new CaptionButton(CaptionButton.ButtonKind.Max) { Size = new Size(46, TitleBarHeight) };
            // Lets the maximize button query the form's state each time it paints, so its glyph
            // can follow maximize and restore.
            maximizeButton.TrackMaximized(() => WindowState == FormWindowState.Maximized);
            maximizeButton.Click += (_, __) => ToggleMaximize();
            closeButton = new CaptionButton(CaptionButton.ButtonKind.Close) { Size = new Size(46, TitleBarHeight) };
            closeButton.Click += (_, __) => Close();
            titleBar.Controls.AddRange(new Control[] { titleIcon, titleLabel, updateTab, themeTab, languageTab, setupTab, aboutTab, optionsTab, minimizeButton, maximizeButton, closeButton });
            titleBar.Resize += (_, __) => TitleBarLayout();
            // Dragging works on the bare bar, the icon and the title text; tabs and caption
            // buttons keep their own clicks.
            foreach (var c in new Control[] { titleBar, titleIcon, titleLabel }) c.MouseDown += TitleBar_MouseDown;

            // Toolbar
            toolbar = new Panel { Dock = DockStyle.Top, Height = 64 };
            // Draws a one-pixel border line along the bottom edge of the toolbar in the current
            // palette's border colour, read at paint time so theme switches apply.
            toolbar.Paint += (_, e) => {
                using (var p = new Pen(ThemePalettes.Current.Border))
                    e.Graphics.DrawLine(p, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1); };
            scanButton = new ThemedButton { Text = Strings.aee(), Location = new Point(24, 13), Size = new Size(120, 38) };
            scanButton.Click += async (_, __) => await Scan();
            // The timeout spinner allows 1 to 9 and starts at 4; Scan and ScanAndCompare multiply
            // it by 1000 into milliseconds.
            lblTimeout = Lab(Strings.aeh(), 160, 24); timeout = Num(222, 15, 52, 1, 9, 4);
            lblTimeoutUnit = Lab(Strings.aor(), 278, 24);
            autoScan = new ThemedButton { Text = Strings.aej(), Location = new Point(312, 13), Size = new Size(176, 38) };
            autoScan.Outlined = true; autoScan.Click += async (_, __) => await ToggleAutoScan();
            // The interval spinner allows 10 to 600 and starts at 10; AutoLoop waits that many
            // seconds between rounds.
            lblInterval = Lab(Strings.aem(), 508, 24); interval = Num(572, 15, 58, 10, 600, 10);
            lblIntervalUnit = Lab(Strings.aor(), 636, 24);
            lblNetwork = Lab(Strings.aes(), 676, 24);
            network = new ThemedComboBox { Location = new Point(740, 15), Width = 290 };
            network.SelectedIndexChanged += NetChanged;
            // Opening the drop-down re-enumerates adapters, so one plugged in after start-up
            // appears without restarting.
            network.DropDown += (_, __) => RefreshNetworks();
            refreshButton = new ThemedButton { Text = Strings.aos() };
            refreshButton.Outlined = true;
            refreshButton.Size = new Size(38, 30);
            refreshButton.Location = new Point(1038, 15);
            refreshButton.Font = new Font(Strings.aot(), 13f);
            refreshButton.Click += (_, __) => RefreshNetworks();
            toolbar.Controls.AddRange(new Control[]
            {
                scanButton, lblTimeout, timeout, lblTimeoutUnit, autoScan, lblInterval, interval, lblIntervalUnit, lblNetwork, network, refreshButton
            });

            // The spinners and the combo box are centred on their labels rather than on the fixed
            // y values above, which absorbs font and DPI differences.
            AlignVertically(timeout, lblTimeout);
            AlignVertically(interval, lblInterval);
            AlignVertically(network, lblNetwork);
            refreshButton.Top = network.Top + (network.Height - refreshButton.Height) / 2;
            refreshButton.Left = network.Right + 8;
            tip.SetToolTip(refreshButton, Localizer.Translate(Strings.aew()));
            // This runs before the grid exists; it only needs the combo box and settings.
            RefreshNetworks();

            // Results grid
            resView = CreateResultsGrid();
            // Columns are declared in CreateResultsGrid with AutoGenerateColumns off, so binding
            // shows only those columns.
            resView.DataSource = devices;
            // Restoring order after binding means the saved DisplayIndex values apply to the final
            // column set.
            RestoreColumnOrder();
            resContainer = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 8) };
            resContainer.Controls.Add(resView);
            miValue = new ToolStripMenuItem(Localizer.Translate(Strings.agq()), null, (_, __) => CopyValue());
            miRow = new ToolStripMenuItem(Localizer.Translate(Strings.agt()), null, (_, __) => CopyRow());
            cellMenu = new ContextMenuStrip { ShowImageMargin = false };
            cellMenu.Items.AddRange(new ToolStripItem[] { miValue, miRow });
            // The DarkColorTable renderer is applied to the cell menu regardless of the current
            // theme, while ApplyTheme sets its back and fore colours from the palette.
            cellMenu.Renderer = new ToolStripProfessionalRenderer(new DarkColorTable());

            // Activity header + colored log box
            logHeader = new Label
            {
                Dock = DockStyle.Top, Height = 26,
                Text = Strings.aou(), TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(Strings.zm(), 9f)
            };
            logBox = new RichTextBox
            {
                Dock = DockStyle.Fill, ReadOnly = true, Font = new Font(Strings.abe(), 9f),
                BorderStyle = BorderStyle.None
            };
            logContainer = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            logContainer.Controls.Add(logBox);
            logPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 12) };
            logPanel.Controls.Add(logContainer); logPanel.Controls.Add(logHeader);
            splitter = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 4,
            };
            splitter.Panel1.Controls.Add(resContainer);
            splitter.Panel2.Controls.Add(logPanel);
            // Panel2MinSize keeps at least 120 px of log visible however the splitter is dragged.
            splitter.Panel2MinSize = 120;
            splitter.HandleCreated += (_, __) =>
            {
                // The 62% split can only be set once the container has a real height; it throws if
                // the result conflicts with the minimum panel sizes, and in that case the default
                // split is kept.
                try { splitter.SplitterDistance = (int)(splitter.Height * 0.62); } catch { }
            };

            // Bottom status strip
            footer = new Panel { Dock = DockStyle.Bottom, Height = 32 };
            footer.Paint += Footer_Paint;
            statusLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(32, 0, 0, 0), Text = Strings.agx() };
            // Anchored right but placed by VersionLayout on every footer resize, since AutoSize
            // text width varies with font and DPI.
            versionLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right, Text = VersionString() + Strings.aov(), Font = new Font(Strings.zk(), 8.5f), BackColor = Color.Transparent };
            footer.Controls.Add(versionLabel); footer.Controls.Add(statusLabel); footer.Resize += (_, __) => VersionLayout();

            // The Fill splitter is added first and the title bar last, so docking stacks the title
            // bar at the very top, the toolbar under it and the footer at the bottom, and the
            // splitter fills the rest.
            Controls.Add(splitter); Controls.Add(footer); Controls.Add(toolbar); Controls.Add(titleBar);
            ApplyTexts();
            ApplyThemeWithoutFlicker();
        }

        void ToggleLanguage()
        {
            // Any variant other than Primary switches to Primary, and Primary switches to
            // Secondary, so a repeat click alternates between the two.
            Localizer.Variant = Localizer.Variant != SlotKind.Primary ? SlotKind.Primary : SlotKind.Secondary;
            SettingsStore.GetCurrent().State = Localizer.Variant;
            SettingsStore.Save();
            // The text changes resize tabs and column headers; the bulk update keeps the grid from
            // re-autosizing after every header change.
            BeginBulkUpdate();
            try
            {
                ApplyTexts();
                RefreshAllInterfacesLabel();
                languageTab.Redraw();
                aboutTab.Redraw();
                setupTab.Redraw();
                themeTab.Redraw();
                optionsTab.Redraw();
            }
            finally { EndBulkUpdate(); }
        }

        void RefreshAllInterfacesLabel()
        {
            // Only the first entry, the all-interfaces item with a null key, carries translated
            // text; adapter names come from the adapters and are left alone.
            if (network.Items.Count > 0)
            {
                var first = network.Items[0] as InterfaceItem;
                if (first != null && first.InterfaceKey == null)
                {
                    first.DisplayText = Localizer.Translate(Strings.aet());
                    // Changing DisplayText does not notify the combo box, so it is invalidated to
                    // repaint the shown text.
                    network.Invalidate();
                }
            }
        }

        void ApplyTexts()
        {
            aboutTab.Text = Localizer.Translate(Strings.adx());
            setupTab.Text = Localizer.Translate(Strings.anm());
            languageTab.Text = Localizer.Translate(Strings.aea());
            optionsTab.Text = Localizer.Translate(Strings.ajb());
            themeTab.Text = ThemePalettes.Current.IsDark ? Localizer.Translate(Strings.adu()) : Localizer.Translate(Strings.adr());
            scanButton.Text = Localizer.Translate(Strings.aed());
            lblTimeout.Text = Localizer.Translate(Strings.aeg());
            autoScan.Text = Localizer.Translate(Strings.aei());
            lblInterval.Text = Localizer.Translate(Strings.ael());
            lblNetwork.Text = Localizer.Translate(Strings.aer());
            tip.SetToolTip(refreshButton, Localizer.Translate(Strings.aew()));
            logHeader.Text = Strings.zo() + Localizer.Translate(Strings.aeo());
            miValue.Text = Localizer.Translate(Strings.agq());
            miRow.Text = Localizer.Translate(Strings.agt());
            // Headers are matched by DataPropertyName, which stays fixed while users reorder
            // columns. Any column not in the table keeps its current header text.
            foreach (DataGridViewColumn c in resView.Columns)
            {
                string prop = c.DataPropertyName;
                string? key =
                    prop == Strings.aow() ? Strings.aez() :
                    prop == Strings.afd() ? Strings.afc() :
                    prop == Strings.aox() ? Strings.afe() :
                    prop == Strings.afi() ? Strings.afh() :
                    prop == Strings.afl() ? Strings.afj() :
                    prop == Strings.agc() ? Strings.agb() :
                    prop == Strings.afn() ? Strings.afm() :
                    prop == Strings.aoz() ? Strings.afo() :
                    prop == Strings.aoy() ? Strings.afq() :
                    prop == Strings.afu() ? Strings.aft() :
                    prop == Strings.afx() ? Strings.afv() :
                    prop == Strings.apa() ? Strings.afy() :
                    null;
                c.HeaderText = key != null ? Localizer.Translate(key) : c.HeaderText;
                if (c.DataPropertyName == Strings.aow())
                    c.HeaderCell.ToolTipText = Localizer.Translate(Strings.age());
                if (c.DataPropertyName == Strings.apa())
                    c.HeaderCell.ToolTipText = Localizer.Translate(Strings.agh());
                if (c.DataPropertyName == Strings.agc())
                    c.HeaderCell.ToolTipText = Localizer.Translate(Strings.agk());
            }
            // The status line is retranslated only while it still shows one of the two idle texts,
            // so a scan result message is not overwritten by a language switch.
            if (statusLabel.Text == Strings.agx() || statusLabel.Text == Strings.agy())
                statusLabel.Text = Localizer.Translate(Strings.agw());
            // Tab widths and texts may have changed, so the title bar is laid out again.
            TitleBarLayout();
        }

        void ToggleTheme()
        {
            // The toggle also saves the choice, so the next start builds the form with the same
            // palette.
            ThemePalettes.Current = ThemePalettes.Current.IsDark ? ThemePalettes.LightPalette : ThemePalettes.DarkPalette;
            SettingsStore.GetCurrent().UseDarkTheme = ThemePalettes.Current.IsDark;
            SettingsStore.Save();
            ApplyThemeWithoutFlicker();
        }

        void ApplyThemeWithoutFlicker()
        {
            BeginBulkUpdate();
            try { ApplyTheme(); }
            finally { EndBulkUpdate(); }
        }

        void BeginBulkUpdate()
        {
            // Painting is stopped only when a window handle exists; during construction there is
            // none and only layout is suspended.
            if (IsHandleCreated) SendMessage(Handle, WM_SETREDRAW, false, 0);
            SuspendLayout();
            resView.SuspendLayout();
            savedAutoSizeMode = resView.AutoSizeColumnsMode;
            // Under the AllCells autosize mode, every style or header change would re-measure all
            // cells; turning autosize off defers that to one pass in EndBulkUpdate.
            resView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        }

        void EndBulkUpdate()
        {
            // Restoring the saved mode triggers the single column re-measure that was deferred.
            resView.AutoSizeColumnsMode = savedAutoSizeMode;
            resView.ResumeLayout();
            ResumeLayout(true);
            if (IsHandleCreated)
            {
                SendMessage(Handle, WM_SETREDRAW, true, 0);
                // Repainting was suppressed while WM_SETREDRAW was off, so the whole window, its
                // frame area and every child are invalidated and erased at once.
                RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN);
                return;
            }
            // Without a handle there is nothing to redraw natively; invalidating the control tree
            // is enough for the first paint.
            Invalidate(true);
        }

        void ApplyTheme()
        {
            ThemePalette t = ThemePalettes.Current;
            BackColor = t.Background;
            ForeColor = t.Text;
            titleBar.BackColor = t.Background;
            titleLabel.ForeColor = t.Text;
            titleBar.Invalidate(true);
            // Sets the theme tab caption from the palette's IsDark flag, choosing between two
            // translated strings.
            themeTab.Text = t.IsDark ? Localizer.Translate(Strings.adu()) : Localizer.Translate(Strings.adr());
            toolbar.BackColor = t.Background;
            lblTimeout.ForeColor = t.TextMuted;
            lblTimeoutUnit.ForeColor = t.TextMuted;
            lblInterval.ForeColor = t.TextMuted;
            lblIntervalUnit.ForeColor = t.TextMuted;
            lblNetwork.ForeColor = t.TextMuted;
            foreach (NumericUpDown n in new NumericUpDown[] { timeout, interval })
            {
                n.BackColor = t.Surface;
                n.ForeColor = t.Text;
            }
            network.ApplyTheme();
            refreshButton.Invalidate();
            cellMenu.BackColor = t.Surface;
            cellMenu.ForeColor = t.Text;
            foreach (ToolStripItem item in cellMenu.Items) item.ForeColor = t.Text;
            resContainer.BackColor = t.Background;
            splitter.BackColor = t.Background;
            splitter.Panel1.BackColor = t.Background;
            splitter.Panel2.BackColor = t.Background;
            logPanel.BackColor = t.Background;
            logHeader.BackColor = t.Background;
            logHeader.ForeColor = t.TextMuted;
            logContainer.BackColor = t.Surface;
            logBox.BackColor = t.Surface;
            logBox.ForeColor = t.Text;
            footer.BackColor = t.Surface;
            statusLabel.ForeColor = t.TextMuted;
            versionLabel.ForeColor = t.TextMuted;
            statusAccent = t.TextMuted;
            // Grid colours are set in ColorizeGrid, which also restyles each row, because per-row
            // styles from StyleRows would otherwise keep the old palette.
            ColorizeGrid();
            scanButton.Invalidate();
            themeTab.Redraw();
            aboutTab.Redraw();
            setupTab.Redraw();
            languageTab.Redraw();
            optionsTab.Redraw();
            updateTab.Redraw();
            minimizeButton.RequestRedraw();
            maximizeButton.RequestRedraw();
            closeButton.RequestRedraw();
            // The auto-scan button's fill depends on both the palette and autoRunning, so it is
            // restyled rather than just invalidated.
            StyleAutoButton();
            TitleBarLayout();
            VersionLayout();
            // The native scrollbars and other native parts of the grid and log box do not follow
            // BackColor; they get a system theme name instead.
            ApplyNativeTheme(t.IsDark);
        }

        void ApplyNativeTheme(bool dark)
        {
            // The uxtheme export is bound by ordinal 135 and called with 1; any failure, such as a
            // missing export, is ignored.
            try { SetPreferredAppMode(1); } catch { }
            string theme = dark ? Strings.apc() : Strings.apb();
            foreach (Control c in new Control[] { resView, logBox })
            {
                // Controls without a handle are skipped; OnShown and ShowDevices call this again
                // once handles and scrollbars exist.
                if (c.IsHandleCreated)
                {
                    try
                    {
                        SetWindowTheme(c.Handle, theme, null);
                        // The theme is also applied to every child window of the control, which
                        // covers parts of the grid and log box that are separate native windows.
                        EnumChildWindows(c.Handle, (h, l) => { SetWindowTheme(h, theme, null); return true; }, IntPtr.Zero);
                    }
                    catch { }
                    c.Invalidate();
                }
            }
        }

        void ToggleMaximize() =>
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;

        // layout for the custom title bar
        void TitleBarLayout()
        {
            // For a 1160 px wide bar, close sits at 1114, maximize at 1068 and minimize at 1022.
            // Tabs then stack leftward from 1014: options at 896, about at 824, setup at 732,
            // language at 686 and theme at 604, and the update tab at 500 only while it is
            // visible.
            int height = titleBar.ClientSize.Height;
            titleIcon.Location = new Point(12, (height - titleIcon.Height) / 2);
            titleLabel.Location = new Point(titleIcon.Right + 8, (height - titleLabel.PreferredHeight) / 2);
            // The caption buttons take the full bar height, so their hover fill reaches the bar's
            // top and bottom edges.
            foreach (CaptionButton w in new CaptionButton[] { closeButton, maximizeButton, minimizeButton }) { w.Height = height; }
            closeButton.Location = new Point(titleBar.ClientSize.Width - closeButton.Width, 0);
            maximizeButton.Location = new Point(closeButton.Left - maximizeButton.Width, 0);
            minimizeButton.Location = new Point(maximizeButton.Left - minimizeButton.Width, 0);
            int y = (height - themeTab.Height) / 2, x = minimizeButton.Left - 8;
            foreach (ThemedTab w in new ThemedTab[] { optionsTab, aboutTab, setupTab, languageTab, themeTab, updateTab })
                if (w.Visible) { x -= w.Width; w.Location = new Point(x, y); }
        }

        void VersionLayout()
        {
            // Right-aligns the version text 14 px from the footer's edge and centres it
            // vertically, using PreferredWidth so it tracks the current font.
            versionLabel.Location = new Point(footer.ClientSize.Width - versionLabel.PreferredWidth - 14,
                (footer.Height - versionLabel.PreferredHeight) / 2);
        }

        static string VersionString()
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Shows all four version parts through Strings.apd(); an assembly with no version gets
            // Strings.abc().
            return v is null ? Strings.abc() : string.Format(Strings.apd(), v.Major, v.Minor, v.Build, v.Revision);
        }

        protected override void OnShown(EventArgs e)
        {
            // Layout is repeated here because the title bar and footer have their final sizes only
            // once the form is shown.
            base.OnShown(e); TitleBarLayout(); VersionLayout();
            ApplyNativeTheme(ThemePalettes.Current.IsDark);
            // Starts the update check without waiting for it; CheckForUpdates returns to the UI
            // thread before touching controls.
            CheckForUpdates();
            ShowWelcome();
        }

        void ShowWelcome()
        {
            AppSettings settings = SettingsStore.GetCurrent();
            // The dialog is skipped once the ShowPreview flag is set, and also while the saved
            // Interval is below 5.
            if (settings.ShowPreview || settings.Interval < 5) return;
            // BeginInvoke defers the modal dialog until OnShown has returned, so the main window
            // is fully painted behind it.
            BeginInvoke(new Action(() =>
            {
                // The flag is set after the dialog closes, whatever its result, so the dialog
                // appears at most once per settings store.
                using (var d = new NameEntryForm(Icon)) { d.ShowDialog(this); settings.ShowPreview = true; SettingsStore.Save(); }
            }));
        }

        void ColorizeGrid()
        {
            ThemePalette t = ThemePalettes.Current;
            resView.BackgroundColor = t.Surface;
            resView.GridColor = t.Border;
            var h = resView.ColumnHeadersDefaultCellStyle;
            h.BackColor = t.SurfaceHover; h.ForeColor = t.TextMuted;
            // The header selection colours equal the normal ones, so a selected column's header
            // does not appear highlighted.
            h.SelectionBackColor = t.SurfaceHover; h.SelectionForeColor = t.TextMuted;
            var r = resView.DefaultCellStyle;
            r.BackColor = t.Surface; r.ForeColor = t.Text;
            r.SelectionBackColor = t.SelectedSurface; r.SelectionForeColor = t.Text;
            var alt = resView.AlternatingRowsDefaultCellStyle;
            // Alternating rows get the same colours as normal rows; only the programming-mode
            // styling in StyleRows distinguishes rows.
            alt.BackColor = t.Surface; alt.ForeColor = t.Text;
            alt.SelectionBackColor = t.SelectedSurface; alt.SelectionForeColor = t.Text;
            StyleRows();
            resView.Refresh();
        }

        // Highlights rows of devices that are in programming mode.
        void StyleRows()
        {
            // Row styles override the grid defaults, so this must run again after each rebind and
            // after each theme change.
            ThemePalette t = ThemePalettes.Current;
            foreach (DataGridViewRow row in resView.Rows)
            {
                bool prog = row.DataBoundItem is KnxDevice d && d.ProgrammingMode;
                var s = row.DefaultCellStyle;
                s.BackColor = prog ? t.WarningSurface : t.Surface;
                s.ForeColor = prog ? t.WarningText : t.Text;
                // Selection colours are the same for every row, so a selected programming-mode row
                // looks like any other selected row.
                s.SelectionBackColor = t.SelectedSurface;
                s.SelectionForeColor = t.Text;
            }
        }

        static Label Lab(string text, int x, int y) =>
            new Label { Text = text, AutoSize = true, Location = new Point(x, y), Font = new Font(Strings.zk(), 9.5f), BackColor = Color.Transparent };

        /// <summary>
        /// Builds a centred numeric spinner at the given position and width, with the given
        /// minimum, maximum and starting value.
        /// </summary>
        static NumericUpDown Num(int x, int y, int width, int min, int max, int value) =>
            new NumericUpDown
            {
                Location = new Point(x, y), Width = width, Minimum = min, Maximum = max, Value = value,
                BorderStyle = BorderStyle.FixedSingle, Font = new Font(Strings.zk(), 10f), TextAlign = HorizontalAlignment.Center
            };

        DataGridView CreateResultsGrid()
        {
            var g = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                AllowUserToOrderColumns = true, ReadOnly = true, AutoGenerateColumns = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false,
                EnableHeadersVisualStyles = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 42
            };
            // The 38 px rows leave room for the 22 px chips painted in the role and secure
            // columns.
            g.RowTemplate.Height = 38;
            g.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                Font = new Font(Strings.zm(), 9f), Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0)
            };
            g.DefaultCellStyle = new DataGridViewCellStyle
            {
                Font = new Font(Strings.zk(), 9.5f), Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 6, 0)
            };
            g.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle();
            // Adds one bound text column; the header passed here is later replaced by the
            // translated text in ApplyTexts.
            void col(string prop, string hdr, int w)
            {
                g.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = prop, HeaderText = hdr, FillWeight = w });
            }
            // Twelve columns are declared; their creation order is also the order CopyRow uses,
            // because CopyRow walks the column collection rather than the display order.
            col(Strings.aow(), Strings.afa(), 60); col(Strings.afd(), Strings.afd(), 130);
            col(Strings.aox(), Strings.aff(), 72); col(Strings.afi(), Strings.afi(), 38);
            col(Strings.apa(), Strings.afz(), 50); col(Strings.afl(), Strings.afk(), 100);
            col(Strings.agc(), Strings.agc(), 50); col(Strings.afu(), Strings.afu(), 64);
            col(Strings.aoz(), Strings.afp(), 92); col(Strings.aoy(), Strings.afr(), 72); col(Strings.afx(), Strings.afw(), 120);
            col(Strings.afn(), Strings.afn(), 82);
            foreach (DataGridViewColumn c in g.Columns)
            {
                c.SortMode = DataGridViewColumnSortMode.Automatic;
                // The role column keeps extra right padding beside its chips, and the secure
                // column gets a 96 px minimum width so the shield chip fits.
                if (c.DataPropertyName == Strings.afl()) c.DefaultCellStyle.Padding = new Padding(8, 0, 28, 0);
                if (c.DataPropertyName == Strings.agc())
                {
                    c.MinimumWidth = 96; c.DefaultCellStyle.Padding = new Padding(8, 0, 10, 0);
                    c.HeaderCell.ToolTipText = Localizer.Translate(Strings.agk());
                }
                // This header tooltip is an untranslated string at creation; ApplyTexts replaces
                // it with a translated one when it runs.
                if (c.DataPropertyName == Strings.aow())
                    c.HeaderCell.ToolTipText = Strings.agf();
                if (c.DataPropertyName == Strings.apa())
                    c.HeaderCell.ToolTipText = Localizer.Translate(Strings.agh());
            }
            g.CellPainting += ResCell_Paint;
            g.CellFormatting += ResCell_Format;
            g.CellToolTipTextNeeded += ResCell_Tip;
            g.CellMouseDown += ResCell_MouseDown;
            g.CellContextMenuStripNeeded += ResCell_ContextMenu;
            // Any drag of a column header rewrites the saved order immediately.
            g.ColumnDisplayIndexChanged += (_, __) => SaveColumnOrder();
            return g;
        }

        /// <summary>
        /// Column order is kept as a list of data property names joined by Strings.ape(), the
        /// separator SaveColumnOrder writes; each name found
        /// gets the next display index, and unknown names are skipped without taking an index.
        /// </summary>
        void RestoreColumnOrder()
        {
            // The column order is stored in the settings' BackupFolder property; an empty value
            // keeps the declared order.
            string order = SettingsStore.GetCurrent().BackupFolder;
            if (string.IsNullOrWhiteSpace(order)) return;
            columnsLoading = true;
            try
            {
                int index = 0;
                // For a saved order of C, X, A where X is no longer a column, C gets index 0, X is
                // skipped and A gets index 1. Columns not named keep whatever index the
                // assignments leave them.
                foreach (string name in order.Split(new[] { Strings.ape() }, StringSplitOptions.None))
                {
                    foreach (DataGridViewColumn c in resView.Columns)
                    {
                        if (c.DataPropertyName == name)
                        {
                            c.DisplayIndex = index++;
                            break;
                        }
                    }
                }
            }
            catch { }
            finally { columnsLoading = false; }
        }

        void SaveColumnOrder()
        {
            if (columnsLoading) return;
            // The columns are sorted by DisplayIndex so the saved string lists them left to right
            // as currently shown.
            SettingsStore.GetCurrent().BackupFolder = string.Join(Strings.ape(), resView.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex)
                .Select(c => c.DataPropertyName));
            SettingsStore.Save();
        }

        void ResCell_Paint(object? _, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            // Only the role and secure columns are painted here; every other cell falls through to
            // default painting because Handled stays false.
            string prop = resView.Columns[e.ColumnIndex].DataPropertyName; if (prop != Strings.afl() && prop != Strings.agc()) return;
            var g = e.Graphics;
            Color bg = resView.Rows[e.RowIndex].Selected ? e.CellStyle.SelectionBackColor : e.CellStyle.BackColor;
            // The fill is widened by one pixel on each side so no seam of the default background
            // shows between cells. Because the fill covers the grid line, the bottom line is
            // redrawn by hand.
            var rect = Rectangle.FromLTRB(e.CellBounds.Left - 1, e.CellBounds.Top, e.CellBounds.Right + 1, e.CellBounds.Bottom);
            using (var fill = new SolidBrush(bg)) g.FillRectangle(fill, rect);
            using (var linePen = new Pen(resView.GridColor))
                g.DrawLine(linePen, rect.Left, e.CellBounds.Bottom - 1, rect.Right, e.CellBounds.Bottom - 1);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (prop == Strings.agc())
            {
                // The secure column draws a chip only for devices with Secure set. Setting Handled
                // keeps the formatted text from ResCell_Format from also being drawn, so
                // non-secure cells stay blank.
                if ((resView.Rows[e.RowIndex].DataBoundItem as KnxDevice)?.Secure ?? false) DrawSecureTag(g, e.CellBounds);
                e.Handled = true; return;
            }
            // The device's Role is preferred; the formatted value and then Strings.abc() are
            // fallbacks for rows without a KnxDevice.
            string role = (resView.Rows[e.RowIndex].DataBoundItem as KnxDevice)?.Role ?? e.FormattedValue?.ToString() ?? Strings.abc();
            string[] parts = role.Split(new[] { Strings.ach() }, StringSplitOptions.RemoveEmptyEntries);
            int x = e.CellBounds.X + 8, cy = e.CellBounds.Y + e.CellBounds.Height / 2;
            foreach (string r in parts)
            {
                // A part containing Strings.acd() uses the pressed-accent colour, one containing
                // Strings.acf() uses Info, and any other uses Subtle; the first test wins when
                // both match.
                Color accent = r.Contains(Strings.acd()) ? ThemePalettes.Current.AccentPressed :
                               r.Contains(Strings.acf()) ? ThemePalettes.Current.Info : ThemePalettes.Current.Subtle;
                string txt = Localizer.TranslateMatched(r);
                Size sz = TextRenderer.MeasureText(g, txt, chipFont);
                // Each chip is the text width plus 18 px, 22 px tall and centred on the row, and
                // the radius of 11 makes its ends fully round. For text 40 px wide, the chip is 58
                // px and the next starts 64 px to the right.
                Rectangle pr = new Rectangle(x, cy - 11, sz.Width + 18, 22);
                using (var path = RoundedPathFactory.RoundedRectanglePath(pr, 11))
                using (var tint = new SolidBrush(Color.FromArgb(ThemePalettes.Current.IsDark ? 42 : 28, accent)))
                    g.FillPath(tint, path);
                TextRenderer.DrawText(g, txt, chipFont, pr, accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                x += pr.Width + 6;
            }
            e.Handled = true;
        }

        void DrawSecureTag(Graphics g, Rectangle cell)
        {
            Color color = ThemePalettes.Current.Link;
            string text = Localizer.Translate(Strings.agd());
            Size size = TextRenderer.MeasureText(g, text, chipFont);
            // The chip width is 28 px for the shield and its margins, plus the text width, plus
            // 10. For text 50 px wide, that gives an 88 px chip.
            int width = 28 + size.Width + 10;
            int x = cell.X + 8;
            int cy = cell.Y + cell.Height / 2;
            Rectangle chip = new Rectangle(x, cy - 11, width, 22);
            using (var path = RoundedPathFactory.RoundedRectanglePath(chip, 11))
            using (var tint = new SolidBrush(Color.FromArgb(ThemePalettes.Current.IsDark ? 42 : 28, color)))
                g.FillPath(tint, path);
            int sx = chip.X + 10;
            int sy = cy - 7;
            // The 13x15 shield starts 10 px into the chip, and the text starts 5 px after it, at
            // sx + 18.
            DrawShield(g, new Rectangle(sx, sy, 13, 15), color);
            Rectangle textRect = new Rectangle(sx + 13 + 5, chip.Y, size.Width + 4, chip.Height);
            TextRenderer.DrawText(g, text, chipFont, textRect, color, TextFormatFlags.VerticalCenter);
        }

        // Shield outline with a check mark.
        static void DrawShield(Graphics g, Rectangle r, Color color)
        {
            float w = r.Width;
            float h = r.Height;
            using (var path = new GraphicsPath())
            {
                path.AddLine(r.X, r.Y, r.X + w, r.Y);
                // The outline runs along the top edge, down the right side to 55% of the height,
                // in to the bottom centre, and back up to the left side at 55%; CloseFigure
                // completes the left edge.
                path.AddLine(r.X + w, r.Y, r.X + w, r.Y + h * 0.55f);
                path.AddLine(r.X + w, r.Y + h * 0.55f, r.X + w / 2f, r.Y + h);
                path.AddLine(r.X + w / 2f, r.Y + h, r.X, r.Y + h * 0.55f);
                path.CloseFigure();
                using (var fill = new SolidBrush(color))
                    g.FillPath(fill, path);
                // The check mark is stroked in the surface colour, so it reads as cut out of the
                // filled shield.
                using (var pen = new Pen(ThemePalettes.Current.Surface, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    var p1 = new PointF(r.X + w * 0.28f, r.Y + h * 0.45f);
                    var p2 = new PointF(r.X + w * 0.44f, r.Y + h * 0.6f);
                    var p3 = new PointF(r.X + w * 0.72f, r.Y + h * 0.28f);
                    g.DrawLines(pen, new[] { p1, p2, p3 });
                }
            }
        }

        void ResCell_Format(object? _, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string prop = resView.Columns[e.ColumnIndex].DataPropertyName;
            // This column shows only the text before the separator through ShortName; the full
            // string stays the cell value and is used for its tooltip.
            if (prop == Strings.afn() && e.Value is string b)
            {
                e.Value = ShortName(b); e.FormattingApplied = true; return;
            }
            // Long millisecond values are formatted through Strings.apf(); values of any other
            // type pass through unformatted.
            if (prop == Strings.apa() && e.Value is long ms)
            {
                e.Value = string.Format(Strings.apf(), ms); e.FormattingApplied = true; return;
            }
            if (prop == Strings.agc() && e.Value is bool secure)
            {
                // The formatted secure text is what CopyValue and CopyRow copy, since
                // ResCell_Paint draws a shield chip instead of this text.
                e.Value = secure ? Localizer.Translate(Strings.agd()) : Strings.abc(); e.FormattingApplied = true;
            }
        }

        void ResCell_Tip(object? _, DataGridViewCellToolTipTextNeededEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string prop = resView.Columns[e.ColumnIndex].DataPropertyName;
            if (prop == Strings.afn() && resView.Rows[e.RowIndex].Cells[e.ColumnIndex].Value is string b)
            { e.ToolTipText = Localizer.TranslateAlias(ShortName(b)) ?? InnerParens(b); return; }
            if (prop == Strings.agc())
            {
                var d = resView.Rows[e.RowIndex].DataBoundItem as KnxDevice;
                if (d != null && d.Secure)
                    e.ToolTipText = string.IsNullOrEmpty(d.SecuredServices)
                        ? Localizer.Translate(Strings.agk())
                        : Localizer.Translate(Strings.agn(), new object[] { d.SecuredServices });
            }
        }

        void ResCell_MouseDown(object? _, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
                resView.CurrentCell = resView.Rows[e.RowIndex].Cells[e.ColumnIndex];
        }

        void ResCell_ContextMenu(object? _, DataGridViewCellContextMenuStripNeededEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            // The cell is remembered because the menu item handlers run later and have no cell
            // arguments of their own.
            activeCell = resView.Rows[e.RowIndex].Cells[e.ColumnIndex];
            e.ContextMenuStrip = cellMenu;
        }

        void CopyValue()
        {
            // The displayed text is preferred over the raw value; with no active cell,
            // Strings.abc() is used.
            string txt = activeCell?.FormattedValue?.ToString() ?? activeCell?.Value?.ToString() ?? Strings.abc();
            SetClipboardText(txt);
        }

        void CopyRow()
        {
            if (activeCell == null) return;
            var row = resView.Rows[activeCell.RowIndex];
            var vals = new List<string>();
            foreach (DataGridViewColumn c in resView.Columns)
                if (c.Visible) vals.Add(row.Cells[c.Index].FormattedValue?.ToString() ?? Strings.abc());
            SetClipboardText(string.Join(Strings.apg(), vals));
        }

        static void SetClipboardText(string txt)
        {
            // Empty text is not copied; clipboard exceptions, such as another process holding it,
            // are swallowed.
            try { if (!string.IsNullOrEmpty(txt)) Clipboard.SetText(txt); } catch { }
        }

        static string ShortName(string text)
        {
            int sep = text.IndexOf(Strings.abw(), StringComparison.Ordinal);
            // A separator at index 0 or no separator at all returns the text unchanged. A
            // separator found at index 5 returns the first 5 characters.
            return sep > 0 ? text.Substring(0, sep) : text;
        }

        static string InnerParens(string text)
        {
            int open = text.IndexOf('('), close = text.LastIndexOf(')');
            // Uses the first '(' and the last ')', so "Name (Alias)" gives "Alias" and "a (b (c))"
            // gives "b (c)". Text with no '(', or with no ')' after it, is returned whole.
            return open < 0 || close <= open ? text : text.Substring(open + 1, close - open - 1);
        }

        /// <summary>
        /// The first entry always has a null key and stands for all interfaces; the previous
        /// selection, or the saved one, is reselected by key and falls back to that first entry.
        /// networksRefreshing keeps the rebuild from saving the selection.
        /// </summary>
        void RefreshNetworks()
        {
            // The current selection takes priority over the adapter key saved in the settings'
            // Title property; null means the all-interfaces entry.
            string? sel = (network.SelectedItem as InterfaceItem)?.InterfaceKey ?? SettingsStore.GetCurrent().Title;
            networksRefreshing = true; network.BeginUpdate();
            try
            {
                network.Items.Clear();
                network.Items.Add(new InterfaceItem(null, Localizer.Translate(Strings.aet())));
                foreach (KnxDiscovery.NetworkAdapter n in KnxDiscovery.GetLocalAdapters())
                    network.Items.Add(new InterfaceItem(n.Id, n.GetDisplayName()));
                int idx = 0;
                for (int i = 0; i < network.Items.Count; i++)
                    if (((InterfaceItem)network.Items[i]).InterfaceKey == sel) { idx = i; break; }
                // Setting SelectedIndex raises SelectedIndexChanged, which NetChanged ignores
                // because networksRefreshing is still true.
                network.SelectedIndex = idx;
            }
            finally { network.EndUpdate(); networksRefreshing = false; }
        }

        void NetChanged(object? _, EventArgs __)
        {
            if (networksRefreshing) return;
            // A null key is saved when the all-interfaces entry is chosen, so the next
            // RefreshNetworks selects it again.
            SettingsStore.GetCurrent().Title = (network.SelectedItem as InterfaceItem)?.InterfaceKey;
            SettingsStore.Save();
        }

        /// <summary>
        /// The key of the selected combo entry, or null for all interfaces or no selection; it is
        /// passed unchanged to KnxDiscovery.Scan.
        /// </summary>
        string? SelectedInterface => (network.SelectedItem as InterfaceItem)?.InterfaceKey;

        void ShowOptions()
        {
            bool wasEnabled = SettingsStore.GetCurrent().Enabled;
            using (var d = new OptionsForm(Icon))
            {
                // A log line is written only when the dialog closes with OK and the Enabled
                // setting went from off to on, announcing the folder that HistoryDump will write
                // to.
                if (d.ShowDialog(this) == DialogResult.OK && SettingsStore.GetCurrent().Enabled && !wasEnabled)
                    AppendLog(Localizer.Translate(Strings.aij(), new object[] { SettingsStore.GetCurrent().GetDataFolder() }), ThemePalettes.Current.Warning);
            }
        }

        async Task CheckForUpdates()
        {
            UpdateInfo? info = await UpdateChecker.CheckForUpdateAsync(UpdateChecker.FormatCurrentVersion());
            if (info == null) return;
            // If the awaited check resumes off the UI thread, the tab update is posted to it
            // instead of touching controls directly.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ShowUpdateAvailable(info)));
                return;
            }
            ShowUpdateAvailable(info);
        }

        void ShowUpdateAvailable(UpdateInfo info)
        {
            updateTab.Text = Strings.aph() + Localizer.Translate(Strings.ake());
            updateTab.Visible = true;
            // Layout is rerun because the newly visible update tab needs a slot left of the theme
            // tab.
            TitleBarLayout();
            AppendLog(Localizer.Translate(Strings.aki(), new object[] { info.Version }), ThemePalettes.Current.Accent);
        }

        void ShowUpdateDialog(UpdateInfo? info)
        {
            using (var d = new UpdateForm(Icon, info, null))
                d.ShowDialog(this);
        }

        /// <summary>
        /// Starting stays inside this call for the whole loop, so the first click's task ends only
        /// after cancellation or a failed round. The manual scan, timeout and interval stay locked
        /// while the loop runs, so it always uses the values from when it started.
        /// </summary>
        async Task ToggleAutoScan()
        {
            if (!autoRunning)
            {
                // The state is set and controls are locked before the first await, so a second
                // click arriving during AutoLoop takes the stop branch.
                autoRunning = true;
                StyleAutoButton();
                scanButton.Enabled = false;
                timeout.Enabled = false;
                interval.Enabled = false;
                autoCts = new CancellationTokenSource();
                // The interval logged here is the value the loop will use, since the spinner stays
                // disabled until the stop click.
                AppendLog(Localizer.Translate(Strings.ahu(), new object[] { interval.Value }), ThemePalettes.Current.Warning);
                await AutoLoop(autoCts.Token);
                return;
            }
            autoRunning = false;
            StyleAutoButton();
            // Cancelling ends the wait or the running scan inside AutoLoop, which then returns
            // quietly and completes the start click's task.
            autoCts?.Cancel();
            scanButton.Enabled = true;
            timeout.Enabled = true;
            interval.Enabled = true;
            AppendLog(Localizer.Translate(Strings.ahx()), ThemePalettes.Current.Warning);
            SetStatus(Localizer.Translate(Strings.agw()), ThemePalettes.Current.TextMuted);
        }

        void StyleAutoButton()
        {
            if (autoRunning)
            {
                autoScan.Outlined = false;
                // While running, the outlined look is replaced by a solid deep-accent fill, with
                // its own hover colour, so the active state is visible.
                autoScan.FillColor = ThemePalettes.Current.AccentDeep;
                autoScan.HoverColor = ThemePalettes.Current.AccentDarker;
            }
            else
            {
                autoScan.Outlined = true;
                // Null colours let the button fall back to its default outlined drawing.
                autoScan.FillColor = null;
                autoScan.HoverColor = null;
            }
            autoScan.Invalidate();
        }

        /// <summary>
        /// Cancellation during a scan or during the wait ends the loop quietly; another scan
        /// exception stops the loop as the stop click does and is shown as in the manual scan.
        /// Each round waits interval seconds after its scan finishes, e.g. 10 s plus the scan time.
        /// </summary>
        async Task AutoLoop(CancellationToken token)
        {
            try
            {
                // The token is checked before each scan; a stop during the delay throws
                // OperationCanceledException, which ends the loop through the first catch.
                while (!token.IsCancellationRequested)
                {
                    await ScanAndCompare(token);
                    // The interval is read again each round, although it cannot change because the
                    // spinner is disabled while the loop runs.
                    await Task.Delay((int)interval.Value * 1000, token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // ToggleAutoScan's stop branch unlocks the controls and cancels the token; it is
                // called before the error is shown, so its idle status does not replace the error
                // status.
                if (autoRunning) await ToggleAutoScan();
                SetStatus(Localizer.Translate(Strings.ahr()) + ex.Message, ThemePalettes.Current.Danger);
                AppendLog(Localizer.Translate(Strings.ahr()) + ex.Message, ThemePalettes.Current.Danger);
            }
        }

        async Task Scan()
        {
            // The button stays disabled for the whole scan, so a second click cannot start an
            // overlapping scan.
            scanButton.Enabled = false;
            SetStatus(Localizer.Translate(Strings.agz()), ThemePalettes.Current.Accent);
            try
            {
                // Both values are read on the UI thread before Task.Run, because controls must not
                // be read from the worker thread.
                int ms = (int)timeout.Value * 1000; string? adapterId = SelectedInterface;
                List<KnxDevice> found = await Task.Run(() => KnxDiscovery.Scan(ms, adapterId, default(CancellationToken)));
                ShowDevices(found);
                // The manual scan resets the comparison baseline, so the next auto round reports
                // changes relative to this result.
                snap = new HashSet<string>(found.Select(d => d.Label));
                if (found.Count == 0)
                {
                    SetStatus(Localizer.Translate(Strings.ahf()), ThemePalettes.Current.Danger);
                    AppendLog(Localizer.Translate(Strings.ahi()), ThemePalettes.Current.Danger);
                }
                else
                    SetStatus(Localizer.Translate(Strings.ahl(), new object[] { found.Count,
                        DateTime.Now.ToString(Strings.atc()) }), ThemePalettes.Current.Success);
                // The summary log line is written for every completed scan, including one with
                // zero devices.
                AppendLog(Localizer.Translate(Strings.aig(), new object[] { found.Count, DateTime.Now.ToString(Strings.atc()) }), ThemePalettes.Current.TextMuted);
            }
            catch (Exception ex)
            {
                SetStatus(Localizer.Translate(Strings.ahr()) + ex.Message, ThemePalettes.Current.Danger);
                AppendLog(Localizer.Translate(Strings.ahr()) + ex.Message, ThemePalettes.Current.Danger);
            }
            finally
            {
                if (!autoRunning)
                    scanButton.Enabled = true;
            }
        }

        async Task ScanAndCompare(CancellationToken token)
        {
            SetStatus(Localizer.Translate(Strings.ahc()), ThemePalettes.Current.Accent);
            int ms = (int)timeout.Value * 1000; string? adapterId = SelectedInterface;
            List<KnxDevice> found = await Task.Run(() => KnxDiscovery.Scan(ms, adapterId, token), token);
            // A stop that arrives while the scan finishes discards the result, leaving the grid,
            // snap and status as they were.
            if (token.IsCancellationRequested) return;
            var current = new HashSet<string>(found.Select(d => d.Label));
            // For a previous snapshot of {A, B} and a current one of {B, C}, A is logged as gone
            // in the danger colour and C as new in the success colour. The first round after
            // start-up, with an empty snapshot, logs every device as new.
            foreach (string t in snap.Where(k => !current.Contains(k)))
                AppendLog(string.Format(Strings.atd(), Localizer.Translate(Strings.aia()), t), ThemePalettes.Current.Danger);
            foreach (string t in current.Where(k => !snap.Contains(k)))
                AppendLog(string.Format(Strings.atd(), Localizer.Translate(Strings.aid()), t), ThemePalettes.Current.Success);
            snap = current;
            ShowDevices(found);
            SetStatus(Localizer.Translate(Strings.aho(), new object[] { found.Count, DateTime.Now.ToString(Strings.atc()) }),
                found.Count == 0 ? ThemePalettes.Current.Danger : ThemePalettes.Current.Success);
            AppendLog(Localizer.Translate(Strings.aig(), new object[] { found.Count, DateTime.Now.ToString(Strings.atc()) }), ThemePalettes.Current.TextMuted);
            // Each found device also gets its own detail line in the log for that round.
            foreach (KnxDevice k in found)
                LogDevice(k);
        }

        void LogDevice(KnxDevice d)
        {
            // Names longer than 22 characters are cut to their first 21 characters and followed by
            // Strings.api(); a 30-character name, for example, shows 21 characters plus that
            // suffix.
            string name = d.Name.Length > 22 ? d.Name.Substring(0, 21) + Strings.api() : d.Name;
            AppendLog(string.Format(Strings.apj(), d.IndividualAddress, name, d.IP, d.Mac, d.ResponseMs), ThemePalettes.Current.Text);
        }

        void ShowDevices(List<KnxDevice> found)
        {
            // List change events are silenced during the refill, so the grid sees one reset
            // instead of one event per device.
            devices.RaiseListChangedEvents = false;
            devices.Clear();
            foreach (KnxDevice d in found) devices.Add(d);
            devices.RaiseListChangedEvents = true;
            devices.ResetBindings();
            // Rebinding recreates the rows, which drops their per-row styles, so programming-mode
            // highlighting is reapplied.
            StyleRows();
            // A longer list can bring in new scrollbars, which need the native theme applied
            // again.
            ApplyNativeTheme(ThemePalettes.Current.IsDark);
        }

        void SetStatus(string s, Color c)
        {
            // Called from the UI thread and from scan continuations; off the UI thread, the call
            // reposts itself and returns.
            if (InvokeRequired) { BeginInvoke(new Action(() => SetStatus(s, c))); return; }
            // Invalidating the footer repaints the status dot in its new colour through
            // Footer_Paint.
            statusLabel.Text = s; statusAccent = c; footer.Invalidate();
        }

        void AppendLog(string t, Color c)
        {
            if (logBox.InvokeRequired)
            {
                logBox.BeginInvoke(new Action(() => AppendLog(t, c))); return;
            }
            DateTime time = DateTime.Now;
            // Moving the selection to the end before each append makes SelectionColor apply to the
            // new text only. The timestamp is drawn muted and the message in the colour passed in.
            logBox.SelectionStart = logBox.TextLength;
            logBox.SelectionColor = ThemePalettes.Current.TextMuted;
            logBox.AppendText(string.Format(Strings.apk(), time));
            logBox.SelectionColor = c;
            logBox.AppendText(t + Environment.NewLine);
            // The selection colour is reset to the default so later typing or appends do not
            // inherit the message colour.
            logBox.SelectionColor = logBox.ForeColor;
            logBox.ScrollToCaret();
            // The file line reuses the same timestamp as the on-screen line.
            HistoryDump(string.Format(Strings.apl(), time, t));
        }

        // Mirrors the live log to a plain date-stamped text file under the configured folder when enabled.
        static void HistoryDump(string line)
        {
            // Nothing is written while the Enabled setting is off; the check runs for every log
            // line, so toggling it in the options dialog takes effect immediately.
            if (!SettingsStore.GetCurrent().Enabled)
                return;
            try
            {
                string dir = SettingsStore.GetCurrent().GetDataFolder();
                Directory.CreateDirectory(dir);
                // The file name is built from the current time through Strings.apm(); the
                // directory is created first, and any IO failure is swallowed so logging never
                // interrupts the UI.
                File.AppendAllText(Path.Combine(dir, string.Format(Strings.apm(), DateTime.Now)),
                    line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int dark = ThemePalettes.Current.IsDark ? 1 : 0;
            // DWM attribute 20 is set first; if that call returns a nonzero result, the same value
            // is tried with attribute 19. The value is 1 for the dark palette and 0 for the light
            // one.
            if (DwmSetWindowAttribute(Handle, 20, ref dark, 4) != 0)
                DwmSetWindowAttribute(Handle, 19, ref dark, 4);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancelling here makes a running auto loop leave its delay or scan instead of
            // touching controls that are being disposed.
            autoCts?.Cancel(); base.OnFormClosing(e);
        }

        internal static void AlignVertically(Control control, Control reference)
        {
            // Centres control on reference. A reference at top 24 with height 17 and a control 25
            // px tall gives 24 + (17 - 25) / 2 = 20.
            control.Top = reference.Top + (reference.Height - control.Height) / 2;
        }

        void Footer_Paint(object? sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var brush = new SolidBrush(statusAccent))
                e.Graphics.FillEllipse(brush, 14, footer.Height / 2 - 4, 8, 8);
        }

        /// <summary>
        /// One combo box entry; the combo box shows it through ToString, and DisplayText is
        /// writable so a language switch can retranslate the all-interfaces entry in place.
        /// </summary>
        sealed class InterfaceItem
        {
            public string? InterfaceKey;
            public string DisplayText = Strings.abc();

            public InterfaceItem(string? key, string text)
            {
                InterfaceKey = key;
                DisplayText = text;
            }

            public override string ToString() => DisplayText;
        }

        delegate bool ChildWindowCallback(IntPtr hwnd, IntPtr lParam);

        /// <summary>
        /// The fields follow the Win32 RECT layout in order, because the struct is marshaled to and
        /// from the WM_NCCALCSIZE rectangle.
        /// </summary>
        struct WindowRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        struct DisplayPoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// The five points follow the Win32 MINMAXINFO field order; WndProc rewrites MaxSize,
        /// MaxPosition and MinTrackSize and leaves the rest as received.
        /// </summary>
        struct MinMaxInfo
        {
            public DisplayPoint Reserved;
            public DisplayPoint MaxSize;
            public DisplayPoint MaxPosition;
            public DisplayPoint MinTrackSize;
            public DisplayPoint MaxTrackSize;
        }
    }
}
