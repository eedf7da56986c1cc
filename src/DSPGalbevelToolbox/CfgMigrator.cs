/*
 * Fills in a missing config file by going two folder levels up from the target path: first the
 * target file's own folder, then that folder's parent. Each of the parent's other subfolders is
 * checked for a file with the same name. The candidate with the latest last-write time is copied
 * in, and every failure ends in at most one log line.
 */
using System;
using System.IO;
using TropicBeltSpacing;

namespace DSPGalbevelToolbox
{
    // 配置恢复：目标 cfg 不存在时，从其上级目录下的其他子目录中
    // 找最新的同名 cfg 拷贝过来（不覆盖已有文件）。
    // 任何异常一律静默吞掉。
    internal static class CfgMigrator
    {
        public static void RestorePluginCfg(string targetPath, string cfgFileName)
        {
            try
            {
                if (string.IsNullOrEmpty(targetPath) || string.IsNullOrEmpty(cfgFileName)) return;
                if (File.Exists(targetPath)) return;   // 目标 cfg 已存在：不覆盖

                string targetDir = Path.GetDirectoryName(targetPath);
                if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir)) return;

                // Trimming first matters: for a path ending in a separator, GetDirectoryName would
                // return the same folder rather than its parent.
                string parentDir = Path.GetDirectoryName(
                    targetDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrEmpty(parentDir) || !Directory.Exists(parentDir)) return;

                // 找最新的同名 cfg；跳过目标目录和以 "." / "_" 开头的目录。
                string newest = null;
                // Starting at MinValue lets any real timestamp win; the strict > keeps the first
                // folder listed when two times tie.
                DateTime newestUtc = DateTime.MinValue;
                foreach (string sibling in Directory.GetDirectories(parentDir))
                {
                    if (string.Equals(sibling, targetDir, StringComparison.OrdinalIgnoreCase)) continue;
                    string name = Path.GetFileName(sibling) ?? string.Empty;
                    if (name.Length == 0) continue;
                    if (name.StartsWith(".") || name.StartsWith("_")) continue;  // 隐藏 / 系统目录
                    string candidate = Path.Combine(sibling, cfgFileName);
                    if (!File.Exists(candidate)) continue;
                    DateTime t;
                    try { t = File.GetLastWriteTimeUtc(candidate); } catch { continue; }
                    if (t > newestUtc) { newestUtc = t; newest = candidate; }
                }
                if (newest != null)
                {
                    // If the target appears between the existence check and here, Copy throws and
                    // the outer catch only logs it.
                    File.Copy(newest, targetPath, false);   // overwrite=false：不覆盖现有文件
                    Plugin.LogInfo("[DSPGalbevelToolbox] 已从 " + newest + " 迁移配置到 " + targetPath);
                }
            }
            catch (Exception e)
            {
                try { Plugin.LogInfo("[DSPGalbevelToolbox] 配置迁移失败（忽略）：" + e.Message); } catch { }
            }
        }
    }
}
