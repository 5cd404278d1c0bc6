/*
 * Drives the launcher's non-public Program.Update by reflection against a local HTTP server. The
 * server answers /version with a JSON reply and any other path with a small compiled program. That
 * program only writes ran.txt, so its running shows up as a file, and its lowercase-hex MD5 is the
 * token a reply can give. Each test starts with no Update folder and no ran.txt.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace tests
{
    // The launcher's update check, through start's own Program.Update.
    public class StartTests
    {
        private static readonly byte[] MarkerExe;
        private static readonly string MarkerMd5;

        static StartTests()
        {
            Workdir.Enter();
            // A program that leaves ran.txt in its working folder and exits.
            CompilerParameters p = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.GetFullPath("marker.exe") };
            new CSharpCodeProvider().CompileAssemblyFromSource(p, "class P { static void Main() { System.IO.File.WriteAllText(\"ran.txt\", \"\"); } }");
            MarkerExe = File.ReadAllBytes("marker.exe");
            MarkerMd5 = BitConverter.ToString(MD5.Create().ComputeHash(MarkerExe)).Replace("-", "").ToLower();
        }

        public StartTests()
        {
            if (Directory.Exists("Update"))
            {
                Directory.Delete("Update", true);
            }
            File.Delete("ran.txt");
        }

        private static bool Update(string source)
        {
            MethodInfo update = typeof(start.UpdateForm).Assembly.GetType("start.Program").GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Static);
            bool result = true;
            Thread launcher = new Thread(() => result = (bool)update.Invoke(null, new object[] { source, "no_such_client", "1.0.4.6" })) { IsBackground = true };
            launcher.Start();
            bool closed = launcher.Join(60000);
            // A thread still running after a minute means the progress window is still open;
            // Application.Exit closes it before the assertion fails.
            if (!closed)
            {
                System.Windows.Forms.Application.Exit();
            }
            Assert.True(closed, "the progress window never closed");
            return result;
        }

        // Serves the version reply and the file.
        private static bool UpdateFrom(string version, string token)
        {
            int port = Workdir.FreePort();
            string prefix = "http://127.0.0.1:" + port + "/";
            string reply = "{\"new\":{\"version\":\"" + version + "\",\"token\":\"" + token + "\",\"url\":\"" + prefix + "file.exe\"}}";
            using (new LocalHttp(prefix, path =>
            {
                if (path == "/version")
                {
                    return Encoding.UTF8.GetBytes(reply);
                }
                return MarkerExe;
            }))
            {
                return Update(prefix + "version");
            }
        }

        [Fact]
        public void NewerVersionIsDownloadedCheckedAndRun()
        {
            // False from Update goes with the download being saved under its MD5 name and started.
            Assert.False(UpdateFrom("1.0.4.7", MarkerMd5));
            Assert.True(File.Exists(Path.Combine("Update", MarkerMd5 + ".exe")));
            Assert.True(Workdir.WaitFor(() => File.Exists("ran.txt")));
        }

        [Fact]
        public void SameVersionOrNoSourceStartsTheClient()
        {
            Assert.True(UpdateFrom("1.0.4.6", MarkerMd5));
            Assert.False(Directory.Exists("Update"));
            // A port from FreePort with nothing listening gives an unreachable source, and Update
            // then returns true.
            Assert.True(Update("http://127.0.0.1:" + Workdir.FreePort() + "/version"));
        }

        [Fact]
        public void DownloadWhoseMd5DiffersIsNotRun()
        {
            // Thirty-two zeros differ from the marker's MD5. The download is still saved under
            // that name and Update returns true, but after a second ran.txt must still be absent.
            string token = new string('0', 32);
            Assert.True(UpdateFrom("1.0.4.7", token));
            Assert.True(File.Exists(Path.Combine("Update", token + ".exe")));
            Thread.Sleep(1000);
            Assert.False(File.Exists("ran.txt"));
        }
    }
}
