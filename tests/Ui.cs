using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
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

        static Ui()
        {
            var thread = new Thread(() => { foreach (Action test in Work.GetConsumingEnumerable()) test(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Points the app-data folder at a new temporary folder, drops the loaded settings and
        /// gives the body the new settings, with the update check pointed at a closed local port,
        /// the loopback adapter chosen and the welcome marked as shown.
        /// </summary>
        public static void Run(Action<AppSettings> body)
        {
            string home = Path.Combine(Path.GetTempPath(), "knx-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            typeof(SettingsStore).GetField("current", Any).SetValue(null, null);
            AppSettings settings = SettingsStore.GetCurrent();
            settings.UpdateUrl = "http://127.0.0.1:9/update.json";
            settings.Title = "lo";
            settings.ShowPreview = true;
            SettingsStore.Save();
            Exception? error = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    try { body(settings); }
                    catch (Exception e) { error = e; }
                    finally
                    {
                        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) { f.Close(); f.Dispose(); }
                        done.Set();
                    }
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

        public static T Get<T>(object target, string name) =>
            (T)target.GetType().GetField(name, Any).GetValue(target);

        public static object Call(object target, string name, params object[] args) =>
            target.GetType().GetMethod(name, Any).Invoke(target, args);

        public static void Click(Control control) =>
            typeof(Control).GetMethod("OnClick", Any).Invoke(control, new object[] { EventArgs.Empty });
    }
}
