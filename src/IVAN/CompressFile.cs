/*
 * Wraps GZip compression and XmlSerializer in static helpers. Compress and Decompress stream a
 * file on disk through a 4096-byte buffer into a sibling file and return the new file's full path,
 * or null on any exception. Compressbyte and Decompressbyte do the same work in memory and let
 * exceptions reach the caller. GenerateXML and Deserializer turn objects into XML text and back,
 * with the nested Utf8StringWriter making the output declare UTF-8. The methods share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace softoken_signing.IVAN
{
    public class CompressFile
    {
        /// <summary>
        /// Writes fi's content gzip-compressed to fi's full path plus ".gz" and returns that path;
        /// for example, C:\a\hs.xml gives C:\a\hs.xml.gz, and any existing file there is
        /// overwritten. Hidden files and files whose extension is already ".gz" yield null, as does
        /// any I/O exception.
        /// </summary>
        public static string Compress(FileInfo fi)
        {
            string text;
            try
            {
                using (FileStream originalFileStream = fi.OpenRead())
                {
                    // The extension comparison is case-sensitive, so a file ending in ".GZ" passes
                    // this test and is compressed again.
                    if ((File.GetAttributes(fi.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden & fi.Extension != ".gz")
                    {
                        using (FileStream compressedFileStream = File.Create(fi.FullName + ".gz"))
                        {
                            using (GZipStream compressionStream = new GZipStream(compressedFileStream, CompressionMode.Compress))
                            {
                                byte[] buffer = new byte[4096];
                                int num;
                                while ((num = originalFileStream.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    compressionStream.Write(buffer, 0, num);
                                }
                                text = compressedFileStream.Name;
                                // The path is returned from inside the using blocks. The GZip and
                                // file streams are disposed on the way out, which writes the gzip
                                // trailer before the caller can open the file.
                                return text;
                            }
                        }
                    }
                }
                text = null;
            }
            catch (Exception)
            {
                text = null;
            }
            return text;
        }
        /// <summary>
        /// Reverses Compress by stripping the last extension from the path, so hs.xml.gz becomes
        /// hs.xml. It creates or overwrites that file with the decompressed bytes and returns its
        /// path, or null on any exception.
        /// </summary>
        public static string Decompress(FileInfo fi)
        {
            string text;
            try
            {
                using (FileStream originalFileStream = fi.OpenRead())
                {
                    string currentFileName = fi.FullName;
                    string newFileName = currentFileName.Remove(currentFileName.Length - fi.Extension.Length);
                    using (FileStream decompressedFileStream = File.Create(newFileName))
                    {
                        using (GZipStream decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
                        {
                            byte[] buffer = new byte[4096];
                            int num;
                            while ((num = decompressionStream.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                decompressedFileStream.Write(buffer, 0, num);
                            }
                            text = decompressedFileStream.Name;
                            return text;
                        }
                    }
                }
            }
            catch (Exception)
            {
                text = null;
            }
            return text;
        }
        /// <summary>
        /// Parses inputString as XML into a T. On any failure, including malformed XML or a null
        /// string, the catch converts null to T, which gives null when T is a reference type.
        /// </summary>
        public static T Deserializer<T>(string inputString)
        {
            T result;
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(T));
                using (StringReader reader = new StringReader(inputString))
                {
                    T kq = (T)ser.Deserialize(reader);
                    result = (T)Convert.ChangeType(kq, typeof(T));
                }
            }
            catch (Exception)
            {
                result = (T)Convert.ChangeType(null, typeof(T));
            }
            return result;
        }
        public static byte[] Compressbyte(byte[] data)
        {
            byte[] result;
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                    // Closing the GZip stream writes the gzip trailer, so ToArray must come after
                    // it or the bytes are incomplete. MemoryStream.ToArray still works after the
                    // stream has been closed.
                    gzip.Close();
                    result = output.ToArray();
                }
            }
            return result;
        }
        /// <summary>
        /// Inverse of Compressbyte. data must be a complete gzip stream, or the exception reaches
        /// the caller.
        /// </summary>
        public static byte[] Decompressbyte(byte[] data)
        {
            byte[] result;
            using (MemoryStream input = new MemoryStream(data))
            {
                using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
                {
                    using (MemoryStream output = new MemoryStream())
                    {
                        gzip.CopyTo(output);
                        result = output.ToArray();
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Serializes o with a serializer built for its runtime type, so members of a derived class
        /// are included. On failure, including a null o, the message is printed to the console and
        /// an empty string is returned.
        /// </summary>
        public static string GenerateXML(object o)
        {
            string xmlDoc = "";
            try
            {
                XmlSerializer xSer = new XmlSerializer(o.GetType());
                using (CompressFile.Utf8StringWriter sw = new CompressFile.Utf8StringWriter())
                {
                    xSer.Serialize(sw, o);
                    xmlDoc = sw.ToString();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return xmlDoc;
        }
        /// <summary>
        /// XmlSerializer writes the writer's Encoding into the XML declaration, so this override
        /// makes it read encoding="utf-8" instead of utf-16. The returned value is still an
        /// ordinary .NET string.
        /// </summary>
        public class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get
                {
                    return Encoding.UTF8;
                }
            }
        }
    }
}
