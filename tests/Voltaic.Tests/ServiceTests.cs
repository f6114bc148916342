/*
 * Exercises the web service helper, registration and update check against a Python stub server on
 * a loopback port, with the default web proxy aimed at that port so outgoing requests reach the
 * stub. Each test instance writes an appcast feed, picks a port and resets saved settings; a test
 * then calls start before talking to the server, and Dispose kills the process. Dialogs that the
 * code opens are answered by callbacks handed to Dialogs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Voltaic.UI;
using Voltaic.UI.Properties;
using Voltaic.Util;
using Xunit;

namespace Voltaic.Tests
{
    /// <summary>The licence, support and update services, against the stand-in on a free loopback port.</summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Found by binding port 0 and then stopping the listener, so the number is only known to
        /// be free at that moment; the stub binds it later.
        /// </summary>
        private readonly int port;
        /// <summary>
        /// Stays null in tests that never call start, which Dispose checks before killing.
        /// </summary>
        private Process services;
        /// <summary>
        /// A GUID in "N" form makes a fresh report file per instance, so a report left by another
        /// test is never read back.
        /// </summary>
        private readonly string reports = Path.Combine(Clips.Folder, "reports-" + Guid.NewGuid().ToString("N") + ".jsonl");
        private readonly string feed = Path.Combine(Clips.Folder, "appcast.xml");

        public ServiceTests()
        {
            Directory.CreateDirectory(Clips.Folder);
            // Versions 120 and 110 are listed; the update check test relies on 120 being the
            // newest.
            File.WriteAllText(feed, "<rss xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>" +
                "<item><enclosure sparkle:version=\"120\"/></item><item><enclosure sparkle:version=\"110\"/></item></channel></rss>");
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Reset keeps skipversion and build values set by an earlier test from changing the
            // update check.
            Settings.Default.Reset();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        }

        /// <summary>
        /// credentials is appended unquoted to the command line; the empty default starts the stub
        /// with no user or password.
        /// </summary>
        private void start(string credentials = "")
        {
            ProcessStartInfo info = new ProcessStartInfo("python3", "../stubs/services.py --port " + port + " --feed \"" + feed + "\" --reports \"" + reports + "\" " + credentials);
            info.UseShellExecute = false;
            services = Process.Start(info);
            // Each refused connection returns false, so the wait ends once the stub accepts a TCP
            // connection or the limit of 10 passes.
            Dialogs.WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, 10);
        }

        public void Dispose()
        {
            if (services != null)
                services.Kill();
        }

        [Fact]
        public void ActivationIsRefusedAndTheCopyStaysUnregistered()
        {
            start();
            WebServiceUtil service = new WebServiceUtil();
            string reply = service.activate(BuildInfo.GetProductId(), "ABCD-1234", new[] { VoltaicConstants.getSystemInfo() });
            Assert.False(service.getErrorContactingServer());
            Assert.StartsWith("Activation refused", reply);
            // The refused reply must not register the key, and system info still carries the
            // unregistered marker.
            Assert.False(Registration.getInstance().activated("ABCD-1234", reply));
            Assert.False(Registration.getInstance().isRegistered());
            Assert.Contains("** Unregistered Version **", VoltaicConstants.getSystemInfo());
        }

        [Fact]
        public void DeactivationIsRefused()
        {
            start();
            WebServiceUtil service = new WebServiceUtil();
            string reply = service.deactivate(BuildInfo.GetProductId(), "ABCD-1234", new string[0]);
            Assert.False(service.getErrorContactingServer());
            Assert.False(Registration.getInstance().deactivated(reply));
            Assert.StartsWith("Deactivation refused", reply);
        }

        [Fact]
        public void ActivatingWithoutTheServerOffersActivationByEmail()
        {
            // start is never called, so nothing listens on the port; the callback copies the
            // recipient and body from the offline form and closes it so activate can return.
            string to = null, body = null;
            using (mainForm form = new mainForm())
            using (new Dialogs(offline => { to = offline.Controls["emailTo"].Text; body = offline.Controls["emailBody"].Text; offline.Close(); }))
                form.activate("ABCD-1234");
            Assert.Equal(VoltaicConstants.OFFLINE_SUPPORT_EMAIL, to);
            Assert.Contains("Activation key: ABCD-1234", body);
            Assert.Contains("** Unregistered Version **", body);
            Assert.False(Registration.getInstance().isRegistered());
        }

        [Fact]
        public void AProblemReportIsLoggedWithItsReference()
        {
            start();
            string reply = new WebServiceUtil().logProblem(1, BuildInfo.getFullVersionString(), 0, "Problem report: clip.MTS", "the log");
            // The reference comes from the stub; this is the first report written to this
            // instance's file.
            Assert.Equal("Thank you. Your report has been logged with reference DBX-0001.", reply);
            string report = File.ReadAllText(reports);
            Assert.Contains("\"subject\": \"Problem report: clip.MTS\"", report);
            Assert.Contains("\"text\": \"the log\"", report);
        }

        [Fact]
        public void TheProxysCredentialPromptIsAskedAndTheCallRetried()
        {
            // The stub is started with the current user name and the password secret, which the
            // prompt below supplies.
            start("--user " + Environment.UserName + " --password secret");
            string user = null;
            using (new Dialogs(prompt =>
            {
                // The user field is read, not typed into, so the check after the block shows it
                // was already filled with Environment.UserName.
                user = prompt.Controls.Find("textUSER", true)[0].Text;
                prompt.Controls.Find("textPASSWORD", true)[0].Text = "secret";
                Dialogs.Click("buttonOK")(prompt);
            }))
            {
                Assert.StartsWith("Thank you.", new WebServiceUtil().logProblem(1, "1", 0, "subject", "text"));
            }
            Assert.Equal(Environment.UserName, user);
            // A new WebProxy has no credentials, so the call below has to prompt again instead of
            // reusing the password entered above.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            // Cancelling the prompt makes the call fail with the contact error message and sets
            // the error flag.
            using (new Dialogs(Dialogs.Click("buttonCancel")))
            {
                WebServiceUtil service = new WebServiceUtil();
                Assert.StartsWith("Problem contacting server", service.logProblem(1, "1", 0, "subject", "text"));
                Assert.True(service.getErrorContactingServer());
            }
        }

        [Fact]
        public void UpdateCheckFindsANewerBuildUnlessItIsSkipped()
        {
            start();
            // After the reset the stored build is below 120, so the feed's 120 counts as newer;
            // skipping 120, then a stored build of 130, each leave nothing newer.
            Assert.True(new VoltaicUtils().updateCheck());
            Settings.Default.skipversion = 120;
            Assert.False(new VoltaicUtils().updateCheck());
            Settings.Default.VoltaicHD_build = 130;
            Settings.Default.skipversion = 0;
            Assert.False(new VoltaicUtils().updateCheck());
            // Without the feed the check fails, and the single dialog shown must be the message
            // box reporting it.
            File.Delete(feed);
            using (Dialogs dialogs = new Dialogs())
            {
                Assert.False(new VoltaicUtils().updateCheck());
                Assert.StartsWith("MessageBoxForm: Unable to check for updates.", Assert.Single(dialogs.Shown));
            }
        }
    }
}
