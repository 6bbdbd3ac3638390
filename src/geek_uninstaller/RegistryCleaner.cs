/*
 * Finds registry keys and values whose names or data contain any of a set of keywords, and deletes
 * chosen matches. SearchResiduals walks four fixed starting locations and hands each opened key to
 * SearchInKey. SearchInKey checks the key's own name, then its values, then recurses into subkeys,
 * adding matches through AddResult to one shared list. Each result stores a hive name and a full
 * path that begins with that hive name; DeleteResidual strips that prefix and maps the name back
 * to a hive with ParseHiveName. Key-name matches delete a whole key tree, while other matches
 * delete a single value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace GeekUninstaller
{
    /// <summary>
    /// 注册表残留搜索和清理。
    /// 根据软件名称在注册表中搜索相关条目并清理。
    /// </summary>
    public static class RegistryCleaner
    {
        /// <summary>
        /// 搜索关键词相关的注册表位置
        /// </summary>
        private static readonly SearchLocation[] SearchLocations = new SearchLocation[]
        {
            new SearchLocation { Root = Registry.LocalMachine, HiveName = "HKEY_LOCAL_MACHINE", SubPath = "SOFTWARE" },
            new SearchLocation { Root = Registry.CurrentUser, HiveName = "HKEY_CURRENT_USER", SubPath = "SOFTWARE" },
            new SearchLocation { Root = Registry.LocalMachine, HiveName = "HKEY_LOCAL_MACHINE", SubPath = @"SYSTEM\CurrentControlSet\Services" },
            new SearchLocation { Root = Registry.ClassesRoot, HiveName = "HKEY_CLASSES_ROOT", SubPath = "" },
        };

        /// <summary>
        /// Pairs an opened hive with the name written at the start of every result path; an empty
        /// SubPath makes the search start at the hive itself.
        /// </summary>
        private struct SearchLocation
        {
            public RegistryKey Root;
            public string HiveName;
            public string SubPath;
        }

        /// <summary>
        /// 搜索与关键词相关的注册表残留
        /// </summary>
        /// <param name="keywords">搜索关键词数组</param>
        /// <param name="progress">进度回调</param>
        /// <param name="cancelToken">取消令牌</param>
        /// <returns>残留项列表</returns>
        public static List<RegistryResidual> SearchResiduals(string[] keywords, Action<string, int, int>
            progress = null, CancellationToken cancelToken = default(CancellationToken))
        {
            // One list is shared by the whole recursive walk, so AddResult can drop duplicates
            // across all locations.
            List<RegistryResidual> results = new List<RegistryResidual>();

            int totalLocations = SearchLocations.Length;
            int currentLocation = 0;

            foreach (SearchLocation location in SearchLocations)
            {
                cancelToken.ThrowIfCancellationRequested();
                currentLocation++;

                // Reports the 1-based location index against the total, e.g. 2 of 4 for the
                // HKEY_CURRENT_USER\SOFTWARE pass.
                if (progress != null)
                    progress(string.Format("正在搜索 {0}\\{1}...", location.HiveName, location.SubPath), currentLocation, totalLocations);

                try
                {
                    // A missing subkey makes OpenSubKey yield null, and that location is then
                    // skipped.
                    using (RegistryKey key = string.IsNullOrEmpty(location.SubPath)
                        ? location.Root
                        : location.Root.OpenSubKey(location.SubPath))
                    {
                        // Depth starts at 0 with a limit of 4, so the start key and up to four
                        // levels beneath it are examined.
                        if (key != null)
                        {
                            // 限制递归搜索深度，避免搜索时间过长
                            SearchInKey(key, location.HiveName, location.SubPath,
                                keywords, results, cancelToken, 0, 4);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Lets a cancellation raised during this location propagate to the caller
                    // instead of being absorbed by the catch-all below.
                    throw;
                }
                catch
                {
                    // 忽略无法访问的位置
                }
            }

            // The final report always shows total of total, even if some locations could not be
            // opened.
            if (progress != null)
                progress("搜索完成", totalLocations, totalLocations);

            return results;
        }

        /// <summary>
        /// 在注册表键中递归搜索
        /// </summary>
        private static void SearchInKey(RegistryKey key, string hiveName, string parentPath,
            string[] keywords, List<RegistryResidual> results, CancellationToken cancelToken, int depth, int maxDepth)
        {
            if (depth > maxDepth) return;
            cancelToken.ThrowIfCancellationRequested();

            // Joins the hive name and the relative path, e.g. HKEY_LOCAL_MACHINE and SOFTWARE\Foo
            // give HKEY_LOCAL_MACHINE\SOFTWARE\Foo; DeleteResidual later splits this same format
            // apart.
            string currentPath = string.IsNullOrEmpty(parentPath) ? hiveName : hiveName + @"\" + parentPath;

            // 搜索子键名
            string keyName = key.Name;
            // Only the last segment of the full key name is compared, so a keyword in a parent's
            // name matches at that parent and not again at each descendant.
            int lastSlash = keyName.LastIndexOf('\\');
            if (lastSlash >= 0)
                keyName = keyName.Substring(lastSlash + 1);

            foreach (string keyword in keywords)
            {
                // An empty keyword would match every name through IndexOf, so it is skipped.
                if (string.IsNullOrEmpty(keyword)) continue;

                // 检查键名是否匹配
                if (keyName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A key-name hit is recorded with an empty value name, which DeleteResidual
                    // treats as a request to remove the whole key.
                    AddResult(results, hiveName, currentPath, "", "", "键名匹配");
                    break; // 已经匹配，不需要再检查其他关键词
                }
            }

            // 搜索值
            try
            {
                string[] valueNames = key.GetValueNames();
                foreach (string valueName in valueNames)
                {
                    cancelToken.ThrowIfCancellationRequested();

                    try
                    {
                        object value = key.GetValue(valueName);
                        // A null value becomes an empty string, which the data check skips;
                        // non-string data such as a DWORD is compared by its ToString text.
                        string valueStr = value != null ? value.ToString() : "";

                        // The value name is tested before the data, and each break stops at the
                        // first hit, so each value yields at most one result.
                        foreach (string keyword in keywords)
                        {
                            if (string.IsNullOrEmpty(keyword)) continue;

                            // 检查值名或值数据是否匹配
                            if (!string.IsNullOrEmpty(valueName) &&
                                valueName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                AddResult(results, hiveName, currentPath, valueName, valueStr, "值名匹配");
                                break;
                            }
                            if (!string.IsNullOrEmpty(valueStr) &&
                                valueStr.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // The unnamed default value arrives here with an empty valueName,
                                // so it shares its dedup key with a key-name match on the same
                                // key, and whichever was added first is kept.
                                AddResult(results, hiveName, currentPath, valueName, valueStr, "值数据匹配");
                                break;
                            }
                        }
                    }
                    catch
                    {
                        // 忽略无法读取的值
                    }
                }
            }
            catch
            {
                // 忽略无法读取的键
            }

            // 递归搜索子键
            if (depth < maxDepth)
            {
                try
                {
                    string[] subKeyNames = key.GetSubKeyNames();
                    foreach (string subKeyName in subKeyNames)
                    {
                        cancelToken.ThrowIfCancellationRequested();

                        try
                        {
                            // Subkeys are opened read-only and disposed once their recursion
                            // returns.
                            using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    // Relative paths grow one segment per level, starting bare
                                    // when the search began at a hive root.
                                    string subPath = string.IsNullOrEmpty(parentPath)
                                        ? subKeyName
                                        : parentPath + @"\" + subKeyName;
                                    SearchInKey(subKey, hiveName, subPath, keywords, results, cancelToken, depth + 1, maxDepth);
                                }
                            }
                        }
                        catch
                        {
                            // 忽略无法访问的子键
                        }
                    }
                }
                catch
                {
                    // 忽略无法读取子键的情况
                }
            }
        }

        /// <summary>
        /// 添加搜索结果（避免重复）
        /// </summary>
        private static void AddResult(List<RegistryResidual> results, string hiveName, string keyPath,
            string valueName, string valueData, string matchType)
        {
            // Duplicates are found by a linear scan on KeyPath plus ValueName, so the first match
            // type recorded for a key or value wins.
            string key = keyPath + "|" + valueName;
            foreach (RegistryResidual existing in results)
            {
                if (existing.KeyPath + "|" + existing.ValueName == key)
                    return; // 已存在
            }

            // New results start selected.
            results.Add(new RegistryResidual
            {
                RootHive = hiveName,
                KeyPath = keyPath,
                ValueName = valueName,
                ValueData = valueData,
                MatchType = matchType,
                Selected = true
            });
        }

        /// <summary>
        /// 删除注册表残留项
        /// </summary>
        /// <param name="residual">残留项</param>
        /// <returns>是否成功</returns>
        public static bool DeleteResidual(RegistryResidual residual)
        {
            try
            {
                // Unknown hive names give null, which is reported as failure.
                RegistryKey root = ParseHiveName(residual.RootHive);
                if (root == null) return false;

                // Removes the hive prefix, e.g. HKEY_CURRENT_USER\SOFTWARE\Foo with RootHive
                // HKEY_CURRENT_USER gives SOFTWARE\Foo; a KeyPath shorter than RootHive makes
                // Substring throw, which ends in false.
                string subPath = residual.KeyPath.Substring(residual.RootHive.Length)
                    .TrimStart('\\');

                // Only key-name matches remove a whole key; value-name and value-data matches
                // remove just the matched value.
                if (residual.MatchType == "键名匹配")
                {
                    // 删除整个键 (默认值匹配时值名也为空，只删除该值)
                    if (string.IsNullOrEmpty(subPath)) return false;
                    // Passing false means an already missing key still counts as success.
                    root.DeleteSubKeyTree(subPath, false);
                }
                else
                {
                    // 删除单个值
                    using (RegistryKey key = root.OpenSubKey(subPath, true))
                    {
                        // A key that no longer exists is skipped, and the method still returns
                        // true.
                        if (key != null)
                        {
                            // Passing false means a missing value is not an error.
                            key.DeleteValue(residual.ValueName, false);
                        }
                    }
                }

                return true;
            }
            catch
            {
                // Access-denied and other registry errors surface only as false.
                return false;
            }
        }

        /// <summary>
        /// 删除程序的卸载注册表入口（卸载完成后清理）
        /// </summary>
        public static bool DeleteProgramRegistryEntry(InstalledProgram program)
        {
            try
            {
                // Root and path come from the program's own record; an empty path is refused so
                // the root itself is never handed to DeleteSubKeyTree.
                RegistryKey root = program.GetRegistryRoot();
                if (root == null) return false;

                string subPath = program.GetRegistrySubPath();
                if (string.IsNullOrEmpty(subPath)) return false;

                // A tree that is already gone still counts as success.
                root.DeleteSubKeyTree(subPath, false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 在注册表编辑器中打开指定的注册表路径
        /// </summary>
        public static void OpenInRegistryEditor(string keyPath)
        {
            try
            {
                // 在注册表中设定注册表编辑器打开的位置
                RegistryKey regedit = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit");
                if (regedit != null)
                {
                    // Regedit opens at the key stored in LastKey when it starts, so this value
                    // must be written before the process is launched.
                    regedit.SetValue("LastKey", keyPath);
                    regedit.Close();
                }
                // If CreateSubKey returns null, regedit still starts without the new location; an
                // exception skips the launch entirely.
                Process.Start("regedit.exe");
            }
            catch
            {
                // 忽略
            }
        }

        /// <summary>
        /// 解析注册表根键名称为实际的 RegistryKey
        /// </summary>
        private static RegistryKey ParseHiveName(string hiveName)
        {
            // Accepts five hive names, two more than the search locations produce.
            switch (hiveName)
            {
                case "HKEY_LOCAL_MACHINE": return Registry.LocalMachine;
                case "HKEY_CURRENT_USER": return Registry.CurrentUser;
                case "HKEY_CLASSES_ROOT": return Registry.ClassesRoot;
                case "HKEY_USERS": return Registry.Users;
                case "HKEY_CURRENT_CONFIG": return Registry.CurrentConfig;
                default: return null;
            }
        }
    }
}
