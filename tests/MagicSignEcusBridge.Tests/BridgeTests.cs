/*
 * Drives a running bridge through its ICKSService contract and checks both the JSON it posts to
 * the callback and the result it hands back, then checks how a bridge process exits. BridgeTests
 * shares one RunningBridge across the class, so its constructor puts Status and Reply back to a
 * plain success before each test sets its own; every check reads the last recorded request, which
 * works because xUnit runs the tests of one class one after another. BridgeProcessTests starts a
 * fresh BridgeProcess for each case, to see the bridge end with its parent and to map bad
 * arguments, a missing secret, an unknown parent or a rejected BridgeReady to exit codes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Text;
using MagicSign.EcusBridge.Stubs;
using Xunit;

namespace MagicSign.EcusBridge.Tests
{
    public sealed class BridgeTests : IClassFixture<RunningBridge>
    {
        /// <summary>
        /// A successful callback reply; the bridge copies Result's Code, StrCert and XmlContent
        /// into KetQuaEcus, which is why the tests expect "00", "cert" and "signed".
        /// </summary>
        private const string Signed = "{\"Ok\":true,\"Result\":{\"Code\":\"00\",\"StrCert\":\"cert\",\"XmlContent\":\"signed\"}}";
        private readonly RunningBridge bridge;
        private readonly ICKSService service;

        public BridgeTests(RunningBridge bridge)
        {
            this.bridge = bridge;
            // Needed because the fixture is shared and an earlier test may have left a failing
            // status or another reply.
            bridge.Status = 200;
            bridge.Reply = "{\"Ok\":true}";
            service = bridge.Service;
        }

        /// <summary>The last request, which must be the given operation; OnlySign only for SignatureECUS.</summary>
        private System.Text.Json.Nodes.JsonObject Sent(string operation)
        {
            var body = bridge.Sent(operation);
            // The body carries an OnlySign key only for SignatureECUS; for example,
            // Sent("SignatureECUSV4") fails if that request has OnlySign.
            Assert.Equal(operation == "SignatureECUS", body.ContainsKey("OnlySign"));
            return body;
        }

        private static void AssertResult(string code, string strCert, string xmlContent, KetQuaEcus result)
        {
            // Comparing the three fields as one array shows them all when any one differs.
            Assert.Equal(new[] { code, strCert, xmlContent }, new[] { result.Code, result.StrCert, result.XmlContent });
        }

        [Fact]
        public void StartPostsBridgeReadyWithTheSecretThenServes()
        {
            // First rather than Last: BridgeReady was posted while the fixture was being built,
            // before any test ran, so it heads the queue whatever order the tests run in.
            var first = bridge.Requests.First();
            // The exact string means BridgeReady carries no field other than Operation.
            Assert.Equal("{\"Operation\":\"BridgeReady\"}", first.Body.ToJsonString());
            // The header carries the value the bridge received through
            // MAGIC_SIGN_ECUS_BRIDGE_SECRET.
            Assert.Equal(BridgeProcess.Secret, first.Secret);
            Assert.Equal(CommunicationState.Opened, ((IClientChannel)service).State);
        }

        [Fact]
        public void SetCurrentClientForwardsTheClient()
        {
            service.SetCurrentClient(new ClientConnect { IPClient = "10.0.0.5", NameClient = "PC-01" });
            // The client is forwarded as one nested object under Client.
            var client = Sent("SetCurrentClient")["Client"];
            Assert.Equal("10.0.0.5", (string)client["IPClient"]);
            Assert.Equal("PC-01", (string)client["NameClient"]);
        }

        [Fact]
        public void SignatureECUSForwardsItsArgumentsAndReturnsTheResult()
        {
            bridge.Reply = Signed;
            // The three arguments appear in the request as Data, OnlySign and Boundary.
            var result = service.SignatureECUS("<Declaration/>", false, "boundary-1");
            var sent = Sent("SignatureECUS");
            Assert.Equal("<Declaration/>", (string)sent["Data"]);
            Assert.False((bool)sent["OnlySign"]);
            Assert.Equal("boundary-1", (string)sent["Boundary"]);
            AssertResult("00", "cert", "signed", result);
        }

        [Fact]
        public void TheOtherSigningOperationsForwardTheirArgumentsAndReturnTheResult()
        {
            bridge.Reply = Signed;
            // Each call is checked before the next one, since Sent only looks at the latest
            // request.
            AssertResult("00", "cert", "signed", service.SignatureECUSV4("<V4/>"));
            Assert.Equal("<V4/>", (string)Sent("SignatureECUSV4")["Data"]);

            AssertResult("00", "cert", "signed", service.SignatureECUSFile(Encoding.UTF8.GetBytes("%PDF"), "pdf"));
            var file = Sent("SignatureECUSFile");
            // The file's bytes travel as a base64 string in DataBase64, with the type beside it in
            // TypeFile.
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("%PDF")), (string)file["DataBase64"]);
            Assert.Equal("pdf", (string)file["TypeFile"]);

            AssertResult("00", "cert", "signed", service.GetResultSignturePDFFile("6f1c2a"));
            Assert.Equal("6f1c2a", (string)Sent("GetResultSignturePDFFile")["Guid"]);
        }

        [Fact]
        public void SignatureInvoiceReturnsTheCallbacksInvoice()
        {
            // The callback's invoice differs from the caller's in XmlContent and Status, so the
            // assertions show which of the two the bridge returns.
            bridge.Reply = "{\"Ok\":true,\"Invoice\":{\"Id\":\"INV-1\",\"Status\":1,\"XmlContent\":\"signed\"}}";
            var invoice = service.SignatureInvoice(new DataInvoice { Id = "INV-1", XmlContent = "<Invoice/>" });
            // The caller's invoice is forwarded whole under Invoice.
            Assert.Equal("<Invoice/>", (string)Sent("SignatureInvoice")["Invoice"]["XmlContent"]);
            Assert.Equal(("INV-1", 1, "signed"), (invoice.Id, invoice.Status, invoice.XmlContent));
        }

        [Fact]
        public void SignatureInvoicesReturnsTheCallbacksInvoicesInOrder()
        {
            // The callback answers B before A, the reverse of the request, to show the bridge
            // keeps the callback's order instead of matching the request's.
            bridge.Reply = "{\"Ok\":true,\"Invoices\":[{\"Id\":\"B\",\"Status\":1,\"XmlContent\":\"b\"},{\"Id\":\"A\",\"Status\":1,\"XmlContent\":\"a\"}]}";
            var invoices = service.SignatureInvoices(new[] { new DataInvoice { Id = "A" }, new DataInvoice { Id = "B" } });
            Assert.Equal(new[] { "A", "B" }, Sent("SignatureInvoices")["Invoices"].AsArray().Select(i => (string)i["Id"]));
            Assert.Equal(new[] { "B:b", "A:a" }, invoices.Select(i => i.Id + ":" + i.XmlContent));
        }

        /// <summary>
        /// Three ways a call can fail: a 200 reply with Ok false, an HTTP 500, and an Ok true reply
        /// with no Result; each yields Code "01", an empty StrCert and its own message in
        /// XmlContent.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"Ok\":false}", "Rust ECUS callback rejected the request")]
        [InlineData(500, "{\"Ok\":true}", "Không kết nối được bộ xử lý ký ECUS cục bộ")]
        [InlineData(200, "{\"Ok\":true}", "ECUS callback returned no result")]
        public void AFailedCallGivesAFailureResult(int status, string reply, string message)
        {
            bridge.Status = status;
            bridge.Reply = reply;
            AssertResult("01", "", message, service.SignatureECUSV4("<V4/>"));
        }

        [Fact]
        public void FailedInvoicesKeepTheCallersIds()
        {
            bridge.Reply = "{\"Ok\":false}";
            var invoice = service.SignatureInvoice(new DataInvoice { Id = "INV-1", XmlContent = "<Invoice/>" });
            // A rejected single invoice keeps the caller's Id, gets Status -1 and carries the
            // failure message in XmlContent.
            Assert.Equal(("INV-1", -1, "Rust ECUS callback rejected the request"), (invoice.Id, invoice.Status, invoice.XmlContent));
            var invoices = service.SignatureInvoices(new[] { new DataInvoice { Id = "A" }, new DataInvoice { Id = "B" } });
            // A rejected batch yields one failed entry per input invoice, in input order, each
            // with the caller's Id.
            Assert.Equal(new[] { "A:-1", "B:-1" }, invoices.Select(i => i.Id + ":" + i.Status));

            bridge.Reply = "{\"Ok\":true}";
            // An Ok true reply without Invoices yields an empty array rather than failed entries.
            Assert.Empty(service.SignatureInvoices(new[] { new DataInvoice { Id = "A" } }));
        }

        [Fact]
        public void SetCurrentClientReturnsWhenTheCallbackFails()
        {
            // SetCurrentClient returns nothing, so a failing callback must not surface to the
            // caller; Sent confirms the request still went out.
            bridge.Status = 500;
            service.SetCurrentClient(new ClientConnect { IPClient = "10.0.0.5", NameClient = "PC-01" });
            Sent("SetCurrentClient");
        }
    }

    public sealed class BridgeProcessTests
    {
        /// <summary>
        /// A sleep process stands in as the parent; after it is killed the bridge must exit within
        /// five seconds, and with code 0.
        /// </summary>
        [Fact]
        public void ExitsOnceItsParentEnds()
        {
            using (var bridge = new BridgeProcess())
            using (var parent = Process.Start("sleep", "60"))
            {
                bridge.StartReady(parent.Id);
                parent.Kill();
                parent.WaitForExit();
                Assert.True(bridge.Process.WaitForExit(5000));
                Assert.Equal(0, bridge.Process.ExitCode);
            }
        }

        [Theory]
        [InlineData("--port {port} --callback {callback} --parent-pid {pid} --verbose", true, 2)]
        [InlineData("--port 70000 --callback {callback} --parent-pid {pid}", true, 2)]
        [InlineData("--port {port} --callback http://localhost:1/invoke --parent-pid {pid}", true, 2)]
        [InlineData("--port {port} --callback http://127.0.0.1:1/sign --parent-pid {pid}", true, 2)]
        [InlineData("--port {port} --callback {callback} --parent-pid {pid}", false, 3)]
        [InlineData("--port {port} --callback {callback} --parent-pid 2147483647", true, 4)]
        [InlineData("--port {port} --callback {callback} --parent-pid {pid}", true, 5)]
        public void ExitCodes(string arguments, bool withSecret, int expected)
        {
            using (var bridge = new BridgeProcess { Reply = "{\"Ok\":false}" })
            {
                // Splitting on spaces is enough because none of the substituted values contain a
                // space.
                var process = bridge.Start(arguments
                    .Replace("{port}", bridge.ServicePort.ToString())
                    .Replace("{callback}", bridge.Callback)
                    .Replace("{pid}", Environment.ProcessId.ToString())
                    .Split(' '), withSecret);
                // Thirty seconds, since the last case only exits after the bridge has started up
                // and posted BridgeReady.
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(expected, process.ExitCode);
            }
        }
    }
}
