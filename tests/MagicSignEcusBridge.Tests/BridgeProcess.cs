/*
 * Starts the bridge executable under Mono as a child process and serves its HTTP callback on a
 * loopback port, so tests can record what the bridge posts and choose what it gets back. The
 * constructor starts the listener and the background Serve loop before any bridge is started, so
 * the bridge's first callback always finds a listener. Serve queues each request body with its
 * secret header, answers with whatever Status and Reply hold at that moment, and sets ready once
 * it has answered BridgeReady, which StartReady waits on. RunningBridge adds a bridge whose parent
 * is the test host and one opened service channel for a whole test class. Dispose kills a bridge
 * that is still running and closes the listener, which ends Serve.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MagicSign.EcusBridge.Stubs;

namespace MagicSign.EcusBridge.Tests
{
    /// <summary>
    /// Serves the callback for one bridge started under Mono, records each request with its
    /// X-ECUS-Bridge-Secret header, and answers with Status and Reply.
    /// </summary>
    public class BridgeProcess : IDisposable
    {
        public const string Secret = "test-secret";
        /// <summary>
        /// Each port comes from FreePort, which lets the OS pick an unused loopback port and then
        /// releases it so the bridge or the callback listener can bind it.
        /// </summary>
        public readonly int ServicePort = FreePort();
        public readonly int CallbackPort = FreePort();
        /// <summary>
        /// Serve enqueues on a pool thread while tests read on their own, hence the concurrent
        /// queue; Secret is null when the request carried no X-ECUS-Bridge-Secret header.
        /// </summary>
        public readonly ConcurrentQueue<(JsonObject Body, string Secret)> Requests = new ConcurrentQueue<(JsonObject, string)>();
        /// <summary>
        /// Status and Reply are read afresh for each request Serve answers, so a test that changes
        /// them affects the next callback the bridge makes.
        /// </summary>
        public volatile int Status = 200;
        public volatile string Reply = "{\"Ok\":true}";
        public Process Process { get; private set; }
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Never reset, so StartReady waits only for the first BridgeReady this instance answers.
        /// </summary>
        private readonly ManualResetEventSlim ready = new ManualResetEventSlim();

        public BridgeProcess()
        {
            // HttpListener prefixes must end with a slash; the bridge posts to Callback itself,
            // which this prefix covers.
            listener.Prefixes.Add(Callback + "/");
            listener.Start();
            // Not awaited: the loop runs until the listener closes.
            Task.Run(Serve);
        }

        public string Callback => "http://127.0.0.1:" + CallbackPort + "/invoke";

        public Process Start(string[] arguments, bool withSecret = true)
        {
            // Changes to Environment only take effect with UseShellExecute false.
            var start = new ProcessStartInfo("mono") { UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "bridge", "MagicSignEcusBridge.exe"));
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            // Without the secret the variable is removed outright, so a value inherited from the
            // test host cannot reach the bridge; the ExitCodes test expects exit code 3 in that
            // case.
            if (withSecret) start.Environment["MAGIC_SIGN_ECUS_BRIDGE_SECRET"] = Secret;
            else start.Environment.Remove("MAGIC_SIGN_ECUS_BRIDGE_SECRET");
            // Kept in Process so Dispose can kill the bridge.
            return Process = Process.Start(start);
        }

        /// <summary>Starts the bridge with valid arguments and waits for BridgeReady.</summary>
        public void StartReady(int parentPid)
        {
            Start(new[] { "--port", ServicePort.ToString(), "--callback", Callback, "--parent-pid", parentPid.ToString() });
            // On timeout the bridge is left running until Dispose kills it.
            if (!ready.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("no BridgeReady");
        }

        /// <summary>The last request, which must be the given operation.</summary>
        public JsonObject Sent(string operation)
        {
            // Last follows arrival order; with no requests yet it throws.
            var body = Requests.Last().Body;
            if ((string)body["Operation"] != operation) throw new InvalidOperationException("last request: " + body.ToJsonString());
            return body;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContext throw one of these, which ends the loop.
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                JsonObject request;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    request = JsonNode.Parse(reader.ReadToEnd()).AsObject();
                // Enqueued before the reply is written, so once the bridge has its answer and the
                // service call returns, the request is already in Requests for Sent to find.
                Requests.Enqueue((request, context.Request.Headers["X-ECUS-Bridge-Secret"]));
                var body = Encoding.UTF8.GetBytes(Reply);
                context.Response.StatusCode = Status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                // Set only after the response is closed, so the bridge has received its reply to
                // BridgeReady before StartReady returns.
                if ((string)request["Operation"] == "BridgeReady") ready.Set();
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            if (Process != null && !Process.HasExited) Process.Kill();
            listener.Close();
        }
    }

    /// <summary>
    /// One bridge for a whole test class, its parent the test host, and one session to it: Mono's
    /// net.tcp listener now and then leaves a new session unanswered for a minute.
    /// </summary>
    public sealed class RunningBridge : BridgeProcess
    {
        public readonly ICKSService Service;

        public RunningBridge()
        {
            // The test host is the parent, so the bridge lives for the whole test run instead of
            // ending when some shorter-lived parent exits.
            StartReady(Environment.ProcessId);
            // The channel is opened at once, so the session exists before any test runs;
            // StartPostsBridgeReadyWithTheSecretThenServes checks that it is Opened.
            Service = CksChannel.Open(ServicePort);
            ((IClientChannel)Service).Open();
        }
    }
}
