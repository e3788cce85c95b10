using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LicenseServer;
using Links.Civil.Services;
using PrilaRel.Shared.Licensing;
using Xunit;

namespace Links.Tests
{
    // Tests of one class run one after another, so setting the server variable here is safe.
    public class LicensingTests
    {
        const string Var = HttpLicenseTransport.ServerVariable;
        static ProductLicense NewLicense() => new ProductLicense("links", "1.0.0", "в палитре");

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Runs the call, requires it to throw LicenseException, and returns the message the user
        /// would see.
        /// </summary>
        static async Task<string> Refusal(Func<Task> call) => (await Assert.ThrowsAsync<LicenseException>(call)).Message;

        static async Task WithServer(string address, Func<Task> body)
        {
            // The old value may be null; restoring null in finally removes the variable again.
            // WithServer(null) below relies on this to mean that no server is set.
            var old = Environment.GetEnvironmentVariable(Var);
            Environment.SetEnvironmentVariable(Var, address);
            try { await body(); }
            finally { Environment.SetEnvironmentVariable(Var, old); }
        }

        [Fact]
        public void EnsureLicenseThrowsDenyReason()
        {
            // This needs the shared LinksService.License to be unactivated in this process. The
            // UserException text must be exactly DenyReason and must point the user to the LS
            // command.
            Assert.Equal(LicenseState.NotActivated, LinksService.License.State);
            var ex = Assert.Throws<UserException>(() => LinksService.EnsureLicense());
            Assert.Equal(LinksService.License.DenyReason(), ex.Message);
            Assert.Contains("(команда LS)", ex.Message);
        }

        [Fact]
        public async Task StandInServerRefuses()
        {
            var lic = NewLicense();
            using (var server = StubServer.Start(FreePort()))
                await WithServer(server.Prefixes.First(), async () =>
                {
                    Assert.Equal(LicenseErrors.Describe(LicenseErrors.KeyNotFound, null), await Refusal(() => lic.Activate("AAAA-BBBB")));
                    Assert.Equal(LicenseErrors.Describe(LicenseErrors.TrialUsed, null), await Refusal(() => lic.StartTrial()));
                });
            // Both refusals must leave the license unusable and still NotActivated.
            Assert.False(lic.CanUse);
            Assert.Equal(LicenseState.NotActivated, lic.State);
        }

        [Fact]
        public async Task PanelReportsTheServersRefusal()
        {
            var statuses = new List<string>();
            // statuses.Add collects every status text the panel reports, so the last entry shows
            // the final outcome.
            var panel = new LicensePanel(NewLicense(), "Лёгкие ссылки", statuses.Add, "") { Key = "AAAA-BBBB" };
            using (var server = StubServer.Start(FreePort()))
                await WithServer(server.Prefixes.First(), async () =>
                {
                    panel.ActivateCommand.Execute(null);
                    // The command finishes in the background, so this polls up to 100 × 50 ms = 5
                    // s for a second status. The wait stays inside WithServer so the address is
                    // still set while the request runs.
                    for (int i = 0; i < 100 && statuses.Count < 2; i++) await Task.Delay(50);
                });
            Assert.Equal(LicenseErrors.Describe(LicenseErrors.KeyNotFound, null), statuses.Last());
            Assert.False(panel.LicenseOk);
        }

        [Fact]
        public async Task NoServerOrNoAnswerGivesPlainMessage()
        {
            await WithServer(null, async () =>
                Assert.Equal(HttpLicenseTransport.NoServerMessage, await Refusal(() => NewLicense().StartTrial())));
            // The freshly freed port has no listener, so the connection fails and Activate reports
            // UnreachableMessage.
            await WithServer("http://127.0.0.1:" + FreePort() + "/", async () => // nothing listens there
                Assert.Equal(HttpLicenseTransport.UnreachableMessage, await Refusal(() => NewLicense().Activate("K"))));
        }

        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        [Fact]
        public void OfflineRequestRoundTripAndRejects()
        {
            // The key holds '=' to show that a value containing the key=value separator survives
            // the round trip.
            var req = new ActivationRequest { Product = "links", Key = "AB=CD", Machine = "m1", ClientVersion = "1.2.3" };
            var text = OfflineRequest.Create(req);
            // CRLF line endings, as left by some editors, must parse the same as LF.
            var back = OfflineRequest.Parse(text.Replace("\n", "\r\n"));
            Assert.Equal(new[] { "links", "AB=CD", "m1", "1.2.3" }, new[] { back.Product, back.Key, back.Machine, back.ClientVersion });

            var lines = text.TrimEnd('\n').Split('\n');
            // The text is a begin line, body lines and an end line; the cases below rebuild it
            // with the body alone, with the markers swapped, and with hand-made payloads.
            string begin = lines[0], end = lines[lines.Length - 1], body = string.Join("\n", lines, 1, lines.Length - 2);
            Assert.Null(OfflineRequest.Parse(body));
            Assert.Null(OfflineRequest.Parse(end + "\n" + body + "\n" + begin));
            // A decoded payload with version 2 in its header is rejected, while version 1 holding
            // only a key parses and yields Key "K".
            Assert.Null(OfflineRequest.Parse(begin + "\n" + B64("PRILAREL-REQUEST 2\nkey=K\n") + "\n" + end));
            Assert.Equal("K", OfflineRequest.Parse(begin + "\n" + B64("PRILAREL-REQUEST 1\nkey=K\n") + "\n" + end).Key);
        }

        [Fact]
        public void DescribeFallsBack()
        {
            // Server text is used for BadRequest when present. An unknown code or empty server
            // text falls back to the generic text, and a known code such as KeyNotFound ignores
            // the server text.
            Assert.Equal("Текст сервера", LicenseErrors.Describe(LicenseErrors.BadRequest, "Текст сервера"));
            Assert.Equal("Сервер лицензий отклонил запрос.", LicenseErrors.Describe("unknown_code", null));
            Assert.Equal("Сервер лицензий отклонил запрос.", LicenseErrors.Describe(LicenseErrors.BadRequest, ""));
            Assert.NotEqual("x", LicenseErrors.Describe(LicenseErrors.KeyNotFound, "x"));
        }
    }
}
