/*
 * Runs softoken_signing.exe end to end for dossier jobs through the shared Host. Each message
 * lists documents as an extension, a backtick and base64 JSON, then a final tong.xml entry
 * carrying the dossier's own fields. The program gets the documents, signs them, and wraps them in
 * a Hoso XML that it writes under a dated export folder and sends on. The tests read the newest
 * such file back and check its FileToKhai list and its XML signature. One test expects a separate
 * result code for each step that fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using softoken_signing.IVAN;
using Xunit;

namespace softoken_signing.Tests
{
    /// <summary>Ký và gửi hồ sơ, đăng ký lần đầu: tải tài liệu từ máy chủ tài liệu, ký, đóng hồ sơ và gửi dịch vụ IVAN (bản thay thế trong stubs/).</summary>
    [Collection("host")]
    public class DossierTests
    {
        readonly Host host;
        public DossierTests(Host host) { this.host = host; }

        /// <summary>
        /// Describes one document the program must download: server address, resource and token,
        /// the path DuongDan on that server, and LoaiFile taken from the path's extension (".pdf"
        /// for chung-tu.pdf). It also gives the MaToKhai and TenToKhai it is filed under, and
        /// NodeSign, the element that receives the XML signature.
        /// </summary>
        static object Doc(string path, string maToKhai) =>
            new { BaseUrl = "http://localhost:8734/", Resource = "api/tai-file", Token = "t0k", DuongDan = path, LoaiFile = Path.GetExtension(path), MaToKhai = maToKhai, TenToKhai = maToKhai, NodeSign = "CKy_Dvi" };

        /// <summary>
        /// Three documents, each sent as its extension, a backtick and Host.B64 of its JSON, plus a
        /// tong.xml entry with the dossier's fields. so_luong_file is "3" to match the three
        /// documents. The pdfPath and maToKhai parameters let NamesTheFailingStep break exactly one
        /// of them.
        /// </summary>
        object DossierMessage(string pdfPath, string maToKhai = "TK1TS") => new
        {
            type = "SIGN", nonce = "5", hashtype = "xmlpdf", cert = host.CertBase64,
            hash = new[]
            {
                ".xml`" + Host.B64(Doc("to-khai.xml", maToKhai)),
                ".pdf`" + Host.B64(Doc(pdfPath, "CT01")),
                ".docx`" + Host.B64(Doc("hop-dong.docx", "HD01")),
                "tong.xml`" + Host.B64(new { ten_to_chuc = "Cong ty A", ma_thu_tuc = "600", so_luong_file = "3", key = "GD005", node_ky = "CKy_Dvi", node_start = "Hoso", username = "u" })
            }
        };

        static XmlDocument NewestSigned(string folder)
        {
            // Picks the most recently written SignFile_*_Sign.xml in today's yyyyMMdd subfolder;
            // Last throws when there is none, which fails the test.
            var file = new DirectoryInfo(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd"))).GetFiles("SignFile_*_Sign.xml").OrderBy(f => f.LastWriteTimeUtc).Last();
            // PreserveWhitespace keeps the text exactly as written, since reformatting it would
            // change the digests the signature covers.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(file.FullName);
            return doc;
        }

        void AssertSigned(XmlDocument doc)
        {
            var signedXml = new SignedXml(doc);
            // The signature is taken to be the first element under /Hoso/CKy_Dvi. CheckSignature
            // with true checks the signature and its references against the test certificate only,
            // without building a certificate chain.
            signedXml.LoadXml((XmlElement)doc.SelectSingleNode("/Hoso/CKy_Dvi/*"));
            Assert.True(signedXml.CheckSignature(host.Cert, true));
        }

        [Fact]
        public void SignsWrapsAndSendsTheDossier()
        {
            var (answer, _) = host.Sign(DossierMessage("chung-tu.pdf"));

            Assert.Equal("ok", (string)answer["result"]);
            // The first signature entry must begin with the reply of the IVAN service, naming the
            // transaction key GD005 and the 3 FileToKhai entries it received.
            Assert.StartsWith("IC200 GD005: da nhan 3 FileToKhai", (string)answer["signature"][0]);
            var doc = NewestSigned(Path.Combine(host.ExeDir, "Exports"));
            // FileToKhai entries keep the order of the hash entries: xml, pdf, docx.
            Assert.Equal(new[] { "TK1TS", "CT01", "HD01" }, doc.SelectNodes("/Hoso/NoiDung/ThongTinHoSo/ToKhais/FileToKhai/MaToKhai").Cast<XmlNode>().Select(n => n.InnerText));
            AssertSigned(doc);
            // NoiDungFile holds the signed declaration as plain base64 of UTF-8 XML. Its own
            // signature must come after the CKy_Dvi start tag. Substring throws if that tag is
            // missing, which also fails the test.
            var xml = Encoding.UTF8.GetString(Convert.FromBase64String(doc.SelectSingleNode("//FileToKhai[MaToKhai='TK1TS']/NoiDungFile").InnerText));
            Assert.Contains("<Signature", xml.Substring(xml.IndexOf("<CKy_Dvi")));
        }

        [Fact]
        public void NamesTheFailingStep()
        {
            // Only the document path differs from the passing message (khong-co.pdf instead of
            // chung-tu.pdf), so the result code names the step that handles that document.
            Assert.Equal("IC03", (string)host.Sign(DossierMessage("khong-co.pdf")).answer["result"]);
            // Tờ khai không có nút gốc MaToKhai: không ký được thì không gửi hồ sơ
            Assert.Equal("IC02", (string)host.Sign(DossierMessage("chung-tu.pdf", "TK2")).answer["result"]);

            // Không có gì nghe ở địa chỉ dịch vụ IVAN: bản sao chương trình với cấu hình trỏ tới cổng đóng
            string copy = Path.Combine(host.Temp, "copy");
            Directory.CreateDirectory(copy);
            // Copies every file of the build folder, overwriting on reruns, so the copied config
            // is the only difference from the build the other tests use.
            foreach (var f in Directory.GetFiles(host.ExeDir))
                File.Copy(f, Path.Combine(copy, Path.GetFileName(f)), true);
            string config = Path.Combine(copy, "softoken_signing.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("localhost:8733", "localhost:9"));
            // Host.Sign's exeDir argument runs the copy instead of the build folder; the copy
            // reads the edited softoken_signing.exe.config that sits next to it.
            Assert.Equal("IC10", (string)host.Sign(DossierMessage("chung-tu.pdf"), copy).answer["result"]);
        }

        [Fact]
        public void SignsAndSendsTheFirstRegistration()
        {
            string xml = File.ReadAllText(Path.Combine(host.Root, "stubs", "documents", "to-khai.xml"));
            // Unlike Doc, this declaration is sent inline: DataFile is base64 of the gzip of the
            // file's text, made with the same CompressFile the program uses.
            var toKhai = new { DataFile = Convert.ToBase64String(CompressFile.Compressbyte(Encoding.UTF8.GetBytes(xml))), LoaiFile = "xml", MaToKhai = "TK1TS", TenToKhai = "To khai", NodeSign = "CKy_Dvi" };
            // noidung packs three values separated by backticks, in the same way as the hash
            // entries.
            var dkld = new { TenCoQuan = "BHXH Ha Noi", MaCoQuan = "01", TenDoiTuong = "Cong ty A", MaSoThue = "0101", node_ky = "CKy_Dvi", node_start = "Hoso", noidung = "GD006`600`Dang ky" };
            var (answer, _) = host.Sign(new
            {
                type = "SIGN", nonce = "6", hashtype = "firtregister", cert = host.CertBase64,
                hash = new[] { ".xml`" + Host.B64(toKhai), ".pdf`" + Host.B64(Doc("chung-tu.pdf", "CT01")), "tong.xml`" + Host.B64(dkld) }
            });

            Assert.Equal("ok", (string)answer["result"]);
            // Two FileToKhai here, the inline XML and the downloaded PDF; the signed dossier is
            // looked for under ExportRigister rather than Exports.
            Assert.StartsWith("IC101 GD006: da nhan 2 FileToKhai", (string)answer["signature"][0]);
            // The message reports the outcome of each signing step in turn.
            Assert.Contains("sign xml: ok ,sign pdf: ok", (string)answer["message"]);
            var doc = NewestSigned(Path.Combine(host.ExeDir, "ExportRigister"));
            Assert.Equal("BHXH Ha Noi", doc.SelectSingleNode("/Hoso/NoiDung/TenCoQuan").InnerText);
            Assert.Equal(2, doc.SelectNodes("/Hoso/NoiDung/ToKhais/FileToKhai").Count);
            AssertSigned(doc);
        }
    }
}
