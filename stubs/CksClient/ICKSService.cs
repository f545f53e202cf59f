// Stand-in for the client software: its side of the bridge's ICKSService contract, used by
// stubs/CksClient and by the tests. The names, namespaces and member order match the bridge's.
using System.Runtime.Serialization;
using System.ServiceModel;

namespace MagicSign.EcusBridge.Stubs
{
    internal static class ContractNames
    {
        internal const string DataNamespace = "http://schemas.datacontract.org/2004/07/TSD.CKSServiceInterface";
    }

    [DataContract(Namespace = ContractNames.DataNamespace)]
    public sealed class KetQuaEcus
    {
        [DataMember(Order = 1)] public string Code { get; set; }
        [DataMember(Order = 2)] public string StrCert { get; set; }
        [DataMember(Order = 3)] public string XmlContent { get; set; }
    }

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
    /// The default actions, http://tempuri.org/ICKSService/{operation} and {operation}Response,
    /// are the ones the bridge names.
    /// </summary>
    [ServiceContract(Name = "ICKSService", Namespace = "http://tempuri.org/")]
    public interface ICKSService
    {
        [OperationContract] void SetCurrentClient(ClientConnect client);
        [OperationContract] KetQuaEcus SignatureECUS(string data, bool onlySign, string boundary);
        [OperationContract] KetQuaEcus SignatureECUSV4(string data);
        [OperationContract] KetQuaEcus SignatureECUSFile(byte[] data, string typeFile);
        [OperationContract] KetQuaEcus GetResultSignturePDFFile(string guid);
        [OperationContract] DataInvoice SignatureInvoice(DataInvoice xmlInvoice);
        [OperationContract] DataInvoice[] SignatureInvoices(DataInvoice[] xmlInvoices);
    }

    public static class CksChannel
    {
        public static ICKSService Open(int port)
        {
            var factory = new ChannelFactory<ICKSService>(
                new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://127.0.0.1:" + port + "/CKSService"));
            return factory.CreateChannel();
        }
    }
}
