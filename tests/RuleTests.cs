/*
 * Tests the building blocks the signing jobs use, calling them in-process rather than through the
 * exe. These are CompressFile's gzip helpers and Hoso XML serialization,
 * IvanSign.TaoGiaoDichToKhai's backtick-separated transaction line, PdfSigner.SignPdf and
 * OfficeSinger.SignOfficeDocument. The PDF and Office tests sign with Host's certificate and
 * verify the result with iTextSharp and SignedXml. The Office test walks the package from its
 * origin relationship to the XML signature part.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using softoken_signing.IVAN;
using Xunit;

namespace softoken_signing.Tests
{
    /// <summary>Những quy tắc mà các công việc ký dựa vào: nén, XML hồ sơ, giao dịch IVAN, ký PDF và Office.</summary>
    [Collection("host")]
    public class RuleTests
    {
        readonly Host host;
        public RuleTests(Host host) { this.host = host; }

        [Fact]
        public void CompressFile_GzipRoundTripsAndRefusesWhatIsNotGzip()
        {
            byte[] data = Encoding.UTF8.GetBytes("<HoSo>Tờ khai</HoSo>");
            Assert.Equal(data, CompressFile.Decompressbyte(CompressFile.Compressbyte(data)));
            // Bytes that are not gzip must throw rather than come back unchanged.
            Assert.ThrowsAny<Exception>(() => CompressFile.Decompressbyte(data));

            string file = Path.Combine(host.Temp, "a.xml");
            File.WriteAllBytes(file, data);
            // Compress writes the .gz next to the file and returns its path; given a file already
            // ending in .gz it returns null.
            string gz = CompressFile.Compress(new FileInfo(file));
            Assert.Equal(file + ".gz", gz);
            Assert.Null(CompressFile.Compress(new FileInfo(gz)));
            // Deleting the original first proves that Decompress recreates it from the .gz, at the
            // path without the suffix.
            File.Delete(file);
            Assert.Equal(file, CompressFile.Decompress(new FileInfo(gz)));
            Assert.Equal(data, File.ReadAllBytes(file));
        }

        [Fact]
        public void GenerateXml_And_Deserializer_RoundTripTheDossier()
        {
            // Relies on new Hoso creating NoiDung, ThongTinHoSo, ThongTinDonVi and ToKhais, since
            // the test sets fields on them without creating them.
            var hoso = new Hoso { CKy_Dvi = "" };
            hoso.NoiDung.ThongTinHoSo.MaThuTuc = "600";
            hoso.NoiDung.ThongTinDonVi.TenDoiTuong = "Cong ty A";
            hoso.NoiDung.ThongTinHoSo.ToKhais.Add(new BaoHiemDienTuThongTinHoSoFileToKhai { MaToKhai = "TK1TS" });
            string xml = CompressFile.GenerateXML(hoso);

            Assert.Contains("encoding=\"utf-8\"", xml);
            // Line breaks and spaces are stripped before matching, so indentation does not affect
            // the check.
            Assert.Contains("<ToKhais><FileToKhai><MaToKhai>TK1TS</MaToKhai>", xml.Replace("\r", "").Replace("\n", "").Replace(" ", ""));
            var back = CompressFile.Deserializer<Hoso>(xml);
            Assert.Equal("600", back.NoiDung.ThongTinHoSo.MaThuTuc);
            Assert.Equal("TK1TS", back.NoiDung.ThongTinHoSo.ToKhais.Single().MaToKhai);
            Assert.Equal("Cong ty A", back.NoiDung.ThongTinDonVi.TenDoiTuong);
            // An unclosed root gives null rather than an exception.
            Assert.Null(CompressFile.Deserializer<Hoso>("<Hoso>"));
        }

        [Fact]
        public void TaoGiaoDichToKhai_KeepsTheFieldOrder()
        {
            var t = new ThongTinToChuc
            {
                key = "K", ma_thu_tuc = "600", ten_thu_tuc = "TT", ky_ke_khai = "12/2026", so_luong_file = "3", username = "u", to_chuc_id = "9",
                ten_to_chuc = "Cong ty", ma_don_vi = "DV", tax_code = "MST", ma_cqql = "CQ", email = "e@x", group_staff_info = "G"
            };
            // Splitting on backticks must give exactly 19 fields.
            string[] f = IvanSign.TaoGiaoDichToKhai(t).Split('`');

            Assert.Equal(19, f.Length);
            // Fields 0 to 11 in order: key, two empty fields, ma_thu_tuc, ten_thu_tuc and
            // ky_ke_khai. Then a fixed 0000, so_luong_file, a file name built from key K and
            // ma_thu_tuc 600, username, to_chuc_id and ten_to_chuc. Field 12 is not checked.
            Assert.Equal(new[] { "K", "", "", "600", "TT", "12/2026", "0000", "3", "00113_K_600.xml", "u", "9", "Cong ty" }, f.Take(12));
            // Fields 13 to 18: a fixed .xml, then ma_don_vi, tax_code, ma_cqql, email and
            // group_staff_info.
            Assert.Equal(new[] { ".xml", "DV", "MST", "CQ", "e@x", "G" }, f.Skip(13));
        }

        [Fact]
        public void SignPdf_GivesAPdfWhoseSignatureVerifies()
        {
            byte[] signed = null;
            // SignPdf reports success as its return value and hands back the signed file through
            // the ref argument.
            Assert.True(PdfSigner.SignPdf(host.Cert, File.ReadAllBytes(Path.Combine(host.Root, "stubs", "documents", "chung-tu.pdf")), DateTime.Now, ref signed));

            var fields = new iTextSharp.text.pdf.PdfReader(signed).AcroFields;
            string name = fields.GetSignatureNames().Cast<string>().Single();
            // Exactly one signature field, holding a detached PKCS#7 signature.
            Assert.Equal("/adbe.pkcs7.detached", fields.GetSignatureDictionary(name).Get(iTextSharp.text.pdf.PdfName.Subfilter).ToString());
            var pkcs7 = fields.VerifySignature(name);
            Assert.Equal("SHA256", pkcs7.GetHashAlgorithm());
            // Verify compares the signed SHA-256 digest with the bytes the signature covers, so
            // any change to them after signing fails here.
            Assert.True(pkcs7.Verify());
        }

        [Fact]
        public void SignOfficeDocument_WritesAPackageSignatureThatChecks()
        {
            string path = Path.Combine(host.Temp, "t.docx");
            byte[] body = Encoding.UTF8.GetBytes("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body/></w:document>");
            // A minimal package: one main part and the package relationship that points to it.
            using (var package = Package.Open(path, FileMode.Create))
            {
                var part = package.CreatePart(new Uri("/word/document.xml", UriKind.Relative), "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
                using (var s = part.GetStream()) s.Write(body, 0, body.Length);
                package.CreateRelationship(part.Uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
            }

            // Off Windows this goes through PackageDigitalSignatureManager from the stubs folder;
            // on Windows it uses the framework's class.
            Assert.True(OfficeSinger.SignOfficeDocument(path, host.Cert, DateTime.Now));

            using (var package = Package.Open(path, FileMode.Open, FileAccess.Read))
            {
                // The package has one origin relationship. The origin part's only relationship
                // leads to the signature part, and its target is resolved relative to the origin
                // part's URI.
                var origin = package.GetRelationshipsByType("http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin").Single();
                var sigRel = package.GetPart(origin.TargetUri).GetRelationships().Single();
                var doc = new XmlDocument { PreserveWhitespace = true };
                using (var s = package.GetPart(PackUriHelper.ResolvePartUri(origin.TargetUri, sigRel.TargetUri)).GetStream()) doc.Load(s);

                var signedXml = new SignedXml(doc);
                signedXml.LoadXml(doc.DocumentElement);
                // The certificate must be embedded in KeyInfo, which
                // PackageDigitalSignatureManager.Sign does only for
                // CertificateEmbeddingOption.InSignaturePart.
                var embedded = (X509Certificate2)signedXml.KeyInfo.OfType<KeyInfoX509Data>().Single().Certificates[0];
                Assert.Equal(host.Cert.RawData, embedded.RawData);
                // SignedXml checks the signature and its Reference to the package object, but does
                // not recompute the Manifest's digests. That is why the next lines compare one of
                // them by hand.
                Assert.True(signedXml.CheckSignature(embedded, true));

                var ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("d", SignedXml.XmlDsigNamespaceUrl);
                string digest = doc.SelectSingleNode("//d:Manifest/d:Reference[starts-with(@URI,'/word/document.xml?')]/d:DigestValue", ns).InnerText;
                // The manifest digest must be SHA-256 of the part's bytes exactly as written, so
                // the package has to keep the body unchanged.
                Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(body)), digest);
                ns.AddNamespace("o", "http://schemas.microsoft.com/office/2006/digsig");
                // PackageDigitalSignatureManager.Sign writes no element in this namespace itself,
                // so this element must come from the signature objects its caller passes.
                Assert.Equal(SignedXml.XmlDsigSHA256Url, doc.SelectSingleNode("//o:ManifestHashAlgorithm", ns).InnerText);
            }
        }
    }
}
