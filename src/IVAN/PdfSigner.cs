/*
 * Signs PDF bytes with a visible detached PKCS#7 signature, using iTextSharp for the PDF structure
 * and .NET SignedCms plus BouncyCastle for the signature blob. SignPdf builds the certificate
 * chain, places a signature box on the last page and reserves space for the contents. It then
 * signs the byte range through SignPass and fills the reserved space. All writing goes through a
 * uniquely named temporary file, which is read back into Output and deleted. ReadFully drains any
 * stream into a byte array, and the static signer field is shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Crypto;
using iTextSharp.text;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.Pkcs;
using Org.BouncyCastle.Cms;

namespace softoken_signing.IVAN
{
    public class PdfSigner
    {
        #region Member Variable 

        /// <summary>
        /// Replaced on every SignPass call and shared by every thread that uses this class.
        /// </summary>
        private static CmsSigner signer;
        public static string fileLog = "jalmeBex_SignPdf_ErrorLog.txt";

        /// <summary>
        /// Ký pdf
        /// </summary>
        /// <param name="cer"></param>
        /// <param name="data"></param>
        /// <param name="signDate"></param>
        /// <param name="Output"></param>
        /// <returns></returns>
        public static bool SignPdf(X509Certificate2 cer, byte[] data, DateTime signDate, ref byte[] Output)
        {
            // The Guid name keeps concurrent calls from colliding in the current directory; the
            // file is deleted in finally on every path.
            var file = string.Format("{0}.pdf", Guid.NewGuid().ToString());
            try
            {
                using (var fileStream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    X509Chain chain = new X509Chain();
                    // Chain elements run from the end certificate toward the root, which is the
                    // order the signature appearance expects.
                    chain.Build(cer);
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    List<X509Certificate2> docSigningCerChainNetFormat = new List<X509Certificate2>();
                    foreach (X509ChainElement element in chain.ChainElements)
                    {
                        docSigningCerChainNetFormat.Add(element.Certificate);
                    }
                    // Element 0 is the signing certificate; it is replaced by the caller's own cer
                    // instance so that position 0 is exactly the certificate passed in.
                    docSigningCerChainNetFormat.RemoveAt(0);

                    docSigningCerChainNetFormat.Insert(0, cer);

                    X509CertificateParser objCerPar = new X509CertificateParser();


                    // BouncyCastle copies of the chain in the same order: the signer first, then
                    // its issuers.
                    Org.BouncyCastle.X509.X509Certificate[] docSigningCerChain = new Org.BouncyCastle.X509.X509Certificate[docSigningCerChainNetFormat.Count];

                    docSigningCerChain[0] = objCerPar.ReadCertificate(cer.RawData);

                    for (int i = 1; i < docSigningCerChainNetFormat.Count; i++)
                    {
                        docSigningCerChain[i] = objCerPar.ReadCertificate(docSigningCerChainNetFormat[i].RawData);
                    }

                    var reader = new iTextSharp.text.pdf.PdfReader(data);
                    PdfStamper stamper;

                    try
                    {
                        // '\0' keeps the PDF version, null writes to the stream instead of a
                        // temporary file, and true appends an incremental update so earlier
                        // signatures stay valid. A failure here returns false without logging.
                        stamper = PdfStamper.CreateSignature(reader, fileStream, '\0', null, true);
                    }
                    catch (Exception)
                    {
                        return false;
                    }

                    PdfSignatureAppearance signingAppearance = stamper.SignatureAppearance;

                    // Uses the last page's size with rotation applied, so the box sits in the
                    // bottom-right corner as displayed. Example: a 595 by 842 page gives a
                    // rectangle from 345,0 to 595,40.
                    var rect = reader.GetPageSizeWithRotation(reader.NumberOfPages);
                    int signHeight = 40;
                    int signWidth = 250;
                    float pageWidth = rect.Width, pageHeight = rect.Height;



                    // Passing null as the field name lets iTextSharp generate one.
                    signingAppearance.SetVisibleSignature
                        (
                        new iTextSharp.text.Rectangle(pageWidth - signWidth, 0, pageWidth, signHeight)
                        , reader.NumberOfPages
                        , null);

                    // Comes from the caller rather than the clock, and also feeds dic.Date below.
                    signingAppearance.SignDate = signDate;

                    // Only the chain is given here; no private key is passed, and the signature
                    // bytes are computed externally by SignPass.
                    signingAppearance.SetCrypto(null, docSigningCerChain, null, null);
                    signingAppearance.Acro6Layers = false;


                    string root = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                    // Registers the system fonts so Arial can be found by name; IDENTITY_H
                    // encoding lets the accented label text render.
                    iTextSharp.text.FontFactory.RegisterDirectory(root);

                    var font = iTextSharp.text.FontFactory.GetFont("Arial", BaseFont.IDENTITY_H, 8);
                    font.Color = iTextSharp.text.BaseColor.Red;
                    font.SetStyle(iTextSharp.text.Font.NORMAL);

                    signingAppearance.Layer2Font = font;
                    signingAppearance.Layer2Text = "Ký bởi: " + iTextSharp.text.pdf.PdfPkcs7.GetSubjectFields(docSigningCerChain[0]).GetField("CN") + "\nKý ngày: " + signDate.ToString("dd/MM/yyyy HH:mm:ss");

                    signingAppearance.Layer2Font = font;

                    signingAppearance.Render = PdfSignatureAppearance.SignatureRender.Description;

                    // The detached subfilter means /Contents holds a CMS signature over the byte
                    // ranges themselves.
                    PdfSignature dic = new PdfSignature(PdfName.AdobePpkms, PdfName.AdbePkcs7Detached);
                    dic.Date = new PdfDate(signingAppearance.SignDate);
                    dic.Name = iTextSharp.text.pdf.PdfPkcs7.GetSubjectFields(docSigningCerChain[0]).GetField("CN");

                    signingAppearance.CryptoDictionary = dic;

                    System.util.INullValueDictionary<PdfName, int> dic2 = new System.util.NullValueDictionary<PdfName, int>();
                    // Reserves 30002 characters for /Contents: the 15000 padded bytes written as
                    // 30000 hex digits, plus the two angle brackets.
                    dic2.Add(PdfName.Contents, 30002);
                    signingAppearance.PreClose(dic2);

                    byte[] pkg;
                    using (Stream s = signingAppearance.RangeStream)
                    {
                        // RangeStream returns every byte of the file except the reserved /Contents
                        // gap, and that is the data SignPass signs.
                        pkg = ReadFully(s);
                    }
                    // SignPass returns null for some failures, and Array.Copy then throws; a
                    // signature longer than 15000 bytes also throws there. Both reach the outer
                    // catch and give false.
                    byte[] pk = SignPass(pkg, cer, true);
                    var paddedSig = new byte[15000];
                    System.Array.Copy(pk, 0, paddedSig, 0, pk.Length);

                    var dic3 = new PdfDictionary();
                    dic3.Put(PdfName.Contents,
                        new PdfString(paddedSig).SetHexWriting(true));

                    // Writes the padded signature into the gap and finishes the file.
                    signingAppearance.Close(dic3);

                    // The temporary file is opened again to read the finished bytes into Output.
                    using (System.IO.FileStream fs = new System.IO.FileStream(file, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
                    {
                        var matrixByte = ReadFully(fs);
                        fs.Close();
                        // File.Delete does not throw when the file is already gone, so the second
                        // delete in finally has no effect here.
                        File.Delete(file);
                        Output = matrixByte;

                    }
                    return true;

                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, "Loi ");
                return false;
            }
            finally
            {
                // Removes the temporary file on every path, including the early false return.
                File.Delete(file);
            }
        }

        /// <summary>
        /// Hàm Ký trên nội dung message
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="X509Cert2"></param>
        /// <param name="detached"></param>
        /// <returns></returns>
        public static byte[] SignPass(byte[] msg, X509Certificate2 X509Cert2, Boolean detached)
        {
            // Place message to be signed in a SignedCms message.

            ContentInfo contentInfo = new ContentInfo(msg);
            // With detached true, msg is left out of the encoding, which is the form the PDF's
            // detached subfilter expects.
            SignedCms signedCms = new SignedCms(contentInfo, detached);
            try
            {
                // Create the object used to sign the SignedCms message.
                signer = new CmsSigner(X509Cert2);
                // Only the signer's own certificate is embedded in the CMS structure.
                signer.IncludeOption = X509IncludeOption.EndCertOnly;
                signer.DigestAlgorithm = new Oid(CryptoConfig.MapNameToOID("SHA256"));

                // false lets the key provider prompt the user, for example for a smart card PIN.
                signedCms.ComputeSignature(signer, false);

                // Re-parses the encoding with BouncyCastle, keeps only the last signer in the
                // store and rebuilds the signed data with that signer alone.
                CmsSignedData cmsSignedData = new CmsSignedData(signedCms.Encode());
                SignerInformationStore signatures = cmsSignedData.GetSignerInfos();

                SignerInformation tempSigner = null;
                foreach (SignerInformation tmp in signatures.GetSigners())
                {
                    tempSigner = tmp;
                }

                IList<SignerInformation> signerList = new List<SignerInformation>();
                signerList.Add(tempSigner);
                SignerInformationStore spTemp = new SignerInformationStore(signerList);
                cmsSignedData = CmsSignedData.ReplaceSigners(cmsSignedData, spTemp);
                byte[] fromStore = cmsSignedData.GetEncoded();
                return fromStore;
            }
            catch (System.ArgumentNullException ae)
            {
                // ArgumentNullException and InvalidOperationException return null, while
                // CryptographicException is rethrown after logging; SignPdf turns either outcome
                // into false.
                ErrorLog.WriteToErrorLog(fileLog, ae.Message, ae.StackTrace, "Loi ");
                return null;
            }
            catch (System.Security.Cryptography.CryptographicException ce)
            {
                ErrorLog.WriteToErrorLog(fileLog, ce.Message, ce.StackTrace, "Loi ");
                throw;
            }
            catch (System.InvalidOperationException ioe)
            {
                ErrorLog.WriteToErrorLog(fileLog, ioe.Message, ioe.StackTrace, "Loi ");
                return null;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, "Loi ");
                contentInfo = null;
                signedCms = null;
                return null;
            }
            finally
            {
                contentInfo = null;
                signedCms = null;
            }
        }

        /// <summary>
        /// Đọc toàn bộ nội dung stream
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static byte[] ReadFully(Stream input)
        {
            // Reads in 16 KB chunks until Read returns 0, so the stream is consumed from its
            // current position to the end and left open.
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
        #endregion
    }
}
