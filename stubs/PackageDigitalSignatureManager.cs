// Stand-in (stub) for the .NET Framework's PackageDigitalSignatureManager and PackageRelationshipSelector,
// which Mono does not implement (their constructors throw NotImplementedException). Compiled into softoken_signing only off Windows; on
// Windows the framework's own class is used. Only the members OfficeSinger calls. Sign writes a real package
// signature laid out as ECMA-376 Part 2 (Open Packaging Conventions, digital signatures): an origin part,
// an XML signature part, and in it an XML-DSig Signature over a manifest of the signed parts.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace System.IO.Packaging
{
    public class PackageDigitalSignatureManager
    {
        const string RelsNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        const string OriginRelType = RelsNs + "/digital-signature/origin";
        const string SignatureRelType = RelsNs + "/digital-signature/signature";
        const string OpcSigNs = "http://schemas.openxmlformats.org/package/2006/digital-signature";
        const string RelationshipTransform = "http://schemas.openxmlformats.org/package/2006/RelationshipTransform";
        const string RelsContentType = "application/vnd.openxmlformats-package.relationships+xml";
        const string PackageObjectId = "idPackageObject";

        readonly Package package;

        public PackageDigitalSignatureManager(Package package)
        {
            this.package = package;
        }

        public CertificateEmbeddingOption CertificateOption { get; set; }

        public string TimeFormat { get; set; }

        public string HashAlgorithm { get; set; } = SignedXml.XmlDsigSHA256Url;

        /// <summary>
        /// Returns nothing, unlike the framework's Sign, which returns the PackageDigitalSignature
        /// it added; here the result can only be read back from the package.
        /// </summary>
        public void Sign(IEnumerable<Uri> parts, X509Certificate certificate, IEnumerable<PackageRelationshipSelector> relationshipSelectors,
            string signatureId, IEnumerable<DataObject> signatureObjects, IEnumerable<Reference> objectReferences)
        {
            var cert = new X509Certificate2(certificate);
            var doc = new XmlDocument();

            // Manifest: một Reference cho mỗi part và mỗi part quan hệ được ký
            XmlElement manifest = doc.CreateElement("Manifest", SignedXml.XmlDsigNamespaceUrl);
            foreach (Uri uri in parts)
            {
                PackagePart part = package.GetPart(uri);
                using (Stream s = part.GetStream(FileMode.Open, FileAccess.Read))
                    manifest.AppendChild(ManifestReference(doc, uri + "?ContentType=" + part.ContentType, s, null));
            }
            foreach (var group in relationshipSelectors.GroupBy(r => r.SourceUri))
            {
                var ids = group.Select(r => r.SelectionCriteria).ToList();
                PackageRelationshipCollection all = group.Key.OriginalString == "/" ? package.GetRelationships() : package.GetPart(group.Key).GetRelationships();
                var selected = all.Where(r => ids.Contains(r.Id)).OrderBy(r => r.Id, StringComparer.Ordinal);
                using (var s = new MemoryStream(RelationshipsXml(selected)))
                    manifest.AppendChild(ManifestReference(doc, PackUriHelper.GetRelationshipPartUri(group.Key) + "?ContentType=" + RelsContentType, s, group));
            }

            // SignatureTime theo TimeFormat
            XmlElement properties = doc.CreateElement("SignatureProperties", SignedXml.XmlDsigNamespaceUrl);
            XmlElement property = (XmlElement)properties.AppendChild(doc.CreateElement("SignatureProperty", SignedXml.XmlDsigNamespaceUrl));
            property.SetAttribute("Id", "idSignatureTime");
            property.SetAttribute("Target", "#" + signatureId);
            XmlElement time = (XmlElement)property.AppendChild(doc.CreateElement("mdssi", "SignatureTime", OpcSigNs));
            time.AppendChild(doc.CreateElement("mdssi", "Format", OpcSigNs)).InnerText = TimeFormat;
            string netFormat = TimeFormat.Replace("YYYY", "yyyy").Replace("DD", "dd").Replace("hh", "HH").Replace("TZD", "zzz");
            time.AppendChild(doc.CreateElement("mdssi", "Value", OpcSigNs)).InnerText = DateTime.Now.ToString(netFormat);

            var packageObject = new DataObject { Id = PackageObjectId };
            doc.AppendChild(doc.CreateElement("Object", SignedXml.XmlDsigNamespaceUrl));
            doc.DocumentElement.AppendChild(manifest);
            doc.DocumentElement.AppendChild(properties);
            packageObject.Data = doc.DocumentElement.ChildNodes;

            var signedXml = new SignedXml(doc) { SigningKey = cert.PrivateKey };
            signedXml.Signature.Id = signatureId;
            signedXml.AddObject(packageObject);
            signedXml.AddReference(new Reference("#" + PackageObjectId) { Type = "http://www.w3.org/2000/09/xmldsig#Object", DigestMethod = HashAlgorithm });
            foreach (DataObject o in signatureObjects)
                signedXml.AddObject(o);
            foreach (Reference r in objectReferences)
                signedXml.AddReference(r);
            // Only InSignaturePart embeds the certificate, as X509Data in the signature's KeyInfo.
            // The framework class writes the certificate to a separate package part for
            // InCertificatePart. This class writes the certificate nowhere for that option or for
            // NotEmbedded.
            if (CertificateOption == CertificateEmbeddingOption.InSignaturePart)
            {
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            }
            signedXml.ComputeSignature();

            // Part gốc và part chữ ký XML, nối với nhau bằng quan hệ
            var originUri = new Uri("/package/services/digital-signature/origin.psdor", UriKind.Relative);
            PackagePart origin;
            if (package.PartExists(originUri))
                origin = package.GetPart(originUri);
            else
            {
                origin = package.CreatePart(originUri, "application/vnd.openxmlformats-package.digital-signature-origin");
                package.CreateRelationship(originUri, TargetMode.Internal, OriginRelType);
            }
            var signatureUri = new Uri("/package/services/digital-signature/xml-signature/" + Guid.NewGuid().ToString("N") + ".psdsxs", UriKind.Relative);
            PackagePart signaturePart = package.CreatePart(signatureUri, "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
            origin.CreateRelationship(signatureUri, TargetMode.Internal, SignatureRelType);
            using (Stream s = signaturePart.GetStream(FileMode.Create, FileAccess.Write))
            using (var writer = XmlWriter.Create(s))
                signedXml.GetXml().WriteTo(writer);
        }

        // Reference của manifest: băm nội dung theo HashAlgorithm; part quan hệ kèm RelationshipTransform theo SourceId (bộ chọn theo Id)
        XmlElement ManifestReference(XmlDocument doc, string uri, Stream content, IEnumerable<PackageRelationshipSelector> selectors)
        {
            XmlElement reference = doc.CreateElement("Reference", SignedXml.XmlDsigNamespaceUrl);
            reference.SetAttribute("URI", uri);
            if (selectors != null)
            {
                XmlElement transforms = (XmlElement)reference.AppendChild(doc.CreateElement("Transforms", SignedXml.XmlDsigNamespaceUrl));
                XmlElement transform = (XmlElement)transforms.AppendChild(doc.CreateElement("Transform", SignedXml.XmlDsigNamespaceUrl));
                transform.SetAttribute("Algorithm", RelationshipTransform);
                foreach (PackageRelationshipSelector selector in selectors)
                {
                    ((XmlElement)transform.AppendChild(doc.CreateElement("mdssi", "RelationshipReference", OpcSigNs)))
                        .SetAttribute("SourceId", selector.SelectionCriteria);
                }
                ((XmlElement)transforms.AppendChild(doc.CreateElement("Transform", SignedXml.XmlDsigNamespaceUrl)))
                    .SetAttribute("Algorithm", SignedXml.XmlDsigC14NTransformUrl);
            }
            ((XmlElement)reference.AppendChild(doc.CreateElement("DigestMethod", SignedXml.XmlDsigNamespaceUrl)))
                .SetAttribute("Algorithm", HashAlgorithm);
            using (var hash = (System.Security.Cryptography.HashAlgorithm)CryptoConfig.CreateFromName(HashAlgorithm))
                reference.AppendChild(doc.CreateElement("DigestValue", SignedXml.XmlDsigNamespaceUrl)).InnerText = Convert.ToBase64String(hash.ComputeHash(content));
            return reference;
        }

        // Dạng chuẩn (C14N) của các quan hệ được chọn, như RelationshipTransform cho ra
        static byte[] RelationshipsXml(IEnumerable<PackageRelationship> relationships)
        {
            var doc = new XmlDocument();
            XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("Relationships", RelsNs));
            foreach (PackageRelationship r in relationships)
            {
                XmlElement e = (XmlElement)root.AppendChild(doc.CreateElement("Relationship", RelsNs));
                e.SetAttribute("Id", r.Id);
                e.SetAttribute("Target", r.TargetUri.OriginalString);
                e.SetAttribute("TargetMode", r.TargetMode.ToString());
                e.SetAttribute("Type", r.RelationshipType);
            }
            var c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(doc);
            return ((MemoryStream)c14n.GetOutput(typeof(Stream))).ToArray();
        }
    }

    public class PackageRelationshipSelector
    {
        /// <summary>
        /// selectorType is ignored and not kept, unlike the framework class, which stores it as
        /// SelectorType. Sign here always matches SelectionCriteria against relationship Ids, so a
        /// selector meant to select by relationship type is still compared with Ids.
        /// </summary>
        public PackageRelationshipSelector(Uri sourceUri, PackageRelationshipSelectorType selectorType, string selectionCriteria)
        {
            SourceUri = sourceUri;
            SelectionCriteria = selectionCriteria;
        }

        public Uri SourceUri { get; }

        public string SelectionCriteria { get; }
    }
}
