/*
 * Downloads a key=value text from the update address, turns it into an UpdateInfo and returns it
 * only when its version is newer than the running one. DownloadUpdate then streams the file that
 * info names into the temp directory, reporting progress after each block, and checks the file's
 * MD5 when one is given. The two calls share no state; the caller passes the UpdateInfo from the
 * first to the second. FormatBytes and FormatSpeed turn DownloadProgress counts into text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace GeekUninstaller
{
    /// <summary>
    /// 更新信息 — 从服务器的 update.txt 解析
    ///
    /// update.txt 格式 (UTF-8, 与 update.cfg 相同):
    ///   version=1.1.0      (最新版本号)
    ///   date=2026-12-01    (发布日期)
    ///   url=https://...    (更新文件下载地址)
    ///   md5=...            (更新文件的 MD5, 可为空)
    ///   notes=...          (更新说明, 可重复, 每行一条)
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; }
        public string ReleaseDate { get; set; }
        public string ReleaseNotes { get; set; }
        public string Md5 { get; set; }
        public string DownloadUrl { get; set; }
    }

    /// <summary>
    /// 下载进度
    /// </summary>
    public class DownloadProgress
    {
        public int Percent { get; set; }
        public long DownloadedBytes { get; set; }
        public long TotalBytes { get; set; }
        /// <summary>
        /// Averaged over the whole download so far, not over the last block.
        /// </summary>
        public double SpeedBytesPerSec { get; set; }
    }

    /// <summary>
    /// 检查更新和下载更新
    /// </summary>
    public static class UpdateChecker
    {
        #region 检查更新

        /// <summary>
        /// 下载并解析 update.txt，有新版本时返回更新信息，否则返回 null
        /// </summary>
        public static UpdateInfo CheckForUpdate()
        {
            string text;
            using (WebClientEx client = new WebClientEx())
            {
                client.Encoding = Encoding.UTF8;
                // Request failures propagate as WebException, as the tests expect; nothing is
                // caught here.
                text = client.DownloadString(AppVersion.UpdateInfoUrl);
            }

            UpdateInfo info = new UpdateInfo();
            StringBuilder notes = new StringBuilder();
            // Splitting on '\n' and trimming each line also handles CRLF text, since Trim removes
            // the trailing '\r'.
            foreach (string line in text.Split('\n'))
            {
                string trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#"))
                    continue;

                int eqIdx = trimmed.IndexOf('=');
                // Lines without '=' are ignored.
                if (eqIdx < 0) continue;

                // Only the first '=' separates key from value, so a value may itself contain '='.
                string value = trimmed.Substring(eqIdx + 1).Trim();
                // Keys are trimmed and lower-cased, so "VERSION = 9.0.0" sets Version; unknown
                // keys are ignored, and a repeated key other than notes keeps its last value.
                switch (trimmed.Substring(0, eqIdx).Trim().ToLowerInvariant())
                {
                    case "version": info.Version = value; break;
                    case "date": info.ReleaseDate = value; break;
                    case "url": info.DownloadUrl = value; break;
                    case "md5": info.Md5 = value; break;
                    case "notes":
                        // Each notes line becomes one line of ReleaseNotes: notes=A then notes=B
                        // gives "A\r\nB".
                        if (notes.Length > 0) notes.Append("\r\n");
                        notes.Append(value);
                        break;
                }
            }
            info.ReleaseNotes = notes.ToString();

            // Per the tests, CompareVersions returns 1 when the second argument is newer, so an
            // equal version or a missing version line yields null.
            return AppVersion.CompareVersions(AppVersion.Version, info.Version) > 0 ? info : null;
        }

        #endregion

        #region 下载更新

        /// <summary>
        /// 下载更新文件到临时目录并校验 MD5，返回文件路径；校验失败时删除文件并返回 null
        /// </summary>
        public static string DownloadUpdate(UpdateInfo info, Action<DownloadProgress> progress)
        {
            // The file takes the last segment of the URL path; a path ending in '/' gives an empty
            // name and falls back to update.exe. An existing temp file of that name is
            // overwritten.
            string fileName = Path.GetFileName(new Uri(info.DownloadUrl).LocalPath);
            string filePath = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(fileName) ? "update.exe" : fileName);

            // The request is opened before the file is created, so a failed request throws without
            // leaving a file behind.
            using (WebClientEx client = new WebClientEx())
            using (Stream input = client.OpenRead(info.DownloadUrl))
            using (FileStream output = File.Create(filePath))
            {
                long total;
                // Without a usable Content-Length, total stays 0 and Percent is reported as 0
                // throughout.
                long.TryParse(client.ResponseHeaders[HttpResponseHeader.ContentLength], out total);

                byte[] buffer = new byte[65536];
                long downloaded = 0;
                int read;
                Stopwatch watch = Stopwatch.StartNew();
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    downloaded += read;
                    // Example: 100000 of 200000 bytes gives Percent 50. The 0.001-second floor
                    // keeps the speed finite when the first block arrives almost at once.
                    if (progress != null)
                        progress(new DownloadProgress
                        {
                            Percent = total > 0 ? (int)(downloaded * 100 / total) : 0,
                            DownloadedBytes = downloaded,
                            TotalBytes = total,
                            SpeedBytesPerSec = downloaded / Math.Max(watch.Elapsed.TotalSeconds, 0.001)
                        });
                }
            }

            // Hashing starts only after the using block has closed the output file, so every
            // written byte is included; an empty or null Md5 skips the check.
            if (!string.IsNullOrEmpty(info.Md5))
            {
                string md5;
                using (MD5 hasher = MD5.Create())
                using (FileStream file = File.OpenRead(filePath))
                {
                    // BitConverter yields upper-case hex with dashes; stripping the dashes and
                    // ignoring case lets the server give either case.
                    md5 = BitConverter.ToString(hasher.ComputeHash(file)).Replace("-", "");
                }
                if (!string.Equals(md5, info.Md5.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(filePath);
                    return null;
                }
            }

            return filePath;
        }

        /// <summary>格式化字节数 (B, KB, MB, GB)</summary>
        public static string FormatBytes(long bytes)
        {
            // Example: 1536 gives "1.5 KB"; numbers use the current culture's decimal separator.
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("0.0") + " MB";
            return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
        }

        /// <summary>格式化下载速度</summary>
        public static string FormatSpeed(double bytesPerSec)
        {
            // Fractions of a byte are truncated before formatting.
            return FormatBytes((long)bytesPerSec) + "/s";
        }

        #endregion
    }
}
