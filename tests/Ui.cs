using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using App.Licensing;
using KnxScanner;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KnxScanner.Tests
{
    /// <summary>
    /// Runs each test body on one UI thread against a fresh app-data folder and settings.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// One UI thread serves every test, since Mono posts all async continuations of the
        /// window to the thread that first used its synchronization context.
        /// </summary>
        static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        [DllImport("libX11")]
        static extern IntPtr XOpenDisplay(IntPtr name);

        static Ui()
        {
            // Xvfb now and then refuses the first connection for a moment and WinForms never
            // retries it, so one connection is opened here, retried, and held for the whole run.
            for (int i = 0; i < 50 && XOpenDisplay(IntPtr.Zero) == IntPtr.Zero; i++) Thread.Sleep(100);
            var thread = new Thread(() => { foreach (Action test in Work.GetConsumingEnumerable()) test(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Points the app-data folder at a new temporary folder and gives fresh saved settings,
        /// with the update check pointed at a closed local port, the loopback adapter chosen and
        /// the welcome marked as shown.
        /// </summary>
        public static AppSettings Fresh()
        {
            string home = Path.Combine(Path.GetTempPath(), "knx-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            AppSettings settings = Reload();
            settings.UpdateUrl = "http://127.0.0.1:9/update.json";
            settings.Title = "lo";
            settings.ShowPreview = true;
            SettingsStore.Save();
            return settings;
        }

        /// <summary>
        /// Runs the body on the UI thread with fresh settings.
        /// </summary>
        public static void Run(Action<AppSettings> body)
        {
            AppSettings settings = Fresh();
            Exception? error = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try
                    {
                        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                        try { body(settings); }
                        finally { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) { f.Close(); f.Dispose(); } }
                    }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Drops the loaded settings so the next GetCurrent reads the file again.
        /// </summary>
        public static AppSettings Reload()
        {
            typeof(SettingsStore).GetField("current", Any).SetValue(null, null);
            return SettingsStore.GetCurrent();
        }

        public static App.Licensing.MainForm Shown()
        {
            var form = new MainForm();
            form.Show();
            Pump(() => form.Visible);
            return form;
        }

        /// <summary>
        /// Processes window messages until the condition holds, failing after the timeout.
        /// </summary>
        public static void Pump(Func<bool> done, int timeoutMs = 15000)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < timeoutMs, "timed out waiting");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs open, which shows a modal dialog of type T, and meanwhile hands the dialog to use;
        /// the dialog is closed afterwards unless use closed it.
        /// </summary>
        public static void Modal<T>(Action open, Action<T> use) where T : Form
        {
            Exception? error = null;
            var clock = Stopwatch.StartNew();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (_, __) =>
                {
                    T? dialog = Application.OpenForms.OfType<T>().FirstOrDefault();
                    if (dialog == null && clock.ElapsedMilliseconds < 15000) return;
                    timer.Stop();
                    try { use(dialog ?? throw new InvalidOperationException(typeof(T).Name + " did not open")); }
                    catch (Exception e) { error = e; }
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.Close();
                };
                timer.Start();
                open();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control =>
            root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c)));

        public static void Click(Control root, string textKey) =>
            Click(All<ThemedButton>(root).Single(b => b.Text == Localizer.Translate(textKey)));

        public static void Settle(int ms)
        {
            var clock = Stopwatch.StartNew();
            Pump(() => clock.ElapsedMilliseconds >= ms);
        }

        public static DataGridViewCell Cell(DataGridView grid, int row, string column) =>
            grid.Rows[row].Cells.Cast<DataGridViewCell>().Single(c => c.OwningColumn.DataPropertyName == column);

        public static T Get<T>(object target, string name) =>
            (T)target.GetType().GetField(name, Any).GetValue(target);

        public static object Call(object target, string name, params object[] args) =>
            target.GetType().GetMethod(name, Any).Invoke(target, args);

        public static void Click(Control control) =>
            typeof(Control).GetMethod("OnClick", Any).Invoke(control, new object[] { EventArgs.Empty });
    }
}
