/*
 * Builds the filing XML payloads and the delimited transaction record, and attaches an enveloped
 * XML-DSig signature to an XML document. Sign_Enveloped_BH finds or creates the signature holder
 * element under a start path and signs the whole document with the certificate's RSA key. It then
 * appends the Signature element to that holder and reports failure as a returned message, not an
 * exception. GetHoSoIVAN and GetHoSoDKLD assemble object graphs, serialize them through
 * CompressFile.GenerateXML and return UTF-8 bytes, or null after logging to fileLog.
 * TaoGiaoDichToKhai flattens organization data into one separator-joined record.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;


namespace softoken_signing.IVAN
{
    /// <summary>
    /// All members are static, so the public strings below are shared by every caller and any
    /// caller can overwrite them.
    /// </summary>
    public class IvanSign
    {
        #region Member Variable

        /// <summary>
        /// Log file name passed to ErrorLog.WriteToErrorLog by both builder methods when building
        /// or serialization throws.
        /// </summary>
        public static string fileLog = "jalmeBex_ErrorLog.txt";
        /// <summary>
        /// Field separator for TaoGiaoDichToKhai. Values are joined without escaping, so a field
        /// that contains this character adds extra fields for any reader that splits on it.
        /// </summary>
        public static string SPLIT_CONTENT_MESSAGE_CHAR = "`";
        public static string NEWLINE_SPLIT_CHAR = "^";

        #endregion

        #region Method

        #region SignIVAN
        /// <summary>
        /// Hàm ký CA cho một file XML có cấu trúc HoSo
        /// </summary>
        /// <param name="document">XmlDocument tài liệu gốc XML chứa có chứa chữ ký</param>
        /// <param name="xmlSigned">Kết quả XML đã ký để đổ lại ra màn hình (Giống đổ kết quả OutputString)</param>
        /// <param name="cert">Certificate CA ký</param>
        /// <param name="nodeKy">Node vị trí đặt chữ ký </param>
        /// <param name="sigId">Id của Node Chữ ký</param>
        /// <param name="sigIdProperty">SigIdProperty của Node chữ ký</param>
        /// <param name="nodeStart"></param>
        /// <returns>Kiểu string trả về Lỗi Nếu có lỗi trả Messager lỗi ngược lại nếu ko lỗi trả chuỗi rỗng</returns>
        public static string Sign_Enveloped_BH(XmlDocument document, ref string xmlSigned, X509Certificate2 cert, string nodeKy, string sigId, string sigIdProperty, string nodeStart)
        {
            XmlElement signatureProperties = null;

            try
            {
                // Taken before anything can throw, so the error message built in the catch
                // includes the unsigned XML even when signing fails early.
                xmlSigned = document.OuterXml;
                // The key is the certificate's own private key; if it cannot be obtained, the
                // failure comes back through the catch as a returned message.
                RSA Key = cert.GetRSAPrivateKey();
                // Controls how whitespace is written out by OuterXml; it is set before signing so
                // the serialized result keeps the layout that was hashed.
                document.PreserveWhitespace = true;

                // GetXmlNode gets an empty namespace URI, so the path matches unqualified element
                // names. Example: nodeStart "/Hoso" and nodeKy "CKy_Dvi" give "/Hoso/CKy_Dvi",
                // which becomes "/HoSo:Hoso/HoSo:CKy_Dvi".
                XmlNode currentNode = GetXmlNode(document, "", (nodeStart + "/" + nodeKy));
                if (currentNode == null)
                {
                    // The holder is created with no namespace and appended as the last child of
                    // nodeStart. This lookup uses nodeStart as given, with no namespace manager;
                    // if it matches nothing, AppendChild throws into the catch.
                    currentNode = document.CreateNode(XmlNodeType.Element, nodeKy, null);
                    document.SelectSingleNode(nodeStart).AppendChild(currentNode);
                }

                // Create a SignedXml object.
                SignedXml signedXml = new SignedXml(document);

                // The same key signs here and is published below as RSAKeyValue in KeyInfo.
                signedXml.SigningKey = Key;

                // The Id set next lets the SignatureProperty below point back at this signature
                // through its Target "#" + sigId.
                Signature XMLSignature = signedXml.Signature;

                //Cần gán giá trị để nhận diện bản ghi ký
                XMLSignature.Id = sigId;


                // Create a reference to be signed.
                Reference reference = new Reference();
                //truong hop ky file xml rong
                reference.Uri = "";

                // Add an enveloped transformation to the reference.
                XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
                // The empty Uri selects the whole document. The enveloped transform removes this
                // Signature from the digest input, which is why the signature can be appended
                // inside the signed document afterwards.
                reference.AddTransform(env);

                // Add the reference to the SignedXml object.
                XMLSignature.SignedInfo.AddReference(reference);

                // Create a new KeyInfo object.
                KeyInfo keyInfo = new KeyInfo();

                // KeyInfo carries both the bare RSA public key and the certificate with its
                // subject name, so a verifier can use either one.
                keyInfo.AddClause(new RSAKeyValue(Key));

                // Create a new KeyInfoX509Data object.
                KeyInfoX509Data x509Data = new KeyInfoX509Data(cert);

                // Load the X509 data into the KeyInfoX509Data object.

                x509Data.AddSubjectName(cert.Subject);
                keyInfo.AddClause(x509Data);

                // Set the KeyInfo to the SignedXml object.
                XMLSignature.KeyInfo = keyInfo;

                // Created in no namespace and never inserted into the document tree; it travels
                // only inside the DataObject.
                signatureProperties = document.CreateElement("SignatureProperties");
                signatureProperties.SetAttribute("Id", sigIdProperty);

                // Tạo đối tượng data
                DataObject data = new DataObject();
                // Tạo Qualifying element
                var signingTime = document.CreateElement("SigningTime", "http://example.org/#signatureProperties");
                // The local clock is converted to UTC. T and Z are not custom format specifiers,
                // so both are copied literally into the text.
                signingTime.InnerText = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
                // Tạo SignatureProperty
                var signatureProperty = document.CreateElement("SignatureProperty");
                signatureProperty.SetAttribute("Target", ("#" + sigId));
                signatureProperty.AppendChild(signingTime);
                // Tạo SignatureProperties
                signatureProperties.AppendChild(signatureProperty);
                // Đưa dữ liệu vào Qualifying Property DataObject
                data.Data = signatureProperties.SelectNodes(".");

                // The object ends up inside the Signature element. The only reference is the whole
                // document with the Signature stripped, so this object is carried alongside the
                // signature rather than digested.
                XMLSignature.AddObject(data);

                // Compute the signature.
                signedXml.ComputeSignature();
                // Get the XML representation of the signature and save

                XmlElement xmlElement = signedXml.GetXml();
                // Appended after the signature is computed; on verification the enveloped
                // transform removes it again, so the digest matches what was hashed.
                currentNode.AppendChild(xmlElement);
                // Replaces the pre-signing snapshot, so on success the caller receives the signed
                // XML.
                xmlSigned = document.OuterXml;
                // An empty string is the success signal; any non-empty return is an error
                // description.
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Returns the message, the full exception text and whatever xmlSigned held; that
                // is the unsigned XML whenever the failure came before the append.
                return string.Format("Mess: {0}             Detail: {1}                      Content xml: {2}", ex.Message, ex.ToString(), xmlSigned);
            }

        }
        #endregion
        /// <summary>
        /// Prefixes every step of a simple XPath with HoSo, bound to the namespace URI in name. A
        /// relative path gets a prefix on its first step, then each "/" becomes "/HoSo:", so "A/B"
        /// turns into "HoSo:A/HoSo:B". Only plain child-step paths keep their meaning.
        /// </summary>
        private static XmlNode GetXmlNode(XmlDocument xDoc, string name, string xPath)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(xDoc.NameTable);
            ns.AddNamespace("HoSo", name);
            if (!xPath.StartsWith("/")) xPath = "HoSo:" + xPath;
            return xDoc.SelectSingleNode(xPath.Replace("/", "/HoSo:"), ns);
        }

        /// <summary>
        /// Builds a Hoso whose NoiDung holds fixed IVAN identity, unit data copied from
        /// thongTinToChuc with LoaiDoiTuong fixed at "1", and the filing header listing dsToKhai.
        /// Any exception, including a null thongTinToChuc, is logged and turns into a null return.
        /// </summary>
        public static byte[] GetHoSoIVAN(List<BaoHiemDienTuThongTinHoSoFileToKhai> dsToKhai, ThongTinToChuc thongTinToChuc)
        {
            try
            {
                //Tạo nội dung nghiệp vụ
                NoiDung noiDung = new NoiDung();
                // Tạo thông tin IVAN
                BaoHiemDienTuThongTinIVAN iVAN = new BaoHiemDienTuThongTinIVAN()
                {
                    MaIVAN = "00113",
                    TenIVAN = "Công ty cổ phần JALMEBEX Việt Nam",
                };
                // The IVAN code here also appears literally in the file name built by
                // TaoGiaoDichToKhai, so the two must be changed together.
                noiDung.ThongTinIVAN = iVAN;
                // Tạo thông tin đơn vị
                BaoHiemDienTuThongTinDonVi donVi = new BaoHiemDienTuThongTinDonVi()
                {
                    TenDoiTuong = thongTinToChuc.ten_to_chuc,
                    MaSoBHXH = thongTinToChuc.ma_don_vi,
                    LoaiDoiTuong = "1",
                    MaSoThue = thongTinToChuc.tax_code,
                    NguoiKy = thongTinToChuc.ten_nguoi_ky,
                    DienThoai = thongTinToChuc.dien_thoai,
                    CoQuanQuanLy = thongTinToChuc.ma_cqql
                };

                noiDung.ThongTinDonVi = donVi;
                // Tạo thông tin hô sơ
                var hoso = new BaoHiemDienTuThongTinHoSo
                {
                    TenThuTuc = thongTinToChuc.ten_thu_tuc,
                    MaThuTuc = thongTinToChuc.ma_thu_tuc,
                    KyKeKhai = thongTinToChuc.ky_ke_khai,
                    NgayLap = thongTinToChuc.ngay_lap,
                    SoLuongFile = thongTinToChuc.so_luong_file,
                    QuyTrinhISO = "",
                    ToKhais = dsToKhai
                };
                noiDung.ThongTinHoSo = hoso;
                // Tạo object hô sơ
                Hoso object_hoso = new Hoso();
                object_hoso.CKy_Dvi = "";
                object_hoso.NoiDung = noiDung;

                // Serialization is handled entirely by CompressFile.GenerateXML; anything it
                // throws lands in the catch below.
                string xml = CompressFile.GenerateXML(object_hoso);
                // Encoding.GetBytes never emits a byte order mark, so the bytes start directly
                // with the XML text.
                return Encoding.UTF8.GetBytes(xml);
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, "Loi ");
                return null;
            }
        }

        /// <summary>
        /// Field order is the contract with whatever splits this record, so positions must not
        /// move. The record holds key, two empty fields, procedure code, name, period, the literal
        /// "0000", file count, a file name built from the fixed IVAN code, key and ma_thu_tuc,
        /// user, org id and name, current time, ".xml", unit code, tax code, ma_cqql, email and
        /// group_staff_info.
        /// </summary>
        public static string TaoGiaoDichToKhai(ThongTinToChuc thongTinToChuc)
        {
            string noi_dung_giao_dich = string.Empty;
            // Concatenation turns a null field into empty text, leaving an empty slot rather than
            // throwing. DateTime.Now.ToString() follows the current culture, so the format of the
            // time field depends on machine settings.
            noi_dung_giao_dich += thongTinToChuc.key
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + thongTinToChuc.ma_thu_tuc
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + thongTinToChuc.ten_thu_tuc
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + thongTinToChuc.ky_ke_khai
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + "0000"
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + thongTinToChuc.so_luong_file
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + string.Format("{0}_{1}_{2}.xml", "00113", thongTinToChuc.key, thongTinToChuc.ma_thu_tuc)
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + thongTinToChuc.username
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + thongTinToChuc.to_chuc_id
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + thongTinToChuc.ten_to_chuc
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + DateTime.Now.ToString()
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + ".xml"
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + thongTinToChuc.ma_don_vi
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + thongTinToChuc.tax_code
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + thongTinToChuc.ma_cqql
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + thongTinToChuc.email
                                   + SPLIT_CONTENT_MESSAGE_CHAR
                                   + thongTinToChuc.group_staff_info;
            // The result has 19 fields and 18 separators, unless a value itself contains the
            // separator. Example: key "K1" and ma_thu_tuc "600" give the ninth field
            // "00113_K1_600.xml".
            return noi_dung_giao_dich;
        }
        #endregion
        /// <summary>
        /// Hàm tạo hồ sơ đăng ký lao động gửi Điện tử
        /// </summary>
        /// <param name="dsToKhai">Danh sách đơn</param>
        /// <param name="noiDungDKLD">Hồ sơ đăng ký lao động</param>
        /// <returns></returns>
        public static byte[] GetHoSoDKLD(List<FileToKhai> dsToKhai, NoiDungDKLD noiDungDKLD)
        {
            // Copies every field of noiDungDKLD into a NoiDungDK that lists dsToKhai, wraps it in
            // a HosoDKLD with an empty CKy_Dvi, and serializes it the same way as GetHoSoIVAN.
            try
            {
                NoiDungDK noiDung = new NoiDungDK
                {
                    TenCoQuan = noiDungDKLD.TenCoQuan,
                    MaCoQuan = noiDungDKLD.MaCoQuan,
                    LoaiDoiTuong = noiDungDKLD.LoaiDoiTuong,
                    TenDoiTuong = noiDungDKLD.TenDoiTuong,
                    MaSoThue = noiDungDKLD.MaSoThue,
                    MaSoBHXH = noiDungDKLD.MaSoBHXH,
                    DienThoai = noiDungDKLD.DienThoai,
                    Email = noiDungDKLD.Email,
                    NguoiLienHe = noiDungDKLD.NguoiLienHe,
                    DiaChi = noiDungDKLD.DiaChi,
                    DiaChiLienHe = noiDungDKLD.DiaChiLienHe,
                    DienThoaiLienHe = noiDungDKLD.DienThoaiLienHe,
                    NgayLap = noiDungDKLD.NgayLap,
                    NgayDangKy = noiDungDKLD.NgayDangKy,
                    MaIVan = noiDungDKLD.MaIVan,
                    TenIVan = noiDungDKLD.TenIVan,
                    PTNhanKetQua = noiDungDKLD.PTNhanKetQua,
                    ToKhais = dsToKhai
                };
                HosoDKLD object_hoso = new HosoDKLD();
                object_hoso.CKy_Dvi = "";
                object_hoso.NoiDung = noiDung;
                string xml = CompressFile.GenerateXML(object_hoso);
                // This is a plain text replace, so every occurrence of HosoDKLD changes, including
                // any inside field values, not just the element names written by the serializer.
                xml = xml.Replace("HosoDKLD", "Hoso");
                return Encoding.UTF8.GetBytes(xml);
            }
            catch (Exception ex)
            {
                // Same failure contract as GetHoSoIVAN: the error is logged and null is returned.
                ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, "Loi ");
                return null;
            }
        }

    }
}
