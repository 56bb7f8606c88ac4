/*
 * Declares data classes for XML payloads and related flat records. Hoso nests NoiDung, which holds
 * three sections: ThongTinIVAN, ThongTinDonVi, and ThongTinHoSo with its list of FileToKhai
 * entries. HosoDKLD follows the same pattern with a single flat NoiDungDK. The XmlSerializer
 * attributes on these nested classes fix element names, order and null handling, which shapes what
 * CompressFile.GenerateXML writes and what Deserializer reads. FileHSo, ThongTinToChuc,
 * ChungTuDinhKem and XmlToKhai are plain property bags with no serialization attributes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace softoken_signing.IVAN
{
    /// <summary>
    /// XmlSerializer uses the class name for the root element, so a serialized instance starts with
    /// &lt;Hoso&gt;.
    /// </summary>
    public class Hoso
    {
        /// <summary>
        /// NoiDung is a public field rather than a property, but XmlSerializer serializes public
        /// fields too, so it still appears as the &lt;NoiDung&gt; element. The constructor fills
        /// it, so callers can set nested values without a null check.
        /// </summary>
        public NoiDung NoiDung;
        public Hoso()
        {
            this.NoiDung = new NoiDung();
        }

        public string CKy_Dvi { get; set; }
    }

    public class NoiDung
    {
        /// <summary>
        /// Creates all three sections up front, so serializing a fresh object writes empty section
        /// elements instead of leaving them out.
        /// </summary>
        public NoiDung()
        {
            this.ThongTinHoSo = new BaoHiemDienTuThongTinHoSo();
            this.ThongTinDonVi = new BaoHiemDienTuThongTinDonVi();
            this.ThongTinIVAN = new BaoHiemDienTuThongTinIVAN();
        }

        public BaoHiemDienTuThongTinIVAN ThongTinIVAN { get; set; }

        public BaoHiemDienTuThongTinDonVi ThongTinDonVi { get; set; }

        public BaoHiemDienTuThongTinHoSo ThongTinHoSo { get; set; }

        /// <summary>
        /// No attribute marks id, so it is written as an &lt;id&gt; child element, not as an XML
        /// attribute.
        /// </summary>
        public string id { get; set; }
    }

    public class BaoHiemDienTuThongTinIVAN
    {
        /// <summary>
        /// IsNullable = true makes a null MaIVAN appear as an empty element marked xsi:nil="true".
        /// The IsNullable = false members are left out entirely when null.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = true)]
        public string MaIVAN { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string TenIVAN { get; set; }
    }

    public class BaoHiemDienTuThongTinDonVi
    {
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string TenDoiTuong { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string MaSoBHXH { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string LoaiDoiTuong { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string MaSoThue { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string NguoiKy { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string DienThoai { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string CoQuanQuanLy { get; set; }
    }

    /// <summary>
    /// Once Order is set on one member, XmlSerializer requires it on every serialized member of the
    /// class, so a new property here needs its own Order. The values only need to increase, which
    /// is why ToKhais can use 11 after 5.
    /// </summary>
    public class BaoHiemDienTuThongTinHoSo
    {
        public BaoHiemDienTuThongTinHoSo()
        {
            // The list starts empty so entries can be added without a null check. An empty list
            // still produces an empty <ToKhais /> element.
            this.toKhaisField = new System.Collections.Generic.List<BaoHiemDienTuThongTinHoSoFileToKhai>();
        }

        [System.Xml.Serialization.XmlElement(Order = 0)]
        public string TenThuTuc { get; set; }

        [System.Xml.Serialization.XmlElement(Order = 1)]
        public string MaThuTuc { get; set; }

        [System.Xml.Serialization.XmlElement(Order = 2)]
        public string KyKeKhai { get; set; }

        [System.Xml.Serialization.XmlElement(Order = 3)]
        public string NgayLap { get; set; }

        [System.Xml.Serialization.XmlElement(Order = 4)]
        public string SoLuongFile { get; set; }

        [System.Xml.Serialization.XmlElement(Order = 5)]
        public string QuyTrinhISO { get; set; }

        private System.Collections.Generic.List<BaoHiemDienTuThongTinHoSoFileToKhai> toKhaisField;

        /// <summary>
        /// Serialized as a &lt;ToKhais&gt; wrapper holding one &lt;FileToKhai&gt; element per item.
        /// For example, two files give
        /// &lt;ToKhais&gt;&lt;FileToKhai&gt;…&lt;/FileToKhai&gt;&lt;FileToKhai&gt;…&lt;/FileToKhai&gt;&lt;/ToKhais&gt;.
        /// </summary>
        [System.Xml.Serialization.XmlArray(Order = 11)]
        [System.Xml.Serialization.XmlArrayItem("FileToKhai", IsNullable = false)]
        public System.Collections.Generic.List<BaoHiemDienTuThongTinHoSoFileToKhai> ToKhais
        {
            get
            {
                return this.toKhaisField;
            }
            set
            {
                this.toKhaisField = value;
            }
        }
    }

    /// <summary>
    /// Every member is a string, including DoDaiFile, so the serializer does no numeric check on a
    /// length value.
    /// </summary>
    public class BaoHiemDienTuThongTinHoSoFileToKhai
    {
        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string MaToKhai { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string MoTaToKhai { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string TenFile { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string LoaiFile { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string DoDaiFile { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(IsNullable = false)]
        public string NoiDungFile { get; set; }
    }

    /// <summary>
    /// Flat record with no serialization attributes, so any XmlSerializer output would use the
    /// property names unchanged as element names.
    /// </summary>
    public class FileHSo
    {
        public string id { get; set; }
        public string so_ho_so { get; set; }
        public string so_ho_so_bs { get; set; }
        public string ma_quy_trinh { get; set; }
        public string ten_quy_trinh { get; set; }
        public string ky_ke_khai { get; set; }
        public string phuong_an { get; set; }
        public int so_luong_file { get; set; }
        public string ten_file_ho_so { get; set; }
        public string ma_giao_dich { get; set; }
        public string user_name { get; set; }
        public string ma_don_vi { get; set; }
        public string ma_so_thue { get; set; }
        public string ma_co_quan_ql { get; set; }
        public string to_chuc_id { get; set; }
        public string ten_to_chuc { get; set; }
        public string thoi_gian_gui_ivan { get; set; }
        public string ma_loi { get; set; }
        public string ten_loi { get; set; }
        public string duong_dan_file_nop { get; set; }
        public string duong_dan_file_ket_qua_gd { get; set; }
        public string da_ky { get; set; }
        public string da_gui { get; set; }
        public string thoi_gian_gui_bhxh { get; set; }
        public string so_lan_gui { get; set; }
        public string loai_file { get; set; }
        public string email_nkk { get; set; }
        public string add_info_1 { get; set; }
        public string add_info_2 { get; set; }
        public string add_info_3 { get; set; }
        public string add_info_4 { get; set; }
        public string add_info_5 { get; set; }
    }

    /// <summary>
    /// Flat record of strings only. so_luong_file is text here, unlike FileHSo.so_luong_file, which
    /// is an int, so copying between the two needs a parse or ToString.
    /// </summary>
    public class ThongTinToChuc
    {
        public string ten_to_chuc { get; set; }
        public string ma_don_vi { get; set; }
        public string loai_doi_tuong { get; set; }
        public string tax_code { get; set; }
        public string ten_nguoi_ky { get; set; }
        public string dien_thoai { get; set; }
        public string ngay_lap { get; set; }
        public string so_luong_file { get; set; }
        public string ma_cqql { get; set; }
        public string ma_thu_tuc { get; set; }
        public string ten_thu_tuc { get; set; }
        public string ky_ke_khai { get; set; }
        public string key { get; set; }
        public string node_ky { get; set; }
        public string node_start { get; set; }
        public string to_chuc_id { get; set; }
        public string email { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string group_staff_info { get; set; }
    }

    /// <summary>
    /// All members are virtual, so a derived class can override any of them. BaseUrl, Resource,
    /// Token and DuongDan line up with the uri, resource, token and path arguments of
    /// RestSharpAPI.CallAPIUsingRestSharp.
    /// </summary>
    public class ChungTuDinhKem
    {
        public virtual string BaseUrl { get; set; }
        public virtual string Resource { get; set; }
        public virtual string MaToKhai { get; set; }
        public virtual string TenToKhai{ get; set; }
        public virtual string Token { get; set; }
        public virtual string DuongDan { get; set; }
        public virtual string MaSoThue { get; set; }
        public virtual string TenCongTy { get; set; }
        
        public virtual string LoaiFile { get; set; }
    }
    /// <summary>
    /// Uses the same virtual pattern as ChungTuDinhKem, adding DataFile and NodeSign and dropping
    /// MaSoThue and TenCongTy.
    /// </summary>
    public class XmlToKhai
    {
        public virtual string BaseUrl { get; set; }
        public virtual string Resource { get; set; }
        public virtual string Token { get; set; }
        public virtual string DuongDan { get; set; }
        public virtual string DataFile { get; set; }
        public virtual string LoaiFile { get; set; }
        public virtual string MaToKhai { get; set; }
        public virtual string TenToKhai { get; set; }
        public virtual string NodeSign { get; set; }
    }

    /// <summary>
    /// The constructor creates NoiDung, but NoiDung.ToKhais stays null until it is set, and a null
    /// list is left out of the XML entirely.
    /// </summary>
    public class HosoDKLD
    {
        public HosoDKLD()
        {
            this.NoiDung = new NoiDungDK();
        }

        public NoiDungDK NoiDung { get; set; }
        /// <summary>
        /// Xsd and Xsi are written as plain attributes named xsd and xsi on the root, not as xmlns
        /// namespace declarations. Null values are omitted.
        /// </summary>
        [XmlAttribute("xsd")]
        public string Xsd { get; set; }
        [XmlAttribute("xsi")]
        public string Xsi { get; set; }
        public string CKy_Dvi { get; set; }
    }

    /// <summary>
    /// Nội dung hồ sơ đăng ký lao động (phần NoiDung của HosoDKLD)
    /// </summary>
    public class NoiDungDK
    {
        public string TenCoQuan { get; set; }
        public string MaCoQuan { get; set; }
        public string LoaiDoiTuong { get; set; }
        public string TenDoiTuong { get; set; }
        public string MaSoThue { get; set; }
        public string MaSoBHXH { get; set; }
        public string DienThoai { get; set; }
        public string Email { get; set; }
        public string NguoiLienHe { get; set; }
        public string DiaChi { get; set; }
        public string DiaChiLienHe { get; set; }
        public string DienThoaiLienHe { get; set; }
        public string NgayLap { get; set; }
        public string NgayDangKy { get; set; }
        public string MaIVan { get; set; }
        public string TenIVan { get; set; }
        public string PTNhanKetQua { get; set; }

        /// <summary>
        /// Without an XmlArray attribute, the wrapper element takes the property name, giving
        /// &lt;ToKhais&gt;&lt;FileToKhai&gt;…&lt;/FileToKhai&gt;&lt;/ToKhais&gt;, the same shape as
        /// BaoHiemDienTuThongTinHoSo.ToKhais.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem("FileToKhai", IsNullable = false)]
        public List<FileToKhai> ToKhais { get; set; }
    }

    /// <summary>
    /// Thông tin đăng ký lao động nhận từ phần tong.xml (JSON)
    /// </summary>
    public class NoiDungDKLD : NoiDungDK
    {
        /// <summary>
        /// An instance passed to CompressFile.GenerateXML is serialized by its runtime type. In
        /// that case node_ky, node_start and noidung are written as well, and the root element
        /// becomes &lt;NoiDungDKLD&gt;.
        /// </summary>
        public string node_ky { get; set; }
        public string node_start { get; set; }
        public string noidung { get; set; }
    }

    /// <summary>
    /// Has the same six members as BaoHiemDienTuThongTinHoSoFileToKhai but without IsNullable
    /// markers. By default, null strings are omitted as well, so both classes serialize to the same
    /// element names.
    /// </summary>
    public class FileToKhai
    {
        public string MaToKhai { get; set; }
        public string MoTaToKhai { get; set; }
        public string TenFile { get; set; }
        public string LoaiFile { get; set; }
        public string DoDaiFile { get; set; }
        public string NoiDungFile { get; set; }
    }
}
