/*
 * Runs as a windowless helper process. It takes one JSON request, either length-prefixed on
 * standard input from a browser extension or as a single base64 command-line argument. It does a
 * certificate or signing job with a certificate from the current user's personal store, then
 * writes one JSON reply and exits. The Load handler drives everything: OpenStandardStreamIn parses
 * the request, records the nonce and dispatches on type and hashtype to certificate selection, raw
 * hash signing, enveloped XML signing, or building, signing and submitting a package of XML, PDF
 * and Office files. The static fields are shared state for the single run: arguments picks the
 * reply framing, extensionNonce is echoed in every reply, and certBase64 must be set before
 * getPrivateKey fills certificate and rsaCryptoService. Failures become error replies with a short
 * result code, and an exception whose text contains "cancelled by the user" maps to
 * user_cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using softoken_signing.Utils;
using RestSharp;
using System.Diagnostics;
using softoken_signing.IVAN;


namespace softoken_signing
{
    public class MainForm : Form
    {
        // Các tham số truyền vào chương trình không phải giao diện
        static string certBase64;
        /// <summary>
        /// Serial number of the chosen or matched certificate, set by selectCertificate or
        /// getPrivateKey and echoed as "serial" in the ok replies.
        /// </summary>
        static string certSerial;
        /// <summary>
        /// Nonce taken from the request and copied verbatim into every reply so the caller can pair
        /// reply and request; the invalid_argument reply is sent before it is assigned, and
        /// concatenating the null string adds nothing, so that reply carries an empty nonce.
        /// </summary>
        static string extensionNonce;
        /// <summary>
        /// Tool version read by getVersionTool; only the certificate reply reports it, as
        /// "appversion".
        /// </summary>
        static string version;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The constructor only builds the form; all work starts when the Load event fires.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
        }
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Exit ends the process from inside the Load handler, so the window is not left open
            // for the user. The exit code is 1 when the request is empty or lacks type/nonce, and
            // 0 on every other path, including those that send an error reply.
            Environment.Exit(OpenStandardStreamIn());
        }

        /// <summary>
        /// Thực hiện ký mảng nhiều XML bằng chứng thư số
        /// </summary>
        /// <param name="arrayInput"></param>
        private void signWithJArray(JArray arrayInput)
        {
            try
            {
                // Any exception escaping the batch signer becomes exactly one error reply, so the
                // caller always gets an answer even when signing stops partway through the array.
                signXmlArray(arrayInput);
            }
            catch (Exception ex)
            {
                // The cancellation test is a substring match on the exception text, so any
                // exception whose message contains "cancelled by the user" is reported as
                // user_cancelled rather than technical_error.
                if (ex.Message.Contains("cancelled by the user"))
                    OpenErrorStandardStreamOut("Huy ky so.", "user_cancelled");
                else
                    OpenErrorStandardStreamOut("Loi ky so:" + ex.Message, "technical_error");
            }
        }

        /// <summary>
        /// ký mảng nhiều XML bọc file PDF bằng chứng thư số
        /// </summary>
        /// <param name="arrayInput"></param>
        private void signXML_PdfWithJArray(JArray arrayInput)
        {
            try
            {
                // signXml_PdfArray sends its own coded error replies for most per-file failures
                // and returns normally, so this handler mainly sees failures in the key lookup and
                // in the outer steps.
                signXml_PdfArray(arrayInput);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("cancelled by the user"))
                    OpenErrorStandardStreamOut("Huy ky so.", "user_cancelled");
                else
                    OpenErrorStandardStreamOut("Loi ky so:" + ex.Message, "technical_error");
            }
        }

        /// <summary>
        /// Thực hiện ký mảng nhiều mã hash PDF bằng chứng thư số
        /// </summary>
        /// <param name="arrayInput"></param>
        private void signHash_PdfWithArray(JArray arrayInput)
        {
            try
            {
                // signHash_PdfArray has no handler of its own, so a lookup or signing failure on
                // any item lands here and no partial list of signatures is sent.
                signHash_PdfArray(arrayInput);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("cancelled by the user"))
                    OpenErrorStandardStreamOut("Huy ky so.", "user_cancelled");
                else
                    OpenErrorStandardStreamOut("Loi ky so:" + ex.Message, "technical_error");
            }
            
        }

        /// <summary>
        /// Wrapper for the "firtregister" job; like the other wrappers it turns an exception from
        /// signFirstRegistrationArray into a single error reply.
        /// </summary>
        private void signFirstRegistration(JArray arrayInput)
        {
            try
            {
                signFirstRegistrationArray(arrayInput);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("cancelled by the user"))
                    OpenErrorStandardStreamOut("Huy ky so.", "user_cancelled");
                else
                    OpenErrorStandardStreamOut("Loi ky so:" + ex.Message, "technical_error");
            }

        }

        /// <summary>
        /// Khởi tạo giá trị truyền vào từ bên ngoài.
        /// </summary>
        private int OpenStandardStreamIn()
        {
            // Holds the decoded request text; if nothing arrives it stays empty and the method
            // returns 1 without sending any reply.
            string input = "";
            // arguments[0] is the executable path, so Length 2 means exactly one user argument;
            // the same field later picks the reply framing in both output methods, which is why it
            // must be set before any reply is written.
            arguments = Environment.GetCommandLineArgs();
            //Lay tham so truyen vao tu chuong trinh
            if (arguments.Length == 2)
            {
                // Command-line mode: the single argument is the request JSON, encoded as base64
                // over its UTF-8 bytes.
                input = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(arguments[1]));
            }
            else
            {
                // Mở Standard stream IN (từ Google Chrome extension)
                // Đọc size của bản tin JSON
                Stream stdin = Console.OpenStandardInput();
                // Extension mode uses native messaging framing, in which a 4-byte length comes
                // before the UTF-8 JSON body.
                byte[] lengthData = new byte[4];
                stdin.Read(lengthData, 0, 4);
                // BitConverter uses the machine's byte order; on a little-endian machine the
                // prefix bytes 2C 01 00 00 give a length of 300.
                int length = BitConverter.ToInt32(lengthData, 0);

                byte[] data = new byte[length];
                // The body is read one byte at a time until exactly length bytes have been
                // collected.
                for (int i = 0; i < length; i++)
                    data[i] = (byte)stdin.ReadByte();
                input = Encoding.UTF8.GetString(data);
            }
            // Trường hợp message nhận được không có gì thì hủy
            if (string.IsNullOrWhiteSpace(input))
                return 1;
            // Trường hợp message trả về không có type hoặc nonce thì hủy
            if (!input.Contains("type") || !input.Contains("nonce"))
            {
                // The check above is a plain substring test on the raw text, so it rejects only
                // messages in which the words "type" or "nonce" appear nowhere at all.
                OpenErrorStandardStreamOut("Khong co gia tri.", "invalid_argument");
                return 1;
            }

            #region Xử lý bản tin JSON nhận từ Google Chrome extension
            // Every backslash character is stripped from the raw text before it is parsed, so the
            // request must not rely on backslash escapes inside its JSON values.
            string[] strReplaces = new string[]
            {
                @"\",
            };

            foreach (string s in strReplaces)
            {
                input = input.Replace(s, string.Empty);
            }
            JObject obj = JsonConvert.DeserializeObject<JObject>(input);

            // type and nonce must be string members; if one is missing, obj[...] yields null and
            // reading its value throws.
            string type = obj["type"].Value<string>();
            extensionNonce = obj["nonce"].Value<string>();
            #endregion

            // Công việc hiển thị chứng thư số
            if (type.Contains("CERT"))
            {
                // Any type containing "CERT" (case-sensitive) runs only certificate selection;
                // hashtype, cert and hash are not read in that case.
                getCertSerial();
            }           
            else
            {
                // Công việc ký số mã XML
                string hashType = obj["hashtype"].Value<string>();
                
                // hashtype is required for every non-certificate request and is compared
                // case-insensitively. The following ifs are independent, but their values are
                // distinct, so at most one job runs; an unrecognised hashtype sends no reply and
                // still returns 0.
                if (hashType.ToLower().Equals("xml") || hashType.ToLower().Equals("xmlwithcert"))
                {
                    // cert is the base64 certificate in the form the certificate reply returned.
                    // An array hash means a batch of compressed XML items, a string hash means one
                    // digest signed raw, and any other token type sends no reply.
                    certBase64 = obj["cert"].Value<string>();
                    //Nếu dữ liệu đầu vào là một mảng JSON
                    if (obj["hash"].Type == JTokenType.Array)
                        signWithJArray(obj["hash"].Value<JArray>());
                    //Nếu dữ liệu đầu vào là một chuỗi
                    else if (obj["hash"].Type == JTokenType.String)
                        signXMLData(obj["hash"].Value<string>());
                }

                // Ký bọc file xml và file khác
                if (hashType.ToLower().Equals("xmlpdf"))
                {
                    // "xmlpdf": each array item names a file kind plus parameters; the files are
                    // fetched, signed and submitted as one package.
                    certBase64 = obj["cert"].Value<string>();
                    signXML_PdfWithJArray(obj["hash"].Value<JArray>());
                }

                //Công việc ký bằng SoftOTP dạng hash 
                if (hashType.ToLower().Equals("hashpdf"))
                {
                    // "hashpdf": each array item is a base64 digest signed directly with the
                    // certificate's RSA key.
                    certBase64 = obj["cert"].Value<string>();
                    signHash_PdfWithArray(obj["hash"].Value<JArray>());
                }

                //Công việc ký bằng SoftOTP đăng ký ban đầu
                if (hashType.ToLower().Equals("firtregister"))
                {
                    // "firtregister", spelled as the request sends it, runs the registration flow:
                    // XML forms arrive inline, PDFs are downloaded, and the signed package is
                    // submitted.
                    certBase64 = obj["cert"].Value<string>();
                    signFirstRegistration(obj["hash"].Value<JArray>());
                }
            }
            //Kết thúc mặc định
            return 0;
        }

        /// <summary>
        /// Trả thông báo lỗi về Google Chrome extension hoặc cmd
        /// </summary>
        /// <param name="msgdata"></param>
        /// <param name="result"></param>
        private static void OpenErrorStandardStreamOut(string msgdata, string result)
        {
            // The reply is built by concatenation. The nonce and result code go in unescaped,
            // while msgdata goes through JsonConvert.ToString, which adds quotes and escapes it.
            // For example, nonce n1, result user_cancelled and msgdata Huy ky so. give {"api":
            // 1,"nonce": "n1","result": "user_cancelled","message": "Huy ky so."}.
            var res_message_head = "{\"api\": 1,\"nonce\": \"";
            var res_message_result_mid = "\",\"result\": \"";
            var res_message_result_end = "}";

            string out_data = res_message_head + extensionNonce +
             res_message_result_mid + result + "\",\"message\": " + JsonConvert.ToString(msgdata) + res_message_result_end;

            // Command-line mode writes the bare JSON text; Console output is redirected to a new
            // writer, and closing that writer also closes standard output.
            if (arguments.Length == 2)
            {
                StreamWriter sw = new StreamWriter(Console.OpenStandardOutput());
                sw.AutoFlush = true;
                Console.SetOut(sw);
                Console.Out.Write(out_data);
                sw.Close();
            }
            else
            {
                // Gửi vễ cho chrome 
                var buffer = Encoding.UTF8.GetBytes(out_data);
                var stdout = Console.OpenStandardOutput();
                // Extension mode prefixes the UTF-8 body with its byte length, least significant
                // byte first; a 300-byte reply is preceded by 2C 01 00 00.
                stdout.WriteByte((byte)((buffer.Length >> 0) & 0xFF));
                stdout.WriteByte((byte)((buffer.Length >> 8) & 0xFF));
                stdout.WriteByte((byte)((buffer.Length >> 16) & 0xFF));
                stdout.WriteByte((byte)((buffer.Length >> 24) & 0xFF));
                stdout.Write(buffer, 0, buffer.Length);
                stdout.Flush();
                // Standard output is closed after one message, so each run is expected to send
                // exactly one reply.
                stdout.Close();
            }
        }

        /// <summary>
        /// Trả thông báo kết quả xử lý về Google Chrome extension hoặc cmd
        /// </summary> 
        /// <param name="message"></param>
        /// <param name="result"></param>
        private static void OpenStandardMessageStreamOut(string message, string result)
        {
            // Unlike the error reply, message here is a ready-made fragment of JSON members
            // spliced in after the result field. Callers must therefore pass correctly quoted
            // name/value pairs with no leading or trailing comma; for example, message "serial":
            // "AB" with result ok gives {"api": 1,"nonce": "n1","result": "ok","serial": "AB"}.
            var res_message_head = "{\"api\": 1,\"nonce\": \"";
            var res_message_result_mid = "\",\"result\": \"";
            var res_message_result_end = "}";

            string out_data = res_message_head + extensionNonce +
             res_message_result_mid + result + "\"," + message + res_message_result_end;

            // Uses the same two framings as OpenErrorStandardStreamOut, chosen by how many
            // command-line arguments the process received.
            if (arguments.Length == 2)
            {
                StreamWriter sw = new StreamWriter(Console.OpenStandardOutput());
                sw.AutoFlush = true;
                Console.SetOut(sw);
                Console.Out.Write(out_data);
                sw.Close();
            }
            else
            {
                // Gửi vễ cho chrome 
                var buffer = Encoding.UTF8.GetBytes(out_data);
                var stdout = Console.OpenStandardOutput();
                stdout.WriteByte((byte)((buffer.Length >> 0) & 0xFF));
                stdout.WriteByte((byte)((buffer.Length >> 8) & 0xFF));
                stdout.WriteByte((byte)((buffer.Length >> 16) & 0xFF));
                stdout.WriteByte((byte)((buffer.Length >> 24) & 0xFF));
                stdout.Write(buffer, 0, buffer.Length);
                stdout.Flush();
                stdout.Close();
            }
            
         }

        /// <summary>
        /// Chức năng lấy danh sách chứng thư số và trả base 64 về Extensions
        /// </summary>
        private static void selectCertificate()
        {
            #region Lấy danh sách chứng thư số trên máy
            // Shows the standard Windows certificate picker over the current user's personal store
            // and allows a single selection.
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);

                X509Certificate2Collection collection = X509Certificate2UI.SelectFromCollection(store.Certificates, "Danh sách chứng thư", "Chọn chứng thư để ký số", X509SelectionFlag.SingleSelection);
                // Closing the picker without choosing gives an empty collection, which becomes an
                // exception whose text contains the phrase the callers match for user_cancelled.
                if (collection.Count <= 0)
                {
                    store.Close();
                    throw new Exception("Action cancelled by the user");
                } 
                X509Certificate2Enumerator enumerator = collection.GetEnumerator();
                // With SingleSelection the collection holds at most one certificate, so the first
                // element is the user's choice.
                enumerator.MoveNext();
                
                certSerial = enumerator.Current.SerialNumber;
                // Exporting as X509ContentType.Cert gives the certificate without its private key;
                // this base64 text is what later signing requests send back as "cert".
                certBase64 = Convert.ToBase64String(enumerator.Current.Export(X509ContentType.Cert));
                store.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            #endregion
        }

        /// <summary>
        /// Chức năng lấy phiên bản của Client Tool
        /// </summary>
        private static void getVersionTool()
        {
            // The version comes from a JSON file at CONST.LocalVersionApp; an unreadable or
            // malformed file yields an empty version instead of an error, so the certificate reply
            // never fails because of it.
            try
            {
                VersionApp versionApp = JsonConvert.DeserializeObject<VersionApp>(File.ReadAllText(CONST.LocalVersionApp));

                if (versionApp != null)
                {
                    version = string.IsNullOrEmpty(versionApp.vrsTool) ? "" : versionApp.vrsTool;
                }
                  
                else
                {
                    version = "1.0.0.0";
                }
            }
            catch (Exception)
            {
                version = "";
            }
        }

        /// <summary>
        /// Lấy chứng thư số
        /// </summary>
        private static void getCertSerial()
        {
            // The version is read only after a certificate has been chosen, and both feed the
            // single ok reply built at the end of this method.
            try
            {
                selectCertificate();
                getVersionTool();
            }
            catch (Exception ex)
            {
                // A cancelled picker and any other failure each send one error reply and return
                // early, so the ok reply below is reached only on success.
                if (ex.Message.Contains("cancelled by the user"))
                {
                    OpenErrorStandardStreamOut("Huy ky so.", "user_cancelled");
                    return;
                }
                OpenErrorStandardStreamOut("Loi lay chung thu: " + ex.Message, "technical_error");
                return;
            }
            // On success the reply carries cert, serial and appversion members next to api, nonce
            // and result "ok".
            OpenStandardMessageStreamOut("\"cert\":\"" + certBase64 + "\", " +
                "\"serial\": \"" + certSerial + "\", " + "\"appversion\": \"" + version + "\"", "ok");
        }
        /// <summary>
        /// Mở khóa riêng
        /// </summary>
        /// <param name="certBase64Input"></param>
        private static void getPrivateKey(string certBase64Input)
        {
            // Resolves certBase64Input to a store certificate that has an RSA private key, leaving
            // the results in the shared certificate, rsaCryptoService and certSerial fields for
            // the signing methods.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                #region Lấy chứng thư số từ base64
                X509Certificate cer;
                // Only the serial number of the supplied certificate is used; it is compared with
                // each store entry's serial, ignoring case.
                cer = new X509Certificate(Convert.FromBase64String(certBase64Input));
                #endregion
                #region Lấy chứng thư số từ persistan trên máy
                //Lấy chứng thư số trong danh sách chứng thư số trên máy client
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    X509Certificate2 cerIn = enumerator.Current;
                    if (cerIn.GetSerialNumberString().ToUpper() == cer.GetSerialNumberString().ToUpper())
                    {
                        // GetRSAPrivateKey returns null when the matched certificate has no RSA
                        // private key available, which is reported as "Can not find private key".
                        rsaCryptoService = cerIn.GetRSAPrivateKey();
                        certificate = cerIn;
                        certSerial = cerIn.SerialNumber;
                        if (rsaCryptoService == null)
                        {
                            throw new Exception("Can not find private key");
                        }
                        // The first store entry with a matching serial wins; later entries are not
                        // examined.
                        break;
                    }
                }
                // certificate is still null only when no store entry matched, since it starts null
                // and each run handles one request.
                if (certificate == null)
                {
                    throw new Exception("Can not find cert");
                }
                #endregion
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The store is closed on every path, including after the exceptions above.
                store.Close();
            }
        }

        /// <summary>
        /// Mở khóa riêng bởi serial cert
        /// </summary>
        /// <param name="serialCert"></param>
        private static void getPrivateKeyBySerial(string serialCert)
        {
            // Takes the serial string directly and fills certificate and rsaCryptoService, but
            // leaves certSerial unchanged; when nothing matches it returns without throwing.
            try
            {
                #region Lấy chứng thư số từ persistan trên máy
                //Lấy chứng thư số trong danh sách chứng thư số trên máy client
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    X509Certificate2 cerIn = enumerator.Current;
                    if (cerIn.GetSerialNumberString().ToUpper() == serialCert.ToUpper())
                    {
                        // PrivateKey returns the key as an AsymmetricAlgorithm, which is cast here
                        // to RSACryptoServiceProvider before being stored in the RSA field.
                        rsaCryptoService = (RSACryptoServiceProvider)cerIn.PrivateKey;
                        certificate = cerIn;
                        if (rsaCryptoService == null)
                        {
                            throw new Exception("Can not find cert");
                        }
                        break;
                    }
                }
                store.Close();
                #endregion
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Ký thông điệp dữ liệu xml.
        /// </summary>
        /// <param name="hashValue"></param>
        private static void signXmlArray(JArray hashValue)
        {
            // getPrivateKey must succeed before anything else, because Sign_Enveloped_BH below
            // uses the shared certificate field that it sets.
            try
            {
                //Lấy chứng thư số
                getPrivateKey(certBase64);

                // Signed documents are added in input order, so the reply's signature array lines
                // up with the request's hash array.
                JArray outputSignature = new JArray();
                // Only the last item's return text from Sign_Enveloped_BH survives the loop, and
                // it is sent as the reply's message.
                string messageXmlSign = "";
                //Xử lý mảng dữ liệu đầu vào
                foreach (var token in hashValue.Children())
                {
                    string childXmlHash = (string)token;
                    #region Phần ký file xml
                    // Each item is backtick-separated: field 0 is the XML payload, field 2 is
                    // passed to Sign_Enveloped_BH as its node argument and field 1 as its last
                    // argument; for example "A`B`C" gives arrHash = {A, B, C}.
                    string[] arrHash = childXmlHash.Split('`');
                    //Ký file xml trước             
                    XmlDocument doc = new XmlDocument
                    {
                        PreserveWhitespace = false
                    };
                    // Decoding reverses the caller's encoding: base64 to bytes, decompress with
                    // CompressFile, then UTF-8 to text; loading with PreserveWhitespace false
                    // drops insignificant whitespace before signing.
                    doc.LoadXml(Encoding.UTF8.GetString(CompressFile.Decompressbyte(Convert.FromBase64String(arrHash[0]))));
                    // Turning PreserveWhitespace on after loading keeps the document from being
                    // reformatted whenever it is serialized later.
                    doc.PreserveWhitespace = true;
                    string dataOut = string.Empty;
                    messageXmlSign = IvanSign.Sign_Enveloped_BH(doc, ref dataOut, certificate, arrHash[2], "sigid", "proid", arrHash[1]);

                    // The signed XML from dataOut goes back in the same encoding as the input:
                    // UTF-8 bytes, compressed, then base64.
                    string xmlSign = Convert.ToBase64String(CompressFile.Compressbyte(Encoding.UTF8.GetBytes(dataOut)));

                    outputSignature.Add(xmlSign);
                    #endregion
                }
                // JArray.ToString produces indented JSON, and stripping CRLF keeps the array on
                // one line inside the reply.
                OpenStandardMessageStreamOut("\"signature\":" + outputSignature.ToString().Replace("\r\n", string.Empty) + ", " +
                    "\"cert\":\"" + certBase64 + "\", " +
                    "\"serial\": \"" + certSerial + "\", " +
                    "\"message\": " + JsonConvert.ToString(messageXmlSign), "ok");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Ký trên mảng nhiều XML và nhiều file khác bằng chứng thư số.
        /// </summary>
        /// <param name="hashValue"></param>
        private static void signXml_PdfArray(JArray hashValue)
        {
            // The whole package uses one key lookup; each per-file failure below sends its own
            // coded error reply and returns, so an ok reply never follows a failure.
            try
            {
                //Lấy key
                getPrivateKey(certBase64);

                JArray outputSignature = new JArray();
                string messageXmlSign = "";

                #region lưu path file
                // time (HHmmss) is shared by every file name written in this run, inside an
                // Exports folder named by date under the application directory; a run at 14:05:09
                // names its package SignFile_140509_Sign.xml.
                string time = DateTime.Now.ToString("HHmmss");
                string dir_path = Application.StartupPath + "\\Exports\\" + DateTime.Now.ToString("yyyyMMdd") + "\\";
                if (!Directory.Exists(dir_path))
                {
                    Directory.CreateDirectory(dir_path);
                }

                // Path where the signed package is saved after the loop, before it is submitted.
                string saveXmlPath = dir_path + string.Format("{0}_{1}_Sign.xml", "SignFile", time);
                #endregion

                //Khai báo biên để chứa
                List<BaoHiemDienTuThongTinHoSoFileToKhai> _baoHiemDienTuNoiDungHoSo = new List<BaoHiemDienTuThongTinHoSoFileToKhai>();
                // Starts as an empty object, so a request without a "tong.xml" item still reaches
                // GetHoSoIVAN, with default field values.
                ThongTinToChuc thongTinToChuc = new ThongTinToChuc();

                ChungTuDinhKem dataChungTuDinhKem;
                XmlToKhai dataXmlToKhai;


                //Xử lý mảng dữ liệu đầu vào
                foreach (var token in hashValue.Children())
                {
                    string childXmlHash = (string)token;
                    string[] arrHash = childXmlHash.Split('`');

                    // The item kind is the first backtick field, matched exactly and
                    // case-sensitively against ".xml", ".pdf", ".xlsx", ".docx" or "tong.xml", and
                    // any other value is skipped; the second field is base64 JSON describing where
                    // to fetch the file.
                    switch (arrHash[0])
                    {
                        #region Nếu là file XML tờ khai điện tử
                        case ".xml": //Nếu là file XML tờ khai điện tử
                            try
                            {
                                //lấy dữ liệu từ base64
                                dataXmlToKhai = JsonConvert.DeserializeObject<XmlToKhai>(Encoding.UTF8.GetString(Convert.FromBase64String(arrHash[1])));
                                //Gọi api tải Xml tờ khai điện tử
                                string jsonDataString = RestSharpAPI.CallAPIUsingRestSharp(dataXmlToKhai.BaseUrl,
                                dataXmlToKhai.Resource, dataXmlToKhai.Token, dataXmlToKhai.DuongDan, Method.POST);
                                // Kiểm tra rỗng file
                                if (!string.IsNullOrEmpty(jsonDataString))
                                {
                                    //Chuyển base64 thành buffer xml
                                    XmlDocument doc = new XmlDocument()
                                    {
                                        PreserveWhitespace = false
                                    };
                                    // The download response is taken as base64 of the raw XML
                                    // text, with no decompression step, unlike the "xml" job.
                                    doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(jsonDataString)));
                                    doc.PreserveWhitespace = true;

                                    string dataOut = string.Empty;
                                    //Gọi hàm ký file XML tờ khai
                                    messageXmlSign = IvanSign.Sign_Enveloped_BH(doc, ref dataOut, certificate, dataXmlToKhai.NodeSign, "sigid", "proid", dataXmlToKhai.MaToKhai);

                                    // Trả về kết quả ký file xml thất bại
                                    if (messageXmlSign != string.Empty)
                                    {
                                        // A non-empty return from Sign_Enveloped_BH counts as a
                                        // signing failure here and is reported as IC02.
                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Ky file xml khong thanh cong", "", "Loi ");
                                        OpenErrorStandardStreamOut("Loi ky file xml", "IC02");
                                        return;
                                    }

                                    string xml_base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(dataOut));
                                    // Tạo nội dung hồ sơ
                                    BaoHiemDienTuThongTinHoSoFileToKhai modelTmp = new BaoHiemDienTuThongTinHoSoFileToKhai();
                                    modelTmp.LoaiFile = dataXmlToKhai.LoaiFile;
                                    modelTmp.MaToKhai = dataXmlToKhai.MaToKhai;
                                    modelTmp.MoTaToKhai = dataXmlToKhai.TenToKhai;
                                    // The name embeds the run time and MaToKhai; for example, time
                                    // 140509 and MaToKhai TK1 give 00113_140509_TK1.xml.
                                    modelTmp.TenFile = string.Format("00113_{0}_{1}.xml", time, dataXmlToKhai.MaToKhai);
                                    // DoDaiFile is the UTF-8 byte count of the signed XML, the
                                    // same bytes that are base64-encoded into NoiDungFile.
                                    modelTmp.DoDaiFile = Encoding.UTF8.GetBytes(dataOut).Length.ToString();
                                    modelTmp.NoiDungFile = xml_base64;

                                    _baoHiemDienTuNoiDungHoSo.Add(modelTmp);
                                }
                                else
                                {
                                    // An empty download is reported as IC01 and ends the whole
                                    // job.
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Tai file xml khong thanh cong", "", "Loi ");
                                    OpenErrorStandardStreamOut("Loi tai file xml", "IC01");
                                    return;
                                }
                            }
                            catch (Exception exXml)
                            {
                                //Ghi lỗi log
                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, exXml.Message, exXml.StackTrace, "Loi ");
                                // Any exception while handling this XML item, including a
                                // malformed download, is logged and reported as IC01.
                                OpenErrorStandardStreamOut("Loi ky file xml", "IC01");
                                return;
                            }
                            break;
                        #endregion

                        #region Nếu là file PDF chứng từ đính kèm
                        case ".pdf":
                            try
                            {
                                //Tạo file PDF chứng từ đính kèm -- sau khi tải xong sẻ ký file PDF này sau đó mới tạo nội dung hồ sơ từ file này!
                                string outputPdfPath = dir_path + string.Format("{0}_{1}_{2}_Sign.pdf", "AttachFile", time, Guid.NewGuid().ToString());

                                byte[] fileContent = null;

                                //lấy dữ liệu từ base64
                                dataChungTuDinhKem = JsonConvert.DeserializeObject<ChungTuDinhKem>(Encoding.UTF8.GetString(Convert.FromBase64String(arrHash[1])));

                                //Gọi api tải chứng từ đính kèm
                                string jsonDataString = RestSharpAPI.CallAPIUsingRestSharp(dataChungTuDinhKem.BaseUrl,
                                dataChungTuDinhKem.Resource, dataChungTuDinhKem.Token, dataChungTuDinhKem.DuongDan, Method.POST);

                                // Kiểm tra rỗng file
                                if (!string.IsNullOrEmpty(jsonDataString))
                                {
                                    // PdfSigner.SignPdf signs the downloaded bytes with the shared
                                    // certificate and hands back the signed PDF through
                                    // fileContent.
                                    bool result = PdfSigner.SignPdf(certificate, Convert.FromBase64String(jsonDataString), DateTime.Now, ref fileContent);
                                    if (result)
                                    {
                                        // Signed bytes are written only when fileContent is set
                                        // and the file does not already exist. The package entry
                                        // is built from what is on disk afterwards, so a missing
                                        // file skips the entry without an error reply.
                                        if (fileContent != null)
                                        {
                                            if (!File.Exists(outputPdfPath))
                                            {
                                                File.WriteAllBytes(outputPdfPath, fileContent);
                                            }
                                        }

                                        if (File.Exists(outputPdfPath))
                                        {
                                            // Reading the file back from disk makes DoDaiFile and
                                            // NoiDungFile describe exactly the saved file.
                                            byte[] bPdf = File.ReadAllBytes(outputPdfPath);
                                            string pdf_base64 = Convert.ToBase64String(bPdf);

                                            // Tạo nội dung hồ sơ
                                            BaoHiemDienTuThongTinHoSoFileToKhai modelTmp = new BaoHiemDienTuThongTinHoSoFileToKhai();
                                            modelTmp.LoaiFile = dataChungTuDinhKem.LoaiFile;
                                            modelTmp.MaToKhai = dataChungTuDinhKem.MaToKhai;
                                            modelTmp.MoTaToKhai = dataChungTuDinhKem.TenToKhai;
                                            modelTmp.TenFile = Path.GetFileName(outputPdfPath);
                                            modelTmp.DoDaiFile = bPdf.Length.ToString();
                                            modelTmp.NoiDungFile = pdf_base64;

                                            _baoHiemDienTuNoiDungHoSo.Add(modelTmp);
                                        }
                                    }
                                    else
                                    {
                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Ky file pdf khong thanh cong", "", "Loi ");
                                        OpenErrorStandardStreamOut("Loi ky file pdf", "IC04");
                                        return;
                                    }
                                }
                                else
                                {
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Tai file pdf khong thanh cong", "", "Loi ");
                                    OpenErrorStandardStreamOut("Loi tai file pdf", "IC03");
                                    return;
                                }
                            }
                            catch (Exception exPdf)
                            {
                                //Ghi lỗi log
                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, exPdf.Message, exPdf.StackTrace, "Loi ");
                                // Any exception while handling a PDF item is reported as IC04, the
                                // same code as a failed signature.
                                OpenErrorStandardStreamOut("Loi ky file pdf", "IC04");
                                return;
                            }
                            break;
                        #endregion

                        #region Nếu là file khác (Word, Excel ...)
                        case ".xlsx":
                        case ".docx":
                            try
                            {
                                //Tạo file chứng từ đính kèm -- sau khi tải xong sẻ ký file này sau đó mới tạo nội dung hồ sơ từ file này!
                                string outputOfficePath = dir_path + string.Format("{0}_{1}_{2}_Sign{3}", "AttachFile", time, Guid.NewGuid().ToString(), arrHash[0]);

                                //lấy dữ liệu từ base64
                                dataChungTuDinhKem = JsonConvert.DeserializeObject<ChungTuDinhKem>(Encoding.UTF8.GetString(Convert.FromBase64String(arrHash[1])));

                                //Gọi api tải chứng từ đính kèm
                                string jsonDataString = RestSharpAPI.CallAPIUsingRestSharp(dataChungTuDinhKem.BaseUrl,
                                dataChungTuDinhKem.Resource, dataChungTuDinhKem.Token, dataChungTuDinhKem.DuongDan, Method.POST);

                                // Kiểm tra rỗng file
                                if (!string.IsNullOrEmpty(jsonDataString))
                                {
                                    //ghi nội dung
                                    File.WriteAllBytes(outputOfficePath, Convert.FromBase64String(jsonDataString));

                                    // Unlike the PDF path, the downloaded file is written to disk
                                    // first and OfficeSinger signs it in place, which is why the
                                    // file is read back afterwards.
                                    bool result = OfficeSinger.SignOfficeDocument(outputOfficePath, certificate, DateTime.Now);
                                    if (result)
                                    {
                                        if (File.Exists(outputOfficePath))
                                        {
                                            byte[] bOffice = File.ReadAllBytes(outputOfficePath);
                                            string office_base64 = Convert.ToBase64String(bOffice);

                                            // Tạo nội dung hồ sơ
                                            BaoHiemDienTuThongTinHoSoFileToKhai modelTmp = new BaoHiemDienTuThongTinHoSoFileToKhai();
                                            modelTmp.LoaiFile = dataChungTuDinhKem.LoaiFile;
                                            modelTmp.MaToKhai = dataChungTuDinhKem.MaToKhai;
                                            modelTmp.MoTaToKhai = dataChungTuDinhKem.TenToKhai;
                                            modelTmp.TenFile = Path.GetFileName(outputOfficePath);
                                            modelTmp.DoDaiFile = bOffice.Length.ToString();
                                            modelTmp.NoiDungFile = office_base64;

                                            _baoHiemDienTuNoiDungHoSo.Add(modelTmp);
                                        }
                                    }
                                    else
                                    {
                                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Ky file office khong thanh cong", "", "Loi ");
                                        OpenErrorStandardStreamOut("Loi ky file office", "IC06");
                                        return;
                                    }
                                }
                                else
                                {
                                    ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Tai file office khong thanh cong", "", "Loi ");
                                    OpenErrorStandardStreamOut("Loi tai file office", "IC05");
                                    return;
                                }
                            }
                            catch (Exception exOffice)
                            {
                                //Ghi lỗi log
                                ErrorLog.WriteToErrorLog(IvanSign.fileLog, exOffice.Message, exOffice.StackTrace, "Loi ");
                                OpenErrorStandardStreamOut("Loi ky file office", "IC06");
                                return;
                            }
                            break;
                        #endregion

                        case "tong.xml":
                            // "tong.xml" carries the organisation data used to build, sign and
                            // submit the package; if several such items appear, the last one wins.
                            thongTinToChuc = JsonConvert.DeserializeObject<ThongTinToChuc>(Encoding.UTF8.GetString(Convert.FromBase64String(arrHash[1])));
                            break;

                        default:
                            break;
                    }
                }

                // Ký file quyết định
                if (_baoHiemDienTuNoiDungHoSo.Count > 0)
                {
                    // With no collected files nothing is submitted, and the ok reply below goes
                    // out with an empty signature array.
                    try
                    {
                        // Lưu file XML ngay
                        byte[] tmp_fileContent = IvanSign.GetHoSoIVAN(_baoHiemDienTuNoiDungHoSo, thongTinToChuc);

                        XmlDocument doc_TmpXml = new XmlDocument
                        {
                            PreserveWhitespace = false
                        };
                        // GetHoSoIVAN returns the package as UTF-8 XML bytes, which are loaded
                        // with the same whitespace handling as the single files.
                        doc_TmpXml.LoadXml(Encoding.UTF8.GetString(tmp_fileContent));
                        doc_TmpXml.PreserveWhitespace = true;

                        string dataOut = string.Empty;
                        // The package signature goes at thongTinToChuc.node_ky, with node_start
                        // passed as the last argument.
                        messageXmlSign = IvanSign.Sign_Enveloped_BH(doc_TmpXml, ref dataOut, certificate, thongTinToChuc.node_ky, "sigid", "proid", thongTinToChuc.node_start);

                        // Lưu dữ liệu kê khai XML qua hay chưa
                        File.WriteAllText(saveXmlPath, dataOut);

                        // A transaction description built from the organisation data is sent
                        // alongside the signed package.
                        string XmlCTTaoGiaoDichCuoi = IvanSign.TaoGiaoDichToKhai(thongTinToChuc);

                        object[] outputValues = null;

                        try
                        {
                            // The submission passes the organisation credentials, the transaction
                            // XML and the signed package compressed with CompressFile; the
                            // service's results come back through outputValues.
                            client.Process("token", thongTinToChuc.username, thongTinToChuc.password, "serviceId", "IC200", XmlCTTaoGiaoDichCuoi, CompressFile.Compressbyte(Encoding.UTF8.GetBytes(dataOut)), ref outputValues);
                        }
                        catch (Exception ec)
                        {
                            //Ghi lỗi log
                            ErrorLog.WriteToErrorLog(IvanSign.fileLog, ec.Message, ec.StackTrace, "Loi ");
                            OpenErrorStandardStreamOut("Loi gui ho so", "IC10");
                            return;
                        }

                        // The first output value is returned as the only element of the reply's
                        // signature array.
                        if (outputValues != null)
                        {
                            outputSignature.Add(outputValues[0].ToString());
                        }
                        else
                        {
                            // An empty response counts as a failure and uses the same IC10 code as
                            // a thrown one.
                            ErrorLog.WriteToErrorLog(IvanSign.fileLog, "Gui ho so khong thanh cong", "", "Loi ");
                            OpenErrorStandardStreamOut("Gui ho so khong thanh cong", "IC10");
                            return;
                        }
                    }
                    catch (Exception exTmp)
                    {
                        //Ghi lỗi log
                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, exTmp.Message, exTmp.StackTrace, "Loi ");
                        OpenErrorStandardStreamOut("Loi gui ho so", "IC10");
                        return;
                    }
                }

                 // The message member is always empty in this ok reply.
                 OpenStandardMessageStreamOut("\"signature\":" + outputSignature.ToString().Replace("\r\n", string.Empty) + ", " +
                "\"cert\":\"" + certBase64 + "\", " +
                "\"serial\": \"" + certSerial + "\", " +
                "\"message\": \"\"", "ok");
            }
            catch (Exception ex)
            {
                //Ghi lỗi log
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "Loi ");
                // The log entry is written before the exception reaches signXML_PdfWithJArray,
                // which then sends the technical_error reply.
                throw ex;
            }
        }
        
        /// <summary>
        /// Ký trên mảng nhiều HASH PDF bằng chứng thư số.
        /// </summary>
        /// <param name="hashValue"></param>
        private static void signHash_PdfArray(JArray hashValue)
        {
            //Lấy key
            getPrivateKey(certBase64);
            // Each item is a base64 SHA-1 digest passed straight to SignHash with PKCS#1 v1.5
            // padding; the base64 signatures are returned in input order.
            JArray outputSignature = new JArray();
            //Xử lý mảng dữ liệu đầu vào
            foreach (var token in hashValue.Children())
            {
                string childXmlHash = (string)token;
                //Ký mã hash
                string signaturePdfHash = Convert.ToBase64String(rsaCryptoService.SignHash(Convert.FromBase64String(childXmlHash), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
                outputSignature.Add(signaturePdfHash);
            }
            // This reply has no message member, only signature, cert and serial.
            OpenStandardMessageStreamOut("\"signature\":" + outputSignature.ToString().Replace("\r\n", string.Empty) + ", " +
                 "\"cert\":\"" + certBase64 + "\", " +
                  "\"serial\": \"" + certSerial + "\"", "ok");
        }




        /// <summary>
        /// Registration variant of the package flow: XML forms arrive inline, PDFs are downloaded
        /// and signed, and the package is submitted with the record text. Unlike signXml_PdfArray,
        /// item failures are recorded in the reply's message, and the reply is still ok.
        /// </summary>
        private static void signFirstRegistrationArray(JArray hashValue)
        {
            try
            {
                //Lấy key
                getPrivateKey(certBase64);
                JArray outputSignature = new JArray();

                string messageXmlSign = "";
                // Status text built up across the items and sent as the reply's message.
                string message = "";


                #region lưu path file 
                string time = DateTime.Now.ToString("HHmmss");
                // Output goes to an ExportRigister folder named by date under the application
                // directory, separate from the xmlpdf exports.
                string dir_path = Application.StartupPath + "\\ExportRigister\\" + DateTime.Now.ToString("yyyyMMdd") + "\\";
                if (!Directory.Exists(dir_path))
                {
                    Directory.CreateDirectory(dir_path);
                }

                string saveXmlPath = dir_path + string.Format("{0}_{1}_Sign.xml", "SignFile", time);


                #endregion

                //Khai báo biên để chứa file tạm pdf để ký
                List<FileToKhai> _Xml_PDF = new List<FileToKhai>();
                //Khai báo biên để chứa file tờ khai xml để ký
                NoiDungDKLD noiDungDKLD = new NoiDungDKLD();

                ChungTuDinhKem dataChungTuDinhKem;

                XmlToKhai dataXmlToKhai;
                //Xử lý mảng dữ liệu đầu vào
                foreach (var token in hashValue.Children())
                {
                    string childXmlHash = (string)token;
                    string[] arrHash = childXmlHash.Split('`');
                    // Item kinds are matched exactly, as in signXml_PdfArray, and unrecognised
                    // kinds are skipped.
                    if (arrHash[0].Equals(".xml"))
                    {
                        #region Phần ký file xml
                        //Ký file xml trước
                        //lấy dữ liệu từ base64
                        dataXmlToKhai = JsonConvert.DeserializeObject<XmlToKhai>(Encoding.UTF8.GetString(Convert.FromBase64String(arrHash[1])));
                        XmlDocument doc = new XmlDocument() { PreserveWhitespace = false };
                        // The XML comes inline from DataFile inside the item's JSON, as base64 of
                        // compressed UTF-8, rather than from a download.
                        doc.LoadXml(Encoding.UTF8.GetString(CompressFile.Decompressbyte(
                            Convert.FromBase64String(dataXmlToKhai.DataFile))));
                        doc.PreserveWhitespace = true;

                        string dataOut = string.Empty;
                        // The return text is kept only until the package itself is signed below.
                        messageXmlSign = IvanSign.Sign_Enveloped_BH(doc, ref dataOut, certificate, dataXmlToKhai.NodeSign, "sigid", "proid", dataXmlToKhai.MaToKhai);


                        string xml_base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(dataOut));
                        
                        FileToKhai modelTmp = new FileToKhai() ;
                        modelTmp.LoaiFile = dataXmlToKhai.LoaiFile;
                        modelTmp.MaToKhai = dataXmlToKhai.MaToKhai;
                        modelTmp.MoTaToKhai = dataXmlToKhai.TenToKhai;
                        // Same naming rule as the xmlpdf path; for example, time 140509 and
                        // MaToKhai TK1 give 00113_140509_TK1.xml.
                        modelTmp.TenFile = string.Format("00113_{0}_{1}.xml", time, dataXmlToKhai.MaToKhai);
                        modelTmp.DoDaiFile = Encoding.UTF8.GetBytes(dataOut).Length.ToString();
                        modelTmp.NoiDungFile = xml_base64;

                        _Xml_PDF.Add(modelTmp);
                        message = "sign xml: ok ";
                        #endregion
                    }
                    else if (arrHash[0].Equals(".pdf"))
                    {
                        #region Phần ký file pdf
                        string outputPdfPath = dir_path + string.Format("{0}_{1}_{2}_Sign.pdf", "AttachFile", time, Guid.NewGuid().ToString());

                        byte[] fileContent = null;

                        //lấy dữ liệu từ base64
                        dataChungTuDinhKem = JsonConvert.DeserializeObject<ChungTuDinhKem>(Encoding.UTF8.GetString(Convert.FromBase64String(arrHash[1])));
                        
                        //Gọi api tải file
                        string jsonDataString = RestSharpAPI.CallAPIUsingRestSharp(dataChungTuDinhKem.BaseUrl,
                        dataChungTuDinhKem.Resource, dataChungTuDinhKem.Token, dataChungTuDinhKem.DuongDan, Method.POST);
                        //Kiểm tra rỗng file
                        if (!string.IsNullOrEmpty(jsonDataString))
                        {
                            // Follows the same sign, save and read-back sequence as the PDF branch
                            // of signXml_PdfArray.
                            bool result = PdfSigner.SignPdf(certificate, Convert.FromBase64String(jsonDataString), DateTime.Now, ref fileContent);
                            if (result)
                            {
                                if (fileContent != null)
                                {
                                    if (!File.Exists(outputPdfPath))
                                    {
                                        File.WriteAllBytes(outputPdfPath, fileContent);
                                    }
                                }

                                if (File.Exists(outputPdfPath))
                                {
                                    byte[] bPdf = File.ReadAllBytes(outputPdfPath);
                                    string pdf_base64 = Convert.ToBase64String(bPdf);

                                    FileToKhai modelTmp = new FileToKhai();
                                    modelTmp.LoaiFile = dataChungTuDinhKem.LoaiFile;
                                    modelTmp.MaToKhai = dataChungTuDinhKem.MaToKhai;
                                    modelTmp.MoTaToKhai = dataChungTuDinhKem.TenToKhai;
                                    modelTmp.TenFile = Path.GetFileName(outputPdfPath);
                                    modelTmp.DoDaiFile = bPdf.Length.ToString();
                                    modelTmp.NoiDungFile = pdf_base64;

                                    _Xml_PDF.Add(modelTmp);
                                }
                                // Outcomes are appended to the status text; for example, an XML
                                // item followed by a signed PDF gives "sign xml: ok ,sign pdf:
                                // ok".
                                message += ",sign pdf: ok";
                            }
                            else
                            {
                                message += ",err sign pdf";
                            }
                        }
                        else
                            message += string.Format("connection to failed {0}{1}", dataChungTuDinhKem.BaseUrl, dataChungTuDinhKem.Resource);
                        #endregion
                    }
                    else if (arrHash[0].Equals("tong.xml"))
                    {
                        // Registration data: node_ky and node_start place the package signature,
                        // and noidung is sent as the record with the submission.
                        noiDungDKLD = JsonConvert.DeserializeObject<NoiDungDKLD>(Encoding.UTF8.GetString(Convert.FromBase64String(arrHash[1])));
                    }
                }
                
                // The package is built, signed and submitted only when at least one file was
                // collected.
                if (_Xml_PDF.Count > 0)
                {
                    // GetHoSoDKLD returns the package as UTF-8 XML bytes, which are loaded with
                    // the same whitespace handling as the single files.
                    byte[] fileContent = IvanSign.GetHoSoDKLD(_Xml_PDF, noiDungDKLD);
                    XmlDocument doc = new XmlDocument { PreserveWhitespace = false };
                    doc.LoadXml(Encoding.UTF8.GetString(fileContent));
                    doc.PreserveWhitespace = true;
                    string dataOut = string.Empty;

                    messageXmlSign = IvanSign.Sign_Enveloped_BH(doc, ref dataOut, certificate, noiDungDKLD.node_ky, "sigid", "proid", noiDungDKLD.node_start);

                    // Lưu dữ liệu kê khai xml qua hay chưa
                    File.WriteAllText(saveXmlPath, dataOut);

                    // noidung is passed unchanged as the record parameter of the submission.
                    string strRecord = noiDungDKLD.noidung;

                    object[] outputValues = null;

                    try
                    {
                        // The submission is made with empty credentials; a thrown error is only
                        // logged, so outputValues stays null and the failure shows up in the reply
                        // instead.
                        client.Process("token", "", "", "serviceId", "IC101", strRecord, CompressFile.Compressbyte(Encoding.UTF8.GetBytes(dataOut)), ref outputValues);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "Loi ");
                    }

                    if (outputValues != null)
                    {
                        outputSignature.Add(outputValues[0].ToString());
                    }
                    else
                    {
                        // A failed submission puts the text "Err send record" in the signature
                        // array in place of a service result.
                        outputSignature.Add("Err send record");
                    }

                    // The null-conditional operators append an empty value when nothing came back,
                    // giving for example "sign xml: ok  Gui ho so:".
                    message = message + " Gui ho so:" + outputValues?[0]?.ToString();
                }

                // The ok reply is sent for every outcome that does not throw, whatever the status
                // text says.
                OpenStandardMessageStreamOut("\"signature\":" + outputSignature.ToString().Replace("\r\n", string.Empty) + ", " +
                "\"cert\":\"" + certBase64 + "\", " +
                "\"serial\": \"" + certSerial + "\", " +
                "\"message\": " + JsonConvert.ToString(message), "ok");
            }
            catch (Exception ex)
            {
                //Ghi lỗi log
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "Loi ");
                throw ex;
            }
        }
        
        
        /// <summary>
        /// Ký mã XML
        /// </summary>
        /// <param name="hashValue"></param>
        private static void signXMLData(string hashValue)
        {
            // Single-digest variant of the "xml"/"xmlwithcert" job: the trimmed base64 digest is
            // signed as SHA-1 with PKCS#1 v1.5 and returned as one string rather than an array. It
            // handles its own errors with the same cancellation mapping as the wrappers.
            try
            {
                getPrivateKey(certBase64);
                OpenStandardMessageStreamOut("\"signature\":\"" + Convert.ToBase64String(rsaCryptoService.SignHash(Convert.FromBase64String(hashValue.Trim()), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1)) + "\", " +
                    "\"cert\":\"" + certBase64 + "\", " +
                    "\"serial\": \"" + certSerial + "\"", "ok");
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("cancelled by the user"))
                    OpenErrorStandardStreamOut("Huy ky so.", "user_cancelled");
                else
                    OpenErrorStandardStreamOut("Loi ky so:" + ex.Message, "technical_error");
            }
        }
        /// <summary>
        /// Standard form disposal: releases components when disposing, then lets the base form
        /// clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a small window titled "Token signing" whose only behaviour is the Load
        /// handler that runs the request.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 62);
            this.Name = "MainForm";
            this.Text = "Token signing";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Empty until OpenStandardStreamIn fills it; both reply methods test its length to choose
        /// between command-line and extension framing.
        /// </summary>
        static string[] arguments = new string[] { };
        /// <summary>
        /// RSA key of the matched certificate, set by getPrivateKey and used for raw digest
        /// signing.
        /// </summary>
        private static RSA rsaCryptoService = null;
        /// <summary>
        /// Store certificate matched to certBase64 and passed to the XML, PDF and Office signers;
        /// it is null until getPrivateKey finds a match.
        /// </summary>
        private static X509Certificate2 certificate = null;
        /// <summary>
        /// Service client created once with the class and used by both package flows to submit the
        /// signed package through Process.
        /// </summary>
        private static ServiceReference.ServicesClient client = new ServiceReference.ServicesClient();
    }
}
