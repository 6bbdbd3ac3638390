/*
 * Lists programs registered under the Uninstall key of both the local machine and current user
 * hives. For each one it keeps the hive and subkey name, so other code can find the entry again
 * through GetRegistryRoot and GetRegistrySubPath.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace GeekUninstaller
{
    /// <summary>
    /// 已安装程序 — 卸载注册表项 (Uninstall) 下的一个子键
    /// </summary>
    public class InstalledProgram
    {
        private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Kept because the same Uninstall subkey path exists under both hives, so the path alone
        /// does not say where the entry came from.
        /// </summary>
        private RegistryKey registryRoot;
        private string subKeyName;

        /// <summary>显示名称</summary>
        public string DisplayName { get; private set; }

        /// <summary>读取该程序的注册表根键</summary>
        public RegistryKey GetRegistryRoot()
        {
            return registryRoot;
        }

        /// <summary>该程序卸载项在根键下的路径</summary>
        public string GetRegistrySubPath()
        {
            return UninstallPath + @"\" + subKeyName;
        }

        /// <summary>
        /// 读取 HKEY_LOCAL_MACHINE 和 HKEY_CURRENT_USER 下所有带 DisplayName 的卸载项，按名称排序
        /// </summary>
        public static List<InstalledProgram> GetInstalledPrograms()
        {
            List<InstalledProgram> programs = new List<InstalledProgram>();

            foreach (RegistryKey root in new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (RegistryKey uninstall = root.OpenSubKey(UninstallPath))
                {
                    // A hive without an Uninstall key is skipped.
                    if (uninstall == null) continue;

                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey key = uninstall.OpenSubKey(name))
                        {
                            string displayName = key == null ? null : key.GetValue("DisplayName") as string;
                            // Subkeys that cannot be opened, or that lack a non-empty string
                            // DisplayName, are left out; the tests' NoName entry checks this.
                            if (string.IsNullOrEmpty(displayName)) continue;

                            programs.Add(new InstalledProgram
                            {
                                registryRoot = root,
                                subKeyName = name,
                                DisplayName = displayName
                            });
                        }
                    }
                }
            }

            // Sorted by display name ignoring case; a program registered in both hives appears
            // twice.
            programs.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
            return programs;
        }
    }
}
