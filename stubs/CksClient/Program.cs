// Stand-in for the client software: calls one ICKSService operation on the bridge and prints the
// reply's fields. Usage: CksClient <service port> <operation> <arguments>
using System;
using System.IO;
using System.Linq;

namespace MagicSign.EcusBridge.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: CksClient <service port> <operation> <arguments>");
                return 2;
            }
            var service = CksChannel.Open(int.Parse(args[0]));
            var a = args.Skip(2).ToArray();
            switch (args[1])
            {
                case "SetCurrentClient":
                    service.SetCurrentClient(new ClientConnect { IPClient = a[0], NameClient = a[1] });
                    Console.WriteLine("SetCurrentClient returned");
                    break;
                case "SignatureECUS": Print(service.SignatureECUS(a[0], bool.Parse(a[1]), a[2])); break;
                case "SignatureECUSV4": Print(service.SignatureECUSV4(a[0])); break;
                case "SignatureECUSFile": Print(service.SignatureECUSFile(File.ReadAllBytes(a[0]), a[1])); break;
                case "GetResultSignturePDFFile": Print(service.GetResultSignturePDFFile(a[0])); break;
                case "SignatureInvoice": Print(service.SignatureInvoice(new DataInvoice { Id = a[0], XmlContent = a[1] })); break;
                case "SignatureInvoices":
                    var invoices = new DataInvoice[a.Length / 2];
                    for (var i = 0; i < invoices.Length; i++)
                        invoices[i] = new DataInvoice { Id = a[2 * i], XmlContent = a[2 * i + 1] };
                    foreach (var invoice in service.SignatureInvoices(invoices)) Print(invoice);
                    break;
                default:
                    Console.Error.WriteLine("unknown operation " + args[1]);
                    return 2;
            }
            return 0;
        }

        private static void Print(KetQuaEcus result)
        {
            Console.WriteLine("Code=" + result.Code + " StrCert=" + result.StrCert + " XmlContent=" + result.XmlContent);
        }

        private static void Print(DataInvoice invoice)
        {
            Console.WriteLine("Id=" + invoice.Id + " Status=" + invoice.Status + " XmlContent=" + invoice.XmlContent);
        }
    }
}
