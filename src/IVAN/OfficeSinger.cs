/*
 * Signs an Open Packaging Conventions file in place with System.IO.Packaging's digital signature
 * manager. SignOfficeDocument opens the package at path and passes it to SignPackage. SignPackage
 * walks from the package's officeDocument relationships through AddSignableItems, collecting every
 * reachable internal part and every relationship it passes. It signs them together with an extra
 * Office object built by CreateOfficeObject. While signing runs, a Windows Forms timer increments
 * the static count, and the sign date is copied into a SystemTime value before and after. Because
 * the fields are static, concurrent calls share count and the timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace softoken_signing.IVAN
{
    public class OfficeSinger
    {
        #region Member variables
        /// <summary>
        /// Names SHA-256 by its XML Encryption URI; it serves both as the manager's hash algorithm
        /// and as the second placeholder in the Office object template.
        /// </summary>
        private const string ManifestHashAlgorithm = "http://www.w3.org/2001/04/xmlenc#sha256";
        /// <summary>
        /// Id given to the Office DataObject; the extra Reference in SignPackage points at "#" plus
        /// this value, so the two must stay equal.
        /// </summary>
        private const string OfficeObjectID = "idOfficeObject";
        /// <summary>
        /// Targets of this relationship type are the roots from which signable parts are collected;
        /// a package without it gets no parts signed.
        /// </summary>
        private const string RT_OfficeDocument =
            "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
        /// <summary>
        /// Passed as the signature Id to the manager and as the first placeholder of the Office
        /// object template.
        /// </summary>
        private const string SignatureID = "idPackageSignature";

        /// <summary>
        /// Reset to zero at the start of each SignOfficeDocument call and incremented only by
        /// timerCounter_Tick.
        /// </summary>
        public static int count;
        public static DateTime currentDateTime;
        /// <summary>
        /// File log đường dẫn log lỗi
        /// </summary>
        public static string fileLog = "vBHXH_ErrorLog.txt";
        public static bool KyGiaLap = false;
        public static string Title = "Danh sách chứng thư số";
        /// <summary>
        /// Shared across calls; each SignOfficeDocument call replaces it and disposes it in its
        /// finally block.
        /// </summary>
        private static System.Windows.Forms.Timer timerCounter;

        #endregion
        #region SystemTime
        /// <summary>
        /// Holds a calendar date and time in 16-bit fields filled from a DateTime; DayOfWeek holds
        /// the enum value, with 0 for Sunday.
        /// </summary>
        public struct SystemTime
        {
            public ushort Year;
            public ushort Month;
            public ushort DayOfWeek;
            public ushort Day;
            public ushort Hour;
            public ushort Minute;
            public ushort Second;
            public ushort Millisecond;
        };
        #endregion

        #region Method

        /// <summary>
        /// Method Ký tài liệu Office
        /// </summary>
        /// <param name="path"></param>
        /// <param name="certificate"></param>
        /// <param name="signDate"></param>
        /// <returns></returns>
        public static bool SignOfficeDocument(string path, X509Certificate2 certificate, DateTime signDate)
        {
            //Thêm timer để lấy thời gian tạo máy ảo
            count = 0;
            // A Windows Forms timer raises Tick on the thread that runs the message loop, so count
            // only advances when that loop gets to process messages.
            timerCounter = new System.Windows.Forms.Timer();
            timerCounter.Interval = 1;
            timerCounter.Tick += timerCounter_Tick;
            timerCounter.Enabled = true;
            bool result;
            var st = new SystemTime();

            DateTime dateTime = signDate;
            // Every DateTime component fits in a ushort, so these casts never truncate.
            st.Year = (ushort)dateTime.Year;
            st.Month = (ushort)dateTime.Month;
            st.DayOfWeek = (ushort)dateTime.DayOfWeek;
            st.Day = (ushort)dateTime.Day;
            st.Hour = (ushort)dateTime.Hour;
            st.Minute = (ushort)dateTime.Minute;
            st.Second = (ushort)dateTime.Second;
            st.Millisecond = (ushort)dateTime.Millisecond;

            DateTime sysTime = signDate;

            try
            {
                timerCounter.Start();

                // Package.Open with only a path opens or creates the file for read/write without
                // sharing, and the signature is saved back into that same file.
                using (Package package = Package.Open(path))
                {
                    SignPackage(package, certificate);
                }

                // Any failure, from opening through signing, is logged and reported as false; the
                // exception is not rethrown.
                result = true;

            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(fileLog, ex.Message, ex.StackTrace, "Loi ");
                result = false;
            }
            finally
            {
                // Runs on every path, so the timer is stopped and released whether signing
                // succeeded or not.
                timerCounter.Enabled = false;
                timerCounter.Dispose();
                sysTime.AddMilliseconds(count);

                st.Year = (ushort)sysTime.Year;
                st.Month = (ushort)sysTime.Month;
                st.DayOfWeek = (ushort)sysTime.DayOfWeek;
                st.Day = (ushort)sysTime.Day;
                st.Hour = (ushort)sysTime.Hour;
                st.Minute = (ushort)sysTime.Minute;
                st.Second = (ushort)sysTime.Second;
                st.Millisecond = (ushort)currentDateTime.Millisecond;
            }

            return result;
        }

        /// <summary>
        /// Method Ký package Office
        /// </summary>
        /// <param name="package"></param>
        /// <param name="cert"></param>
        /// <returns></returns>
        private static bool SignPackage(Package package, X509Certificate2 cert)
        {

            bool isSignPass = false;
            List<Uri> partsToSign = new List<Uri>();
            List<PackageRelationshipSelector> relationshipsToSign = new List<PackageRelationshipSelector>();
            List<Uri> relationshipPartsToSign = new List<Uri>();

            // Each top-level officeDocument relationship starts a depth-first walk; that
            // package-level relationship is itself signed by Id.
            foreach (System.IO.Packaging.PackageRelationship relationship in package.GetRelationshipsByType(RT_OfficeDocument))
            {
                AddSignableItems(relationship, partsToSign, relationshipsToSign);
            }
            PackageDigitalSignatureManager Psm = new PackageDigitalSignatureManager(package);
            // The certificate is embedded in the signature part, so a verifier can find it without
            // anything else.
            Psm.CertificateOption = CertificateEmbeddingOption.InSignaturePart;
            // The signing-time format uses the W3C date-time pattern that the packaging API
            // accepts.
            Psm.TimeFormat = "YYYY-MM-DDThh:mm:ssTZD";

            string packageSignatureID = SignatureID;
            string manifestHashAlgorithm = ManifestHashAlgorithm;
            Psm.HashAlgorithm = manifestHashAlgorithm;
            // Built with the same signature Id and hash algorithm URI the manager is given, so the
            // Office object and the package signature agree.
            DataObject officeObject = CreateOfficeObject(packageSignatureID, manifestHashAlgorithm);
            Reference officeObjectReference = new Reference("#" + OfficeObjectID);

            Psm.Sign(partsToSign, cert, relationshipsToSign, SignatureID, new DataObject[] { officeObject }, new Reference[] { officeObjectReference });
            package.Close();
            return isSignPass;
        }

        /// <summary>
        /// CreateOfficeObject
        /// </summary>
        /// <param name="SignatureID"></param>
        /// <param name="ManifestHashAlgorithm"></param>
        /// <returns></returns>
        private static DataObject CreateOfficeObject(string SignatureID, string ManifestHashAlgorithm)
        {
            XmlDocument officeObjectDocument = new XmlDocument();
            // ResourceConfig.OfficeObject is a format template: {0} receives the signature Id and
            // {1} the hash URI. Any other braces in it must be doubled, or string.Format throws.
            officeObjectDocument.LoadXml(string.Format(ResourceConfig.OfficeObject, SignatureID, ManifestHashAlgorithm));
            DataObject officeObject = new DataObject();
            officeObject.LoadXml(officeObjectDocument.DocumentElement);
            // Set after LoadXml, so the Id always equals OfficeObjectID whatever the template
            // contains.
            officeObject.Id = OfficeObjectID;

            return officeObject;
        }

        /// <summary>
        /// AddSignableItems
        /// </summary>
        /// <param name="relationship"></param>
        /// <param name="partsToSign"></param>
        /// <param name="relationshipsToSign"></param>
        private static void AddSignableItems(PackageRelationship relationship, List<Uri> partsToSign,
            List<PackageRelationshipSelector> relationshipsToSign)
        {
            // Every relationship visited gets a selector by Id, including those that point outside
            // the package.
            System.IO.Packaging.PackageRelationshipSelector selectorOne =
                new System.IO.Packaging.PackageRelationshipSelector(
                    relationship.SourceUri,
                    System.IO.Packaging.PackageRelationshipSelectorType.Id,
                    relationship.Id);

            relationshipsToSign.Add(selectorOne);

            // External targets are not parts of the package, so only internal targets are resolved
            // and walked.
            if (relationship.TargetMode == System.IO.Packaging.TargetMode.Internal)
            {
                // The target is resolved against the relationship's source: source
                // /word/document.xml with target styles.xml gives /word/styles.xml. GetPart throws
                // if no such part exists.
                System.IO.Packaging.PackagePart part =
                    relationship.Package.GetPart(
                    System.IO.Packaging.PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri));
                // The Contains check keeps cycles and shared targets from being added or walked
                // twice, while each distinct relationship reaching them still gets its own
                // selector.
                if (!partsToSign.Contains(part.Uri))
                {
                    partsToSign.Add(part.Uri);
                    foreach (System.IO.Packaging.PackageRelationship childRelationship in part.GetRelationships())
                    {
                        AddSignableItems(childRelationship, partsToSign, relationshipsToSign);
                    }
                }
            }
        }


        /// <summary>
        /// Hàm tick cho bộ đếm
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void timerCounter_Tick(object sender, EventArgs e)
        {
            // Called only through the Windows Forms timer, on the thread running its message loop.
            count++;
        }
        #endregion
    }
}
