using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using App.Licensing;
using a;

namespace KnxScanner
{
    /// <summary>
    /// Base of the program's dialogs: labelled rows above a row of buttons, in the current
    /// palette, every text taken from the Localizer.
    /// </summary>
    internal abstract class ThemedDialog : Form
    {
        readonly TableLayoutPanel rows = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(16, 16, 16, 0) };
        readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12) };

        protected ThemedDialog(Icon icon, string titleKey)
        {
            Icon = icon;
            Text = Localizer.Translate(titleKey);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 400);
            BackColor = ThemePalettes.Current.Background;
            ForeColor = ThemePalettes.Current.Text;
            Controls.Add(rows);
            Controls.Add(buttons);
        }

        /// <summary>
        /// Fits the height to the rows and buttons once they are all added.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            ClientSize = new Size(ClientSize.Width, rows.PreferredSize.Height + buttons.PreferredSize.Height);
            base.OnLoad(e);
        }

        /// <summary>
        /// Escape closes the dialog, as its caption's close button does.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData != Keys.Escape) return base.ProcessDialogKey(keyData);
            Close();
            return true;
        }

        protected T Row<T>(string labelKey, T control) where T : Control
        {
            rows.Controls.Add(new Label { Text = Localizer.Translate(labelKey), AutoSize = true, Anchor = AnchorStyles.Left });
            control.Width = 340;
            rows.Controls.Add(control);
            return control;
        }

        protected TextBox Field(string labelKey, string text = "") => Row(labelKey, new TextBox { Text = text });

        protected Label Info(string labelKey, string text) => Row(labelKey, new Label { Text = text, AutoSize = true, MaximumSize = new Size(340, 0) });

        /// <summary>
        /// A label across both columns that shows the outcome of a button.
        /// </summary>
        protected Label Result()
        {
            var label = new Label { AutoSize = true, MaximumSize = new Size(520, 0), ForeColor = ThemePalettes.Current.Accent };
            rows.Controls.Add(label);
            rows.SetColumnSpan(label, 2);
            return label;
        }

        protected void Button(string key, EventHandler click)
        {
            var button = new ThemedButton { Text = Localizer.Translate(key), Size = new Size(130, 34), Margin = new Padding(6) };
            button.Click += click;
            buttons.Controls.Add(button);
        }
    }

    /// <summary>
    /// Mirrors the activity log into a file; OK saves the choice and returns DialogResult.OK.
    /// </summary>
    internal sealed class OptionsForm : ThemedDialog
    {
        public OptionsForm(Icon icon) : base(icon, Strings.aje())
        {
            AppSettings settings = SettingsStore.GetCurrent();
            CheckBox enabled = Row(Strings.ajf(), new CheckBox { Checked = settings.Enabled });
            TextBox folder = Field(Strings.aji(), settings.GetDataFolder());
            Button(Strings.aar(), (_, __) => DialogResult = DialogResult.Cancel);
            Button(Strings.aju(), (_, __) =>
            {
                settings.Enabled = enabled.Checked;
                settings.DataFolder = folder.Text;
                SettingsStore.Save();
                DialogResult = DialogResult.OK;
            });
        }
    }

    /// <summary>
    /// The program's name and version, and a feedback form sent to the licence server.
    /// </summary>
    internal sealed class AboutForm : ThemedDialog
    {
        public AboutForm(Icon icon) : base(icon, Strings.adi())
        {
            Info(Strings.adl(), Strings.aoq());
            Info(Strings.ado(), UpdateChecker.FormatCurrentVersion());
            NumericUpDown rating = Row(Strings.zj(), new NumericUpDown { Minimum = 1, Maximum = 5, Value = 5 });
            TextBox comment = Row(Strings.zp(), new TextBox { Multiline = true, Height = 80 });
            TextBox name = Field(Strings.zq());
            Label result = Result();
            Button(Strings.zr(), async (_, __) => result.Text = Localizer.Translate(
                await LicenseManager.SendFeedbackAsync((int)rating.Value, comment.Text, name.Text) ? Strings.zs() : Strings.zt()));
        }
    }

    /// <summary>
    /// Licence: this machine's id, the licence status and stored data, and activation or
    /// submission of a key, whose returned message is shown.
    /// </summary>
    internal sealed class SetupDialog : ThemedDialog
    {
        static readonly Dictionary<Level, string> LevelKeys = new Dictionary<Level, string>
        {
            [Level.Unknown] = Strings.amk(), [Level.Valid] = Strings.amn(), [Level.Grace] = Strings.amq(), [Level.Expired] = Strings.amt()
        };

        public SetupDialog(Icon icon) : base(icon, Strings.abh())
        {
            Row(Strings.aaa(), new TextBox { Text = LicenseManager.GetMachineFingerprint(), ReadOnly = true });
            Label status = Info(Strings.aab(), string.Empty);
            LicenseInfo stored = LicenseManager.GetLicenseData();
            Info(Strings.aap(), stored == null ? string.Empty : string.Join(" ", stored.LicenseKey, stored.Owner, stored.Product, stored.ExpiryDate));
            TextBox key = Field(Strings.aan()), owner = Field(Strings.als()), contact = Field(Strings.alu()), email = Field(Strings.alw());
            Label result = Result();
            Button(Strings.aaq(), async (_, __) => result.Text = Outcome(await LicenseManager.SubmitLicenseKeyAsync(key.Text, owner.Text, contact.Text, email.Text)));
            Button(Strings.aly(), async (_, __) => result.Text = Outcome(await LicenseManager.ActivateLicenseAsync(key.Text, owner.Text, contact.Text)));
            Load += async (_, __) =>
            {
                ScanRecord record = await LicenseManager.GetLicenseStatusAsync();
                var parts = new List<string> { Localizer.Translate(LevelKeys[record.Level]) };
                if (record.Message != null) parts.Add(record.Message);
                if (record.ValidUntil != null) parts.Add(Localizer.Translate(Strings.amw(), record.ValidUntil));
                if (record.GraceUntil != null) parts.Add(Localizer.Translate(Strings.amz(), record.GraceUntil));
                if (record.StartedOn != null) parts.Add(Localizer.Translate(Strings.anc(), record.StartedOn));
                status.Text = string.Join(Environment.NewLine, parts);
            };
        }

        /// <summary>
        /// The licence calls return null on success and a message otherwise.
        /// </summary>
        static string Outcome(string? message) => message ?? Localizer.Translate(Strings.ame());
    }

    /// <summary>
    /// Welcome: registers a trial with the user's details; closing it without registering is
    /// allowed.
    /// </summary>
    internal sealed class NameEntryForm : ThemedDialog
    {
        public NameEntryForm(Icon icon) : base(icon, Strings.abi())
        {
            TextBox name = Field(Strings.abj()), company = Field(Strings.abk()), email = Field(Strings.abl()), phone = Field(Strings.abm());
            Label result = Result();
            Button(Strings.abq(), (_, __) => Close());
            Button(Strings.abn(), async (_, __) => result.Text = Localizer.Translate(
                await LicenseManager.RegisterTrialAsync(company.Text, email.Text, phone.Text, name.Text) ? Strings.abo() : Strings.abp()));
        }
    }

    /// <summary>
    /// The version and notes of an available update, with a button that opens its download
    /// address, which is shown too; without an update it shows the message, or that none is known.
    /// </summary>
    internal sealed class UpdateForm : ThemedDialog
    {
        public UpdateForm(Icon icon, UpdateInfo? info, string? message) : base(icon, Strings.abd())
        {
            Info(Strings.akn(), info?.Version ?? string.Empty);
            Info(Strings.abg(), info?.Notes ?? message ?? Localizer.Translate(Strings.akz()));
            Button(Strings.akw(), (_, __) => Close());
            if (info == null) return;
            Info(Strings.ale(), info.Url);
            // Without a program for web addresses the button does nothing; the address stays shown.
            Button(Strings.akt(), (_, __) => { try { Process.Start(info.Url); } catch (System.ComponentModel.Win32Exception) { } });
        }
    }
}
