namespace softoken_signing.IVAN
{
    public class ResourceConfig
    {
        /// <summary>
        /// Đối tượng Office của chữ ký gói: {0} là Id chữ ký, {1} là thuật toán băm của manifest
        /// </summary>
        public static string OfficeObject =
            "<Object xmlns=\"http://www.w3.org/2000/09/xmldsig#\">" +
            "<SignatureProperties>" +
            "<SignatureProperty Id=\"idOfficeV1Details\" Target=\"#{0}\">" +
            "<SignatureInfoV1 xmlns=\"http://schemas.microsoft.com/office/2006/digsig\">" +
            "<ManifestHashAlgorithm>{1}</ManifestHashAlgorithm>" +
            "</SignatureInfoV1>" +
            "</SignatureProperty>" +
            "</SignatureProperties>" +
            "</Object>";
    }
}
