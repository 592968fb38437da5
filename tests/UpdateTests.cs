/*
 * Tests update checking against a local HTTP server that answers every request with whatever text
 * the manifest field holds, so a test changes the response simply by assigning it. One test saves
 * the server address in settings, opens the main form and checks the update tab, log entry and
 * modal dialog. The other calls UpdateChecker directly with a series of responses.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Licensing;
using Xunit;
using static a.Strings;
using static KnxScanner.Tests.Ui;

namespace KnxScanner.Tests
{
    public sealed class UpdateTests : IDisposable
    {
        readonly HttpListener server = new HttpListener();
        readonly string url;
        /// <summary>
        /// Read by the background loop on each request, so assignments take effect on the next
        /// check.
        /// </summary>
        string manifest = string.Empty;

        /// <summary>
        /// Serves the current manifest text on a free loopback port.
        /// </summary>
        public UpdateTests()
        {
            // Port 0 lets the system choose a free port; the probe is stopped so HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            server.Prefixes.Add(url);
            server.Start();
            Task.Run(async () =>
            {
                // Stops serving once Dispose closes the listener.
                while (server.IsListening)
                {
                    HttpListenerContext context = await server.GetContextAsync();
                    byte[] body = Encoding.UTF8.GetBytes(manifest);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => server.Close();

        [Fact]
        public void NewerVersionShowsTheUpdateTabAndDialog() => Run(settings =>
        {
            manifest = "{\"Version\": \"99.1\", \"Url\": \"http://127.0.0.1/get\", \"Notes\": \"Faster scans\"}";
            settings.UpdateUrl = url;
            // Persisted before Shown() creates the form.
            SettingsStore.Save();

            MainForm form = Shown();
            ThemedTab tab = Get<ThemedTab>(form, "updateTab");
            // Waits until the update tab becomes visible.
            Pump(() => tab.Visible);

            Assert.Equal(aph() + akf(), tab.Text);
            Assert.Contains(akj(), Get<RichTextBox>(form, "logBox").Text);
            Modal<UpdateForm>(() => Click(tab), dialog =>
            {
                Assert.Contains(All<Label>(dialog), l => l.Text == "99.1");
                Assert.Contains(All<Label>(dialog), l => l.Text == "Faster scans");
                Assert.Contains(All<ThemedButton>(dialog), b => b.Text == aku());
            });
        });

        [Fact]
        public async Task SameOlderUnreachableOrMalformedGivesNull()
        {
            Fresh().UpdateUrl = url;
            string current = UpdateChecker.FormatCurrentVersion();
            // Same version, older version, invalid JSON and a missing Version field must each give
            // null.
            foreach (string text in new[] { $"{{\"Version\": \"{current}\"}}", "{\"Version\": \"0.9\"}", "{ not json", "{\"Notes\": \"x\"}" })
            {
                manifest = text;
                Assert.Null(await UpdateChecker.CheckForUpdateAsync(current));
            }
            manifest = "{\"Version\": \"99.1\"}";
            Assert.Equal("99.1", (await UpdateChecker.CheckForUpdateAsync(current))?.Version);
            // Nothing is expected to listen on this port, so the check must fail quietly with
            // null.
            SettingsStore.GetCurrent().UpdateUrl = "http://127.0.0.1:9/update.json";
            Assert.Null(await UpdateChecker.CheckForUpdateAsync(current));
        }
    }
}
