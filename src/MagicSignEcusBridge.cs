using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace MagicSign.EcusBridge
{
    /// <summary>
    /// Result of a signing operation, normally taken as-is from the callback's response; the Order
    /// values fix the element order in the serialized contract.
    /// </summary>
    [DataContract(Namespace = ContractNames.DataNamespace)]
    public sealed class KetQuaEcus
    {
        [DataMember(Order = 1)] public string Code { get; set; }
        [DataMember(Order = 2)] public string StrCert { get; set; }
        [DataMember(Order = 3)] public string XmlContent { get; set; }

        /// <summary>
        /// Used for both transport errors and a missing Result: Code is "01", StrCert is empty and
        /// the message travels in XmlContent, with an English default when message is null.
        /// </summary>
        internal static KetQuaEcus Failure(string message)
        {
            return new KetQuaEcus
            {
                Code = "01",
                StrCert = string.Empty,
                XmlContent = message ?? "ECUS signing failed"
            };
        }
    }

    /// <summary>
    /// Status is -1 in invoices built by CKSService.FailedInvoice, whose XmlContent then holds an
    /// error message instead of XML.
    /// </summary>
    [DataContract(Namespace = ContractNames.DataNamespace)]
    public sealed class DataInvoice
    {
        [DataMember(Order = 1)] public string Id { get; set; }
        [DataMember(Order = 2)] public int Status { get; set; }
        [DataMember(Order = 3)] public string XmlContent { get; set; }
    }

    [DataContract(Namespace = ContractNames.DataNamespace)]
    public sealed class ClientConnect
    {
        [DataMember(Order = 1)] public string IPClient { get; set; }
        [DataMember(Order = 2)] public string NameClient { get; set; }
    }

    /// <summary>
    /// One envelope for every operation: Operation names the call, and EmitDefaultValue = false
    /// leaves unset members out of the JSON, so each request carries only the fields its operation
    /// assigns.
    /// </summary>
    [DataContract]
    internal sealed class BridgeRequest
    {
        [DataMember] internal string Operation { get; set; }
        [DataMember(EmitDefaultValue = false)] internal ClientConnect Client { get; set; }
        [DataMember(EmitDefaultValue = false)] internal string Data { get; set; }
        /// <summary>
        /// Nullable so that false is still written for SignatureECUS; a plain bool with
        /// EmitDefaultValue = false would drop false, and null keeps the member out of other
        /// operations' requests.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] internal bool? OnlySign { get; set; }
        [DataMember(EmitDefaultValue = false)] internal string Boundary { get; set; }
        [DataMember(EmitDefaultValue = false)] internal string DataBase64 { get; set; }
        [DataMember(EmitDefaultValue = false)] internal string TypeFile { get; set; }
        [DataMember(EmitDefaultValue = false)] internal string Guid { get; set; }
        [DataMember(EmitDefaultValue = false)] internal DataInvoice Invoice { get; set; }
        [DataMember(EmitDefaultValue = false)] internal DataInvoice[] Invoices { get; set; }
    }

    /// <summary>
    /// Ok must be true or Invoke throws; each caller reads only the member its operation uses.
    /// </summary>
    [DataContract]
    internal sealed class BridgeResponse
    {
        [DataMember] internal bool Ok { get; set; }
        [DataMember(EmitDefaultValue = false)] internal KetQuaEcus Result { get; set; }
        [DataMember(EmitDefaultValue = false)] internal DataInvoice Invoice { get; set; }
        [DataMember(EmitDefaultValue = false)] internal DataInvoice[] Invoices { get; set; }
    }

    internal sealed class BridgeClient
    {
        private readonly Uri callback;
        private readonly string secret;

        internal BridgeClient(string callback, string secret)
        {
            this.callback = new Uri(callback, UriKind.Absolute);
            this.secret = secret;
        }

        /// <summary>
        /// Makes one POST per call with no retry, serializing the request straight into the request
        /// stream and decoding the reply from the response stream.
        /// </summary>
        internal BridgeResponse Invoke(BridgeRequest request)
        {
            var http = (HttpWebRequest)WebRequest.Create(callback);
            http.Method = "POST";
            http.ContentType = "application/json; charset=utf-8";
            // Every request carries the environment secret in this header.
            http.Headers["X-ECUS-Bridge-Secret"] = secret;
            // 150000 ms is 150 seconds, applied both to getting the response and to each read or
            // write on the streams.
            http.Timeout = 150000;
            http.ReadWriteTimeout = 150000;
            http.KeepAlive = true;

            var serializer = new DataContractJsonSerializer(typeof(BridgeRequest));
            using (var stream = http.GetRequestStream())
                serializer.WriteObject(stream, request);

            HttpWebResponse response;
            // An HTTP error status throws with the response inside; it is closed so that its
            // keep-alive connection goes back to the pool.
            try { response = (HttpWebResponse)http.GetResponse(); }
            catch (WebException error) { if (error.Response != null) error.Response.Close(); throw; }
            using (response)
            using (var stream = response.GetResponseStream())
            {
                var responseSerializer = new DataContractJsonSerializer(typeof(BridgeResponse));
                var decoded = (BridgeResponse)responseSerializer.ReadObject(stream);
                // Both a null body and Ok = false become an InvalidOperationException; CKSService
                // catches it and SafeMessage passes this text back to the client.
                if (decoded == null || !decoded.Ok) throw new InvalidOperationException("Rust ECUS callback rejected the request");
                return decoded;
            }
        }
    }

    /// <summary>
    /// One instance handles all calls and Multiple lets them run at once; the instance holds only
    /// the readonly bridge, and each Invoke creates its own HTTP request.
    /// </summary>
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        IncludeExceptionDetailInFaults = false)]
    public sealed class CKSService : ICKSService
    {
        private readonly BridgeClient bridge;

        internal CKSService(BridgeClient bridge) { this.bridge = bridge; }

        public void SetCurrentClient(ClientConnect client)
        {
            // The contract method returns nothing, so a failed callback is ignored here.
            TryInvoke(new BridgeRequest { Operation = "SetCurrentClient", Client = client });
        }

        public KetQuaEcus SignatureECUS(string data, bool onlySign, string boundary)
        {
            return InvokeResult(new BridgeRequest
            {
                Operation = "SignatureECUS",
                Data = data,
                OnlySign = onlySign,
                Boundary = boundary
            });
        }

        public KetQuaEcus SignatureECUSV4(string data)
        {
            return InvokeResult(new BridgeRequest { Operation = "SignatureECUSV4", Data = data });
        }

        public KetQuaEcus SignatureECUSFile(byte[] data, string typeFile)
        {
            // A null byte array is sent as the encoding of an empty array rather than being left
            // out of the JSON.
            return InvokeResult(new BridgeRequest
            {
                Operation = "SignatureECUSFile",
                DataBase64 = Convert.ToBase64String(data ?? new byte[0]),
                TypeFile = typeFile
            });
        }

        public KetQuaEcus GetResultSignturePDFFile(string guid)
        {
            return InvokeResult(new BridgeRequest { Operation = "GetResultSignturePDFFile", Guid = guid });
        }

        public DataInvoice SignatureInvoice(DataInvoice xmlInvoice)
        {
            try
            {
                var response = bridge.Invoke(new BridgeRequest
                {
                    Operation = "SignatureInvoice",
                    Invoice = xmlInvoice
                });
                // A success response without Invoice is reported as a failed invoice that keeps
                // the caller's Id.
                return response.Invoice ?? FailedInvoice(xmlInvoice, "ECUS callback returned no invoice");
            }
            catch (Exception error)
            {
                return FailedInvoice(xmlInvoice, SafeMessage(error));
            }
        }

        public DataInvoice[] SignatureInvoices(DataInvoice[] xmlInvoices)
        {
            try
            {
                var response = bridge.Invoke(new BridgeRequest
                {
                    Operation = "SignatureInvoices",
                    Invoices = xmlInvoices ?? new DataInvoice[0]
                });
                // On success the callback's array is returned as received; a missing array becomes
                // an empty one.
                return response.Invoices ?? new DataInvoice[0];
            }
            catch (Exception error)
            {
                // On failure, each input gets a failed entry at the same index with its own Id and
                // the same message; a null input array yields an empty result.
                var source = xmlInvoices ?? new DataInvoice[0];
                var failed = new DataInvoice[source.Length];
                for (var i = 0; i < source.Length; i++)
                    failed[i] = FailedInvoice(source[i], SafeMessage(error));
                return failed;
            }
        }

        /// <summary>
        /// Returns null on any exception; the only caller ignores the value.
        /// </summary>
        private BridgeResponse TryInvoke(BridgeRequest request)
        {
            try { return bridge.Invoke(request); }
            catch { return null; }
        }

        private KetQuaEcus InvokeResult(BridgeRequest request)
        {
            try
            {
                var response = bridge.Invoke(request);
                // A response without Result becomes a Failure, so clients always get a KetQuaEcus
                // back.
                return response.Result ?? KetQuaEcus.Failure("ECUS callback returned no result");
            }
            catch (Exception error)
            {
                return KetQuaEcus.Failure(SafeMessage(error));
            }
        }

        private static DataInvoice FailedInvoice(DataInvoice input, string message)
        {
            return new DataInvoice
            {
                Id = input == null ? string.Empty : input.Id,
                Status = -1,
                XmlContent = message
            };
        }

        /// <summary>
        /// WebException covers both an unreachable callback and an HTTP error status, and gets a
        /// fixed Vietnamese message; other exceptions pass on their own message, or a fixed
        /// Vietnamese default when it is blank.
        /// </summary>
        private static string SafeMessage(Exception error)
        {
            if (error is WebException) return "Không kết nối được bộ xử lý ký ECUS cục bộ";
            return string.IsNullOrWhiteSpace(error.Message) ? "Ký số ECUS thất bại" : error.Message;
        }
    }

    internal static class Program
    {
        /// <summary>
        /// 64 * 1024 * 1024 = 67,108,864 bytes, used as the message, buffer, array and string
        /// limits below.
        /// </summary>
        private const int MaxMessageBytes = 64 * 1024 * 1024;

        /// <summary>
        /// Exit codes: 2 for bad arguments, 3 for a missing secret, 4 when the parent pid is not
        /// found, 5 when Run throws, 0 when the parent exits.
        /// </summary>
        private static int Main(string[] args)
        {
            int port;
            string callback;
            int parentPid;
            if (!TryReadArguments(args, out port, out callback, out parentPid)) return 2;
            var secret = Environment.GetEnvironmentVariable("MAGIC_SIGN_ECUS_BRIDGE_SECRET");
            if (string.IsNullOrWhiteSpace(secret)) return 3;
            // Run throws if the host cannot open, for example when the port is in use, or if the
            // callback rejects or cannot receive BridgeReady.
            try { return Run(port, callback, secret, parentPid); }
            catch { return 5; }
        }

        private static int Run(int port, string callback, string secret, int parentPid)
        {
            // Started first, so a parent that is already gone ends the process before the port is
            // bound.
            StartParentMonitor(parentPid);
            var baseAddress = new Uri("net.tcp://127.0.0.1:" + port.ToString() + "/CKSService", UriKind.Absolute);
            var service = new CKSService(new BridgeClient(callback, secret));
            using (var host = new ServiceHost(service, baseAddress))
            {
                // No transport security; the base address restricts the listener to loopback.
                var binding = new NetTcpBinding(SecurityMode.None);
                // Buffered mode holds whole messages in memory, and WCF requires MaxBufferSize to
                // equal MaxReceivedMessageSize in this mode.
                binding.TransferMode = TransferMode.Buffered;
                binding.MaxReceivedMessageSize = MaxMessageBytes;
                binding.MaxBufferSize = MaxMessageBytes;
                binding.MaxBufferPoolSize = MaxMessageBytes;
                binding.OpenTimeout = TimeSpan.FromMinutes(1);
                binding.CloseTimeout = TimeSpan.FromMinutes(1);
                binding.SendTimeout = TimeSpan.FromMinutes(3);
                binding.ReceiveTimeout = TimeSpan.FromMinutes(10);
                binding.ReaderQuotas.MaxArrayLength = MaxMessageBytes;
                binding.ReaderQuotas.MaxStringContentLength = MaxMessageBytes;
                binding.ReaderQuotas.MaxBytesPerRead = 65536;
                binding.ReaderQuotas.MaxDepth = 64;
                binding.ReaderQuotas.MaxNameTableCharCount = 1024 * 1024;

                // An empty relative address puts the endpoint at the base address itself.
                host.AddServiceEndpoint(typeof(ICKSService), binding, string.Empty);
                host.Open();
                // Sent only after Open, so the callback hears of readiness once the port accepts
                // calls; a rejection throws out of Run and Main returns 5.
                new BridgeClient(callback, secret).Invoke(new BridgeRequest { Operation = "BridgeReady" });
                // The event is never set, so the main thread waits here until the monitor thread
                // calls Environment.Exit.
                using (var keepAlive = new ManualResetEvent(false)) keepAlive.WaitOne();
            }
            return 0;
        }

        private static void StartParentMonitor(int parentPid)
        {
            Process parent;
            try
            {
                parent = Process.GetProcessById(parentPid);
            }
            catch
            {
                // Exit does not return; the return only satisfies definite assignment of parent
                // for the lambda below.
                Environment.Exit(4);
                return;
            }

            var monitor = new Thread(() =>
            {
                // Environment.Exit(0) runs within half a second of the main app exiting, even while
                // calls are in flight. IsBackground alone would not end the process, because the
                // main thread never returns. HasExited is polled because Mono's WaitForExit returns
                // at once for a process that this one did not start.
                while (!parent.HasExited) Thread.Sleep(500);
                Environment.Exit(0);
            });
            monitor.IsBackground = true;
            monitor.Name = "magic-sign-parent-monitor";
            monitor.Start();
        }

        private static bool TryReadArguments(string[] args, out int port, out string callback, out int parentPid)
        {
            port = 0;
            callback = null;
            parentPid = 0;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) int.TryParse(args[++i], out port);
                else if (args[i] == "--callback" && i + 1 < args.Length) callback = args[++i];
                else if (args[i] == "--parent-pid" && i + 1 < args.Length) int.TryParse(args[++i], out parentPid);
                else return false;
            }
            Uri uri;
            return port > 0 && port <= 65535 && parentPid > 0 &&
                   Uri.TryCreate(callback, UriKind.Absolute, out uri) &&
                   uri.Scheme == Uri.UriSchemeHttp &&
                   uri.Host == "127.0.0.1" &&
                   uri.AbsolutePath == "/invoke";
        }
    }

    internal static class ContractNames
    {
        /// <summary>
        /// Operation actions and data contract namespaces are built from these strings, so changing
        /// either changes the wire names clients must match.
        /// </summary>
        internal const string ServiceNamespace = "http://tempuri.org/";
        internal const string DataNamespace = "http://schemas.datacontract.org/2004/07/TSD.CKSServiceInterface";
    }

    /// <summary>
    /// Every Action and ReplyAction is spelled out as ServiceNamespace plus ICKSService/ plus the
    /// method name, so renaming a method does not change its action string.
    /// </summary>
    [ServiceContract(Name = "ICKSService", Namespace = ContractNames.ServiceNamespace)]
    public interface ICKSService
    {
        [OperationContract(
            Action = ContractNames.ServiceNamespace + "ICKSService/SetCurrentClient",
            ReplyAction = ContractNames.ServiceNamespace + "ICKSService/SetCurrentClientResponse")]
        void SetCurrentClient(ClientConnect client);

        [OperationContract(
            Action = ContractNames.ServiceNamespace + "ICKSService/SignatureECUS",
            ReplyAction = ContractNames.ServiceNamespace + "ICKSService/SignatureECUSResponse")]
        KetQuaEcus SignatureECUS(string data, bool onlySign, string boundary);

        [OperationContract(
            Action = ContractNames.ServiceNamespace + "ICKSService/SignatureECUSV4",
            ReplyAction = ContractNames.ServiceNamespace + "ICKSService/SignatureECUSV4Response")]
        KetQuaEcus SignatureECUSV4(string data);

        [OperationContract(
            Action = ContractNames.ServiceNamespace + "ICKSService/SignatureECUSFile",
            ReplyAction = ContractNames.ServiceNamespace + "ICKSService/SignatureECUSFileResponse")]
        KetQuaEcus SignatureECUSFile(byte[] data, string typeFile);

        [OperationContract(
            Action = ContractNames.ServiceNamespace + "ICKSService/GetResultSignturePDFFile",
            ReplyAction = ContractNames.ServiceNamespace + "ICKSService/GetResultSignturePDFFileResponse")]
        KetQuaEcus GetResultSignturePDFFile(string guid);

        [OperationContract(
            Action = ContractNames.ServiceNamespace + "ICKSService/SignatureInvoice",
            ReplyAction = ContractNames.ServiceNamespace + "ICKSService/SignatureInvoiceResponse")]
        DataInvoice SignatureInvoice(DataInvoice xmlInvoice);

        [OperationContract(
            Action = ContractNames.ServiceNamespace + "ICKSService/SignatureInvoices",
            ReplyAction = ContractNames.ServiceNamespace + "ICKSService/SignatureInvoicesResponse")]
        DataInvoice[] SignatureInvoices(DataInvoice[] xmlInvoices);
    }
}
