/*
 * Provides a local HTTP server fixture and tests the update check, the download and version
 * comparison through it. The fixture starts a Python script on a free loopback port to serve a
 * temporary folder. It waits until the script accepts connections, then makes it the default proxy
 * for web requests, so update and download addresses with any host reach that folder. Tests place
 * files with Write and call UpdateChecker directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GeekUninstaller;
using Xunit;

namespace GeekUninstaller.Tests
{
    /// <summary>
    /// 启动 stubs/update_server.py 作为更新服务器，程序经 HTTP 代理访问它 (如同 http_proxy)
    /// </summary>
    public class UpdateServer : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "prisalia-www-" + Guid.NewGuid().ToString("N"));
        private readonly Process server;

        public UpdateServer()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "down", "xiazai", "xiezai"));
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the script to use.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            server = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(Path.GetDirectoryName(typeof(UpdateServer).Assembly.Location), "update_server.py") + "\" " + port + " \"" + Folder + "\"")
            { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart, until the script accepts a connection; if it
            // never does, the loop just ends.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            // Sets the process-wide default proxy, used by web requests that rely on the default
            // proxy.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
        }

        /// <summary>写入服务器上 /down/xiazai/xiezai/ 下的文件</summary>
        public string Write(string name, string text)
        {
            string path = Path.Combine(Folder, "down", "xiazai", "xiezai", name);
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            // Stops the script and removes the served folder with everything the tests wrote.
            server.Kill();
            Directory.Delete(Folder, true);
        }
    }

    public class UpdateCheckerTests : IClassFixture<UpdateServer>
    {
        private readonly UpdateServer server;

        public UpdateCheckerTests(UpdateServer server)
        {
            this.server = server;
        }

        [Fact]
        public void CheckForUpdate_NewerVersion_ReturnsItsFieldsAndNotes()
        {
            // Exercises the parser with a comment, a blank line, an upper-case key with spaces
            // around '=', and two notes lines.
            server.Write("update.txt", "# 注释\n\nVERSION = 9.0.0\ndate=2026-12-01\nurl=https://updates.example/down/a.exe\n" +
                "md5=ABC\nnotes=第一条\nnotes=第二条\n");

            UpdateInfo info = UpdateChecker.CheckForUpdate();

            Assert.Equal("9.0.0", info.Version);
            Assert.Equal("2026-12-01", info.ReleaseDate);
            Assert.Equal("https://updates.example/down/a.exe", info.DownloadUrl);
            Assert.Equal("ABC", info.Md5);
            // Notes lines are joined with CRLF.
            Assert.Equal("第一条\r\n第二条", info.ReleaseNotes);
        }

        [Fact]
        public void CheckForUpdate_SameVersion_ReturnsNull()
        {
            server.Write("update.txt", "version=" + AppVersion.Version + "\n");
            // An equal version gives null rather than an UpdateInfo.
            Assert.Null(UpdateChecker.CheckForUpdate());
        }

        [Fact]
        public void CheckForUpdate_NoUpdateFile_Throws()
        {
            // Without update.txt, the server's error reaches the caller as WebException.
            File.Delete(Path.Combine(server.Folder, "down", "xiazai", "xiezai", "update.txt"));
            Assert.Throws<WebException>(() => UpdateChecker.CheckForUpdate());
        }

        [Fact]
        public void DownloadUpdate_FileArrivesWholeWithProgressAndMd5Checked()
        {
            string text = new string('x', 200000);
            // The expected MD5 is lower-case, to check that the comparison ignores case.
            string md5 = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
            server.Write("whole.exe", text);
            List<DownloadProgress> reports = new List<DownloadProgress>();

            string file = UpdateChecker.DownloadUpdate(
                new UpdateInfo { DownloadUrl = "https://updates.example/down/xiazai/xiezai/whole.exe", Md5 = md5 }, reports.Add);

            Assert.Equal(text, File.ReadAllText(file));
            Assert.Equal("whole.exe", Path.GetFileName(file));
            // The last report covers all 200000 bytes, so Percent is 100.
            Assert.Equal(100, reports[reports.Count - 1].Percent);
            Assert.Equal(200000, reports[reports.Count - 1].TotalBytes);
            Assert.Equal(200000, reports[reports.Count - 1].DownloadedBytes);
            File.Delete(file);
        }

        [Fact]
        public void DownloadUpdate_WrongMd5_ReturnsNullAndLeavesNoFile()
        {
            server.Write("tampered.exe", "tampered");

            string file = UpdateChecker.DownloadUpdate(
                new UpdateInfo { DownloadUrl = "https://updates.example/down/xiazai/xiezai/tampered.exe", Md5 = "0123" }, null);

            Assert.Null(file);
            // The mismatched file must also be gone from the temp directory.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "tampered.exe")));
        }

        [Fact]
        public void DownloadUpdate_Missing_Throws()
        {
            // No such file is served, so opening the download throws.
            Assert.Throws<WebException>(() => UpdateChecker.DownloadUpdate(
                new UpdateInfo { DownloadUrl = "https://updates.example/down/xiazai/xiezai/none.exe" }, null));
        }

        /// <summary>
        /// 1 means the remote version is newer. "1.9" vs "1.10" compares parts as numbers, missing
        /// parts count as zero, an empty local version is older than any, and a null remote version
        /// compares as older.
        /// </summary>
        [Theory]
        [InlineData("1.0.1", "1.0.2", 1)]
        [InlineData("1.0.1", "1.0.1", 0)]
        [InlineData("1.0.1", "0.9.9", -1)]
        [InlineData("1.9", "1.10", 1)]
        [InlineData("1.0", "1.0.0", 0)]
        [InlineData("", "1.0", 1)]
        [InlineData("1.0", null, -1)]
        public void CompareVersions_ComparesNumericParts(string local, string remote, int expected)
        {
            Assert.Equal(expected, AppVersion.CompareVersions(local, remote));
        }
    }
}
