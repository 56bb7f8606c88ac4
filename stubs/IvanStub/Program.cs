// Stand-in (stub) for the two servers that softoken_signing talks to and that cannot be had here:
//  - the IVAN service: a WCF host (basicHttpBinding) of the program's own contract ServiceReference.IServices,
//    at the address that softoken_signing.exe.config names; it checks, stores and acknowledges each dossier;
//  - the document server that RestSharpAPI downloads from: HTTP on loopback, answering a POST with form field
//    duongDan and a Bearer token with the base64 of that file from the documents folder.
// Usage: mono IvanStub.exe DOCUMENTS_FOLDER (document server at http://localhost:8734/)
// Received dossiers are saved in ./inbox.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Text;
using System.Web;
using System.Xml;
using softoken_signing.IVAN;
using softoken_signing.ServiceReference;

namespace IvanStub
{
    public class IvanService : IServices
    {
        public static string Inbox = Path.GetFullPath("inbox");

        public string Process(string token, string userId, string password, string serviceId, string functionCode,
            string inputParams, byte[] fileAttachment, ref object[] outputVal)
        {
            try
            {
                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(Encoding.UTF8.GetString(CompressFile.Decompressbyte(fileAttachment)));
                XmlNodeList signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                var signedXml = new SignedXml(doc);
                signedXml.LoadXml((XmlElement)signatures[signatures.Count - 1]);
                X509Certificate2 signer = (X509Certificate2)signedXml.KeyInfo.OfType<KeyInfoX509Data>().First().Certificates[0];
                if (!signedXml.CheckSignature(signer, true))
                    return "Chu ky khong hop le";

                string key = (inputParams ?? "").Split('`')[0];
                Directory.CreateDirectory(Inbox);
                doc.Save(Path.Combine(Inbox, functionCode + "_" + key + ".xml"));
                string receipt = string.Format("{0} {1}: da nhan {2} FileToKhai, ky boi {3}",
                    functionCode, key, doc.GetElementsByTagName("FileToKhai").Count, signer.Subject);
                outputVal = new object[] { receipt };
                return receipt;
            }
            catch (Exception ex)
            {
                return "Ho so khong hop le: " + ex.Message;
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string documents = Path.GetFullPath(args[0]);
            string prefix = "http://localhost:8734/";

            // Địa chỉ dịch vụ IVAN lấy từ file cấu hình của softoken_signing.exe
            var config = ConfigurationManager.OpenExeConfiguration(typeof(IServices).Assembly.Location);
            var serviceModel = ServiceModelSectionGroup.GetSectionGroup(config);
            Uri address = serviceModel.Client.Endpoints[0].Address;
            var host = new ServiceHost(typeof(IvanService));
            host.AddServiceEndpoint(typeof(IServices), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, address);
            host.Open();

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("IVAN service at {0}, document server at {1}, documents in {2}", address, prefix, documents);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Serve(context, documents);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                context.Response.Close();
            }
        }

        static void Serve(HttpListenerContext context, string documents)
        {
            string auth = context.Request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || auth.Substring(7).Trim().Length == 0)
            {
                context.Response.StatusCode = 401;
                return;
            }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            string path = HttpUtility.ParseQueryString(body)["duongDan"];
            string file = path == null ? null : Path.Combine(documents, path.TrimStart('/', '\\'));
            if (file == null || !File.Exists(file))
            {
                context.Response.StatusCode = 404;
                return;
            }
            byte[] answer = Encoding.ASCII.GetBytes(Convert.ToBase64String(File.ReadAllBytes(file)));
            context.Response.ContentType = "text/plain";
            context.Response.OutputStream.Write(answer, 0, answer.Length);
        }
    }
}
