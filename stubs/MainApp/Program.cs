// Stand-in for the main app, the bridge's parent: it starts the bridge under Mono and serves its
// callback, answering each request from the request itself. It signs nothing.
// Usage: MainApp <service port> <callback port>
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MagicSign.EcusBridge.Stubs
{
    internal static class Program
    {
        private static readonly JsonSerializerOptions Readable = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: MainApp <service port> <callback port>");
                return 2;
            }
            var servicePort = args[0];
            var callback = "http://127.0.0.1:" + args[1] + "/invoke";
            var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

            var listener = new HttpListener();
            listener.Prefixes.Add(callback + "/");
            listener.Start();

            var start = new ProcessStartInfo("mono")
            {
                ArgumentList =
                {
                    Path.Combine(AppContext.BaseDirectory, "MagicSignEcusBridge.exe"),
                    "--port", servicePort,
                    "--callback", callback,
                    "--parent-pid", Environment.ProcessId.ToString()
                }
            };
            start.Environment["MAGIC_SIGN_ECUS_BRIDGE_SECRET"] = secret;
            var bridge = new Process { StartInfo = start, EnableRaisingEvents = true };
            bridge.Exited += (sender, e) =>
            {
                Console.WriteLine("bridge exited with code " + bridge.ExitCode);
                Environment.Exit(bridge.ExitCode);
            };
            bridge.Start();

            while (true)
            {
                var context = listener.GetContext();
                JsonObject request;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    request = JsonNode.Parse(reader.ReadToEnd()).AsObject();
                Console.WriteLine(string.Join(" ", request.Select(field => field.Key + "=" + field.Value.ToJsonString(Readable))));
                var reply = context.Request.Headers["X-ECUS-Bridge-Secret"] == secret
                    ? Answer(request, servicePort)
                    : new JsonObject { ["Ok"] = false };
                var body = Encoding.UTF8.GetBytes(reply.ToJsonString());
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static JsonObject Answer(JsonObject request, string servicePort)
        {
            switch ((string)request["Operation"])
            {
                case "BridgeReady":
                    Console.WriteLine("service ready at net.tcp://127.0.0.1:" + servicePort + "/CKSService");
                    return new JsonObject { ["Ok"] = true };
                case "SetCurrentClient":
                    return new JsonObject { ["Ok"] = true };
                case "SignatureECUS":
                case "SignatureECUSV4":
                case "SignatureECUSFile":
                case "GetResultSignturePDFFile":
                    var content = request["Data"] ?? request["DataBase64"] ?? request["Guid"];
                    return new JsonObject
                    {
                        ["Ok"] = true,
                        ["Result"] = new JsonObject { ["Code"] = "00", ["StrCert"] = "stand-in", ["XmlContent"] = content?.DeepClone() }
                    };
                case "SignatureInvoice":
                    return new JsonObject { ["Ok"] = true, ["Invoice"] = Signed(request["Invoice"]) };
                case "SignatureInvoices":
                    return new JsonObject
                    {
                        ["Ok"] = true,
                        ["Invoices"] = new JsonArray(request["Invoices"].AsArray().Select(Signed).ToArray())
                    };
                default:
                    return new JsonObject { ["Ok"] = false };
            }
        }

        private static JsonNode Signed(JsonNode invoice)
        {
            return new JsonObject
            {
                ["Id"] = invoice?["Id"]?.DeepClone(),
                ["Status"] = 1,
                ["XmlContent"] = invoice?["XmlContent"]?.DeepClone()
            };
        }
    }
}
