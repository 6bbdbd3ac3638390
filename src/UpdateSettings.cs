/*
 * Keeps update preferences as key=value lines in a settings file next to the executable, exposed
 * as automatic-check, last-check-date and skipped-version properties. Every property read scans
 * the file anew and every write rewrites it whole, so nothing is cached and a value set by the
 * update dialog is seen by the next read. A missing file or key, or any I/O error, falls back to
 * the given default on read and is silently ignored on write.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GeekUninstaller
{
    /// <summary>
    /// 更新设置管理 — 读写 update.cfg 配置文件
    ///
    /// 配置文件格式 (update.cfg):
    ///   auto_check=0       (0=关闭启动时自动检查, 1=开启, 默认1)
    ///   last_check=         (上次检查日期 yyyy-MM-dd)
    ///   skip_version=       (跳过的版本号, 为空表示没有跳过)
    /// </summary>
    public static class UpdateSettings
    {
        private static string SettingsPath
        {
            get
            {
                return Path.Combine(AppVersion.AppDirectory, "update.cfg");
            }
        }

        /// <summary>启动时自动检查更新 (默认开启)</summary>
        public static bool AutoCheckOnStartup
        {
            // Any stored value other than "1", including "true" or a blank, reads as off; a
            // missing key defaults to on.
            get { return ReadValue("auto_check", "1") == "1"; }
            set { WriteValue("auto_check", value ? "1" : "0"); }
        }

        /// <summary>上次检查更新的日期</summary>
        public static string LastCheckDate
        {
            get { return ReadValue("last_check", ""); }
            set { WriteValue("last_check", value); }
        }

        /// <summary>用户跳过的版本号</summary>
        public static string SkipVersion
        {
            get { return ReadValue("skip_version", ""); }
            // Null is stored as an empty value, which IsVersionSkipped treats as no skipped
            // version.
            set { WriteValue("skip_version", value ?? ""); }
        }

        /// <summary>今天是否已经检查过更新</summary>
        public static bool AlreadyCheckedToday
        {
            get
            {
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                // Both sides use the yyyy-MM-dd format that the update check writes, so a match
                // means a check succeeded earlier today.
                return string.Equals(LastCheckDate, today, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>判断指定版本是否已被用户跳过</summary>
        public static bool IsVersionSkipped(string version)
        {
            string skip = SkipVersion;
            if (string.IsNullOrEmpty(skip))
                return false;
            return string.Equals(skip.Trim(), version.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadValue(string key, string defaultValue)
        {
            try
            {
                if (!File.Exists(SettingsPath))
                    return defaultValue;

                string[] lines = File.ReadAllLines(SettingsPath);
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    // Blank lines and lines starting with # are treated as comments, and lines
                    // without = are skipped below.
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#"))
                        continue;

                    // Only the first = splits the line, so a value may itself contain =. Keys
                    // compare case-insensitively, and the first matching line wins.
                    int eqIdx = trimmed.IndexOf('=');
                    if (eqIdx < 0) continue;

                    string k = trimmed.Substring(0, eqIdx).Trim();
                    if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                        return trimmed.Substring(eqIdx + 1).Trim();
                }
                return defaultValue;
            }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Rebuilds the file line by line, keeping comment, blank and unrecognised lines as they
        /// were. Every line whose key matches is replaced by key=value with the key as passed in,
        /// and the pair is appended if nothing matched. Example: writing skip_version=1.2 to a file
        /// holding only auto_check=0 yields both lines in that order.
        /// </summary>
        private static void WriteValue(string key, string value)
        {
            try
            {
                List<string> lines = new List<string>();
                bool found = false;

                if (File.Exists(SettingsPath))
                {
                    string[] existing = File.ReadAllLines(SettingsPath);
                    foreach (string line in existing)
                    {
                        string trimmed = line.Trim();
                        if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#"))
                        {
                            lines.Add(line);
                            continue;
                        }

                        int eqIdx = trimmed.IndexOf('=');
                        if (eqIdx < 0)
                        {
                            lines.Add(line);
                            continue;
                        }

                        string k = trimmed.Substring(0, eqIdx).Trim();
                        if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                        {
                            lines.Add(key + "=" + value);
                            found = true;
                        }
                        else
                        {
                            lines.Add(line);
                        }
                    }
                }

                if (!found)
                    lines.Add(key + "=" + value);

                // The whole file is replaced in one call, and any failure, including a read-only
                // folder, is swallowed, so callers never see an error.
                File.WriteAllLines(SettingsPath, lines);
            }
            catch { }
        }
    }
}
