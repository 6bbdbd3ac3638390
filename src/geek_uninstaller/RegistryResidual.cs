namespace GeekUninstaller
{
    /// <summary>
    /// 注册表残留项 — RegistryCleaner 搜索出的一个键或值
    /// </summary>
    public class RegistryResidual
    {
        /// <summary>根键名称，例如 HKEY_LOCAL_MACHINE</summary>
        public string RootHive { get; set; }

        /// <summary>键的完整路径 (含根键名称)</summary>
        public string KeyPath { get; set; }

        /// <summary>值名称，为空表示整个键</summary>
        public string ValueName { get; set; }

        /// <summary>值数据</summary>
        public string ValueData { get; set; }

        /// <summary>匹配类型: 键名匹配 / 值名匹配 / 值数据匹配</summary>
        public string MatchType { get; set; }

        /// <summary>是否选中删除</summary>
        public bool Selected { get; set; }
    }
}
