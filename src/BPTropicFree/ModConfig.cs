/*
 * Owns the module's own config file: Init opens or creates it, binds every entry with its default,
 * runs a one-time reset of the master switch and writes the file once. Automatic saving is turned
 * off, so later changes stay in memory until Save is called, which is why every setter elsewhere
 * calls it.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BPTropicFree
{
    /// <summary>
    /// 模块自己的配置文件：配置/BPTropicFree.cfg。
    /// </summary>
    internal static class ModConfig
    {
        /// <summary>模块自己的配置文件名</summary>
        internal const string CfgFileName = "BPTropicFree.cfg";

        /// <summary>模块配置文件</summary>
        internal static ConfigFile File;

        /// <summary>总开关</summary>
        internal static ConfigEntry<bool> Enable;

        /// <summary>本模块的配置文件版本：2.5.2 起 Enable 默认值翻为关闭，旧文件迁移一次</summary>
        internal static ConfigEntry<int> CfgVersion;

        /// <summary>开关本模组功能的快捷键（默认 按住 Alt 再按 U；键名 = UnityEngine.KeyCode）</summary>
        internal static ConfigEntry<KeyboardShortcut> ToggleHotKey;

        /// <summary>无视星球回归线：清除回归线相关(45~48)与大网格越界错误并允许跨线摆放</summary>
        internal static ConfigEntry<bool> IgnoreTropicLimits;

        /// <summary>统一刚性摆放（锁死蓝图大小）：所有建筑 = 光标锚点 + 原始蓝图格数 × 统一格距，东西向格距按纬度做 1/cos 补偿</summary>
        internal static ConfigEntry<bool> UniformRigidGrid;

        /// <summary>验证用日志：每次发生刚性重摆时输出一条统计（默认关闭）</summary>
        internal static ConfigEntry<bool> LogApplied;

        /// <summary>
        /// 读取（或创建）模块配置文件 BPTropicFree.cfg 并绑定全部配置项。
        /// </summary>
        internal static void Init()
        {
            string path;
            // If the config folder cannot be resolved, the bare file name is used, so the file
            // lands relative to the working directory.
            try { path = System.IO.Path.Combine(Paths.ConfigPath, CfgFileName); }
            catch { path = CfgFileName; }
            File = new ConfigFile(path, true);
            // With saving on set off, assigning a Value changes only memory; the try keeps Init
            // going where the property cannot be set.
            try { File.SaveOnConfigSet = false; } catch { /* 新旧 BepInEx 兼容 */ }

            // 2.5.2 起 Enable 的默认值翻为关闭；
            // 老用户（旧文件）的 Enable=true 会被一次性迁移为关闭，
            // 之后游戏内用 Alt+U / UI 按钮手动开启即可（本文件首次生成时默认就是关闭）。
            Enable = File.Bind<bool>("General 通用",
                "Enable", false,
                "总开关（游戏内按 Alt+U 切换的就是这个值）。" +
                "false = 完全恢复原版摆放行为。2.5.2 起默认改为关闭，需要时游戏内按 Alt+U 或在「快捷键修改」页开启。");
            CfgVersion = File.Bind<int>("General 通用",
                "CfgVersion", 0, "内部迁移标记，不需要手动改。");
            ToggleHotKey = File.Bind<KeyboardShortcut>("General 通用",
                "ToggleHotKey", new KeyboardShortcut(KeyCode.U, KeyCode.LeftAlt),
                "开关本模组功能的快捷键（主键 + 修饰键）。默认 按住 Alt 再按 U。" +
                "键名为 UnityEngine.KeyCode 枚举名。也可在游戏内「妙妙蓝图工具箱 → 快捷键修改」页直接修改。");

            IgnoreTropicLimits = File.Bind<bool>("Feature 功能",
                "IgnoreTropicLimits", true,
                "无视星球回归线：清除「区域跨越回归线(45)/空间不足(46)/未对齐回归线锚点(47)/回归线格数比错误(48)」" +
                "与大网格(地基平台)区域越界条件，并跳过 SnapTropic 回归线吸附（跨线自由移动），" +
                "蓝图任意纬度可直接摆放。");
            UniformRigidGrid = File.Bind<bool>("Feature 功能",
                "UniformRigidGrid", true,
                "统一刚性摆放（锁死蓝图大小）：所有建筑 = 光标锚点 + 蓝图格数 × 格距。" +
                "基准格 2π/(segment×5)（设计格 1.2566m），东西向格距按锚点纬度做 1/cos 补偿" +
                "（球面经线收敛）→ 蓝图物理尺寸在任意纬度恒定锁死，不变形、不碰撞；cos 连续" +
                " → 跨回归线依旧零跳变。分拣器槽位与极区(大网格平台)修正结果原样保留。");
            LogApplied = File.Bind<bool>("Debug 调试",
                "LogApplied", false,
                "验证用日志：每次发生刚性重摆时输出建筑数量统计（每秒最多一条）。");

            // 一次性迁移（2.5.2 起）：Enable 默认值翻转后，老用户旧文件里 Enable=true
            // 会被 Config.Bind 原样保留。为让他们重启后立即按新默认（关闭）生效，
            // CfgVersion 从 0 升到 1 时把 Enable 重置为 false；写入新版本号防止下次再复位。
            if (CfgVersion.Value < 1)
            {
                // A file whose CfgVersion is below 1 has its master switch forced off once;
                // raising the marker to 1 stops this from running again, so a user who turns the
                // switch on later keeps that choice.
                Enable.Value = false;
                CfgVersion.Value = 1;
            }
            // Writes the reset and any newly added entries with their defaults to disk.
            try { File.Save(); } catch { }
        }

        /// <summary>把当前设置写回模块配置文件（BPTropicFree.cfg）。</summary>
        internal static void Save()
        {
            // Does nothing before Init, and write errors are swallowed, leaving the change only in
            // memory.
            try { if (File != null) File.Save(); } catch { }
        }
    }
}
