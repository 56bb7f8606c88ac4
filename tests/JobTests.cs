/*
 * Runs single jobs of softoken_signing.exe through Host and checks each reply against the test
 * certificate. The jobs cover choosing the certificate in the dialog, signing raw SHA-1 values
 * alone or as a list, and signing gzip-compressed XML documents in place. They also cover the
 * length-prefixed stdin channel used when no argument is given, and the refusal of bad messages.
 * Raw signatures are checked with the certificate's public key over the given SHA-1 value; XML
 * replies are unpacked and checked with SignedXml.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using softoken_signing.IVAN;
using Xunit;

namespace softoken_signing.Tests
{
    [Collection("host")]
    public class JobTests
    {
        readonly Host host;
        public JobTests(Host host) { this.host = host; }

        static byte[] Sha1(string s) => SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(s));

        /// <summary>
        /// Checks an RSA PKCS#1 signature over an already computed SHA-1 value, so the program must
        /// sign the given hash directly rather than hash it again.
        /// </summary>
        bool Verifies(byte[] hash, string signature) =>
            ((RSACryptoServiceProvider)host.Cert.PublicKey.Key).VerifyHash(hash, CryptoConfig.MapNameToOID("SHA1"), Convert.FromBase64String(signature));

        [Theory]
        [InlineData("Return", "ok")]
        [InlineData("Escape", "user_cancelled")]
        public void ChoosesACertificateInTheDialog(string key, string result)
        {
            var p = Host.Start("mono", "softoken_signing.exe " + Host.B64(new { type = "CERT", nonce = "1" }), host.ExeDir);
            // xdotool waits for a visible window whose title matches ^Danh s, focuses it and
            // presses the key, so this test needs an X display. Return accepts the first row,
            // which the dialog pre-selects and which is the only certificate in the test store;
            // Escape cancels.
            host.Run("xdotool", "search --sync --onlyvisible --name \"^Danh s\" windowfocus --sync %1 key " + key);
            // The read ends only when the program closes its output, after the dialog has been
            // answered.
            var answer = JObject.Parse(p.StandardOutput.ReadToEnd());
            p.WaitForExit();

            Assert.Equal(result, (string)answer["result"]);
            if (result == "ok")
            {
                Assert.Equal(host.CertBase64, (string)answer["cert"]);
                Assert.Equal(host.Cert.SerialNumber, (string)answer["serial"]);
                // appversion must equal vrsTool from the version.json next to the exe.
                Assert.Equal((string)JObject.Parse(File.ReadAllText(Path.Combine(host.ExeDir, "version.json")))["vrsTool"], (string)answer["appversion"]);
            }
        }

        [Fact]
        public void SignsEachXmlEnvelopedAtNodeStartNodeKy()
        {
            // The first document already has an empty CKy_Dvi. The second has no ChuKy element, so
            // the test expects the program to create it under the root.
            string[] xmls = { "<HoSo><NoiDung>a</NoiDung><CKy_Dvi /></HoSo>", "<TK><A>1</A></TK>" };
            string[] nodeKy = { "CKy_Dvi", "ChuKy" };
            // Each entry is base64 of the gzip-compressed XML, then the node_start and node_ky
            // names, joined by backticks; the second entry ends in "`TK`ChuKy".
            var hash = xmls.Select((x, i) => Convert.ToBase64String(CompressFile.Compressbyte(Encoding.UTF8.GetBytes(x)))
                + "`" + (i == 0 ? "HoSo" : "TK") + "`" + nodeKy[i]).ToArray();
            var (answer, _) = host.Sign(new { type = "SIGN", nonce = "2", hashtype = "xmlwithcert", cert = host.CertBase64, hash });

            Assert.Equal("ok", (string)answer["result"]);
            var signatures = (JArray)answer["signature"];
            Assert.Equal(2, signatures.Count);
            for (int i = 0; i < 2; i++)
            {
                var doc = new XmlDocument { PreserveWhitespace = true };
                // Replies come back in the same order and encoding: base64 of gzip-compressed
                // signed XML.
                doc.LoadXml(Encoding.UTF8.GetString(CompressFile.Decompressbyte(Convert.FromBase64String((string)signatures[i]))));
                // Enveloped signing: the Signature element must be the first child of the named
                // node.
                var signature = (XmlElement)doc.DocumentElement.SelectSingleNode(nodeKy[i]).FirstChild;
                Assert.Equal("Signature", signature.LocalName);
                var signedXml = new SignedXml(doc);
                signedXml.LoadXml(signature);
                Assert.True(signedXml.CheckSignature(host.Cert, true));
            }
        }

        [Fact]
        public void SignsOneHash()
        {
            byte[] hash = Sha1("to khai");
            // hashtype xml with a single base64 hash gets a single signature string, and the nonce
            // comes back unchanged.
            var (answer, _) = host.Sign(new { type = "SIGN", nonce = "3", hashtype = "xml", cert = host.CertBase64, hash = Convert.ToBase64String(hash) });
            Assert.Equal("ok", (string)answer["result"]);
            Assert.Equal("3", (string)answer["nonce"]);
            Assert.True(Verifies(hash, (string)answer["signature"]));
        }

        [Fact]
        public void SignsEachPdfHash()
        {
            byte[][] hashes = { Sha1("trang 1"), Sha1("trang 2") };
            // A list of hashes gives a list of signatures in the same order, checked pairwise
            // below.
            var (answer, _) = host.Sign(new { type = "SIGN", nonce = "4", hashtype = "hashpdf", cert = host.CertBase64, hash = hashes.Select(Convert.ToBase64String) });
            var signatures = (JArray)answer["signature"];
            Assert.Equal(2, signatures.Count);
            Assert.True(Verifies(hashes[0], (string)signatures[0]) && Verifies(hashes[1], (string)signatures[1]));
        }

        [Fact]
        public void ChromeChannel_ReadsAndAnswersFramedMessages()
        {
            byte[] hash = Sha1("chrome");
            byte[] message = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(
                new { type = "SIGN", nonce = "c", hashtype = "xml", cert = host.CertBase64, hash = Convert.ToBase64String(hash) }));
            var p = Host.Start("mono", "softoken_signing.exe", host.ExeDir);
            var stdin = p.StandardInput.BaseStream;
            // Frames the message as Chrome native messaging does, and passes no command-line
            // argument. The frame is a 4-byte length in this machine's byte order, then the UTF-8
            // JSON.
            stdin.Write(BitConverter.GetBytes(message.Length), 0, 4);
            stdin.Write(message, 0, message.Length);
            stdin.Close();
            var reader = new BinaryReader(p.StandardOutput.BaseStream);
            int length = reader.ReadInt32();
            var answer = JObject.Parse(Encoding.UTF8.GetString(reader.ReadBytes(length)));
            p.WaitForExit();

            Assert.Equal("ok", (string)answer["result"]);
            Assert.True(Verifies(hash, (string)answer["signature"]));
            // Reading -1 after the reply shows that exactly one framed message was written before
            // the stream closed.
            Assert.Equal(-1, reader.Read());
        }

        [Fact]
        public void RefusesBadMessages()
        {
            // A message without a nonce is refused as invalid_argument with exit code 1.
            var (noNonce, code) = host.Sign(new { type = "SIGN", hashtype = "xml" });
            Assert.Equal("invalid_argument", (string)noNonce["result"]);
            Assert.Equal(1, code);

            // An empty argument gives no JSON at all and exit code 1.
            var (empty, emptyCode) = host.Sign("");
            Assert.Null(empty);
            Assert.Equal(1, emptyCode);

            // A fresh certificate that is never added to the store; only its DER file is used.
            host.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout o.key -out o.der -outform DER -days 30 -subj /CN=Other");
            string other = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(host.Temp, "o.der")));
            var (notInStore, _) = host.Sign(new { type = "SIGN", nonce = "7", hashtype = "xml", cert = other, hash = Convert.ToBase64String(Sha1("x")) });
            // A certificate missing from the store gives technical_error, not invalid_argument.
            Assert.Equal("technical_error", (string)notInStore["result"]);
        }
    }
}
