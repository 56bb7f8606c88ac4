/*
 * Prepares, once for every test class in the "host" collection, what softoken_signing.exe needs
 * under Mono: a fresh certificate with private key in a store kept under a temporary folder, and a
 * running IvanStub serving stubs/documents. Start launches any process with redirected streams in
 * a chosen folder. Run waits for a process and asserts exit code 0. Sign passes a base64 message
 * as the program's argument and parses its JSON reply. Dispose stops IvanStub when the collection
 * is done.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace softoken_signing.Tests
{
    /// <summary>
    /// Một chứng thư tự ký trong kho riêng của Mono (XDG_CONFIG_HOME tạm), bản thay thế của hai máy chủ đang chạy,
    /// và cách chạy softoken_signing.exe như trình duyệt chạy nó.
    /// </summary>
    public class Host : IDisposable
    {
        public readonly string Root, ExeDir, Temp;
        public readonly X509Certificate2 Cert;
        readonly Process stub;

        public Host()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder to the repository root. Nothing else ends the
            // loop, so outside the repository GetDirectoryName eventually returns null and
            // Path.Combine throws.
            while (!File.Exists(Path.Combine(Root, "src", "softoken_signing.csproj")))
                Root = Path.GetDirectoryName(Root);
            ExeDir = Path.Combine(Root, "src", "bin", "Debug", "net48");
            Temp = Path.Combine(Path.GetTempPath(), "softoken_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Temp);
            // Set on this process so that certmgr, IvanStub and every softoken_signing.exe started
            // later inherit it and use the same store.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "cfg"));
            // Mono không đọc được khóa riêng của một số khóa RSA (tham số ngắn hơn độ dài chuẩn): tạo khóa mới đến khi đọc được
            do
            {
                // Deleting the whole folder on each pass leaves exactly one certificate in the
                // store, which StoreHasKey reads as Certificates[0].
                if (Directory.Exists(Path.Combine(Temp, "cfg"))) Directory.Delete(Path.Combine(Temp, "cfg"), true);
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 30 -subj \"/CN=Nguyen Van A/O=Test\"");
                // c.pfx, protected with the password pw, is read twice: by certmgr into the store
                // and again below into Cert.
                Run("openssl", "pkcs12 -export -in c.pem -inkey k.pem -out c.pfx -passout pass:pw -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
                Run("certmgr", "-add -c -p pw My c.pfx");
            } while (!StoreHasKey());
            // Cert comes from the file, not the store; tests compare replies with it and verify
            // signatures against it.
            Cert = new X509Certificate2(Path.Combine(Temp, "c.pfx"), "pw", X509KeyStorageFlags.Exportable);

            stub = Start("mono", Path.Combine(Root, "stubs", "IvanStub", "bin", "Debug", "net48", "IvanStub.exe") + " " + Path.Combine(Root, "stubs", "documents"), Temp);
            // Blocks until IvanStub writes its first line, so no test runs before that.
            stub.StandardOutput.ReadLine();
        }

        static bool StoreHasKey()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Throws if the store is empty. A certificate whose key Mono cannot read gives null
            // here, which repeats the loop.
            bool hasKey = store.Certificates[0].PrivateKey != null;
            store.Close();
            return hasKey;
        }

        public string CertBase64 => Convert.ToBase64String(Cert.RawData);

        /// <summary>
        /// Strings are encoded as given, anything else as its JSON; B64("") is therefore "", which
        /// RefusesBadMessages sends as an empty message.
        /// </summary>
        public static string B64(object o) => Convert.ToBase64String(Encoding.UTF8.GetBytes(o is string s ? s : JsonConvert.SerializeObject(o)));

        public string Run(string file, string args)
        {
            var p = Start(file, args, Temp);
            // Reads all output before waiting, because waiting first could block forever once a
            // full pipe stalls the child.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, file + " " + args + ": " + p.StandardError.ReadToEnd());
            return output;
        }

        public static Process Start(string file, string args, string dir)
        {
            var info = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = dir, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // MONO_IOMAP=all makes Mono ignore case and accept backslashes in file paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        /// <summary>Chạy chương trình với bản tin base64 làm tham số; trả về JSON và mã thoát.</summary>
        public (JObject answer, int exitCode) Sign(object message, string exeDir = null)
        {
            var p = Start("mono", "softoken_signing.exe " + B64(message), exeDir ?? ExeDir);
            // Closing stdin at once means the program reads end of input if it looks there, so it
            // cannot wait on stdin.
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            // Allows two minutes; a longer run fails the test instead of hanging it.
            Assert.True(p.WaitForExit(120000));
            // No output gives a null answer, which the tests of refused messages expect.
            return (output.Length == 0 ? null : JObject.Parse(output), p.ExitCode);
        }

        public void Dispose()
        {
            if (!stub.HasExited) stub.Kill();
        }
    }

    /// <summary>
    /// xUnit creates one Host for all classes marked [Collection("host")], runs those classes one
    /// after another, and disposes the Host at the end. Key generation and the IvanStub start
    /// therefore happen once.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host> { }
}
