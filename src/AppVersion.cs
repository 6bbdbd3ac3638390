/*
 * Holds the fixed version, name and update-list address constants, and compares dotted version
 * strings. It also derives the program directory, updater path and executable path from the
 * location of the running assembly. The update dialog uses these paths to start the updater, and
 * the settings file is placed in the same directory.
 */
using System;
using System.IO;
using System.Reflection;

namespace GeekUninstaller
{
    /// <summary>
    /// 版本管理
    /// </summary>
    public static class AppVersion
    {
        /// <summary>
        /// 当前软件版本号 — 格式: MAJOR.MINOR.PATCH
        /// 示例: 1.0.1
        /// </summary>
        public const string Version = "1.0.1";

        /// 软件名称
        public const string AppName = "prisalia";

        /// 显示名称
        public const string DisplayName = "淘米汁";

        /// <summary>
        /// 更新服务器的 update.txt 地址
        /// </summary>
        public const string UpdateInfoUrl = "https://updates.example/down/xiazai/xiezai/update.txt";

        /// <summary>
        /// 获取软件运行目录
        /// </summary>
        public static string AppDirectory
        {
            get
            {
                // Resolves to the folder holding the running assembly; the updater path and the
                // settings file path are both built from it.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// 获取更新程序路径
        /// </summary>
        public static string UpdaterPath
        {
            get
            {
                return Path.Combine(AppDirectory, "updater.exe");
            }
        }

        /// <summary>
        /// 获取主程序 exe 路径
        /// </summary>
        public static string MainExePath
        {
            get
            {
                return Assembly.GetExecutingAssembly().Location;
            }
        }

        /// <summary>
        /// 比较两个版本号，返回 1 表示新版本更新
        /// </summary>
        public static int CompareVersions(string local, string remote)
        {
            // An empty local version counts as older than anything, so the result is 1, and an
            // empty remote gives -1. The local check runs first, so two empty strings give 1.
            if (string.IsNullOrEmpty(local))
                return 1;
            if (string.IsNullOrEmpty(remote))
                return -1;

            string[] localParts = local.Trim().Split('.');
            string[] remoteParts = remote.Trim().Split('.');

            int maxLen = Math.Max(localParts.Length, remoteParts.Length);
            for (int i = 0; i < maxLen; i++)
            {
                // Missing or non-numeric parts count as 0, since TryParse leaves 0 on failure, so
                // "1.0" equals "1.0.0". Example: local 1.0.1 and remote 1.2 compare part 0 as 1
                // against 1 and part 1 as 0 against 2, so 1 is returned.
                int l = 0, r = 0;
                if (i < localParts.Length)
                    int.TryParse(localParts[i], out l);
                if (i < remoteParts.Length)
                    int.TryParse(remoteParts[i], out r);
                if (r > l) return 1;
                if (r < l) return -1;
            }
            return 0;
        }
    }
}
