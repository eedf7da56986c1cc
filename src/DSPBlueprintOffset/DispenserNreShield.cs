/*
 * Installs a Harmony finalizer on DispenserComponent.InternalTick that swallows
 * NullReferenceException and lets other exceptions through, but only under narrow conditions.
 * TryInstall first binds the on/off config entry, then scans the loaded assembly names for both
 * SampleAndHold and NebulaMultiplayerMod, and patches only when the shield is enabled and both are
 * present. The finalizer runs on whichever thread ticks the dispenser, so its hit counter and
 * last-log time are shared and updated through Interlocked. Logging is throttled to one line per
 * 30 s.
 */
using System;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;

namespace DSPBlueprintOffset
{
    // 补货器（DispenserComponent）空引用「兼容护盾」
    //
    // 背景：
    //   - SampleAndHoldSim 与 NebulaMultiplayerMod 同时安装时，补货器 tick 可能在
    //     InternalTick 里抛 NullReferenceException。
    //
    // 护盾做什么、不做什么：
    //   - 只挂一个 Finalizer，且只吞 NullReferenceException；其它异常不吞；
    //   - 捕获后跳过出事的那个补货器本次 tick；
    //   - 不读写存档、不改数据模型；
    //   - 没有同时安装这两个模组时，初始化只做一次程序集名称字符串检查、直接 return，
    //     不挂任何补丁；
    //   - 可用 cfg 关闭（默认开启，显式关闭后连挂载都不做）；
    //   - 节流日志：冷却期内的重复命中一律静默。
    internal static class DispenserNreShield
    {
        private const string ShieldSection = "兼容护盾/Compatibility Shield";
        private const string ShieldKey = "补货器空引用护盾/Dispenser NRE Shield";
        private static ConfigEntry<bool> _enabled;

        /// <summary>
        /// Counts every NRE swallowed since load and is never reset, so log lines show a running
        /// total.
        /// </summary>
        private static int _hitCount;
        /// <summary>
        /// Holds the Environment.TickCount of the last log line, and int.MinValue before the first
        /// one.
        /// </summary>
        private static int _lastLogMs = int.MinValue;
        private const int LogCooldownMs = 30000;

        // 粗略检查本次会话是否同时安装了这两个模组。
        // 只看程序集名称，不引用任何类型、不打任何补丁；任何异常一律视为「未装组合」。
        private static bool ComboPresent()
        {
            bool sampleAndHold = false, nebula = false;
            try
            {
                Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < all.Length; i++)
                {
                    string name;
                    // An assembly whose name can't be read is skipped instead of aborting the
                    // whole check.
                    try { name = all[i].GetName().Name; } catch { continue; }
                    if (string.IsNullOrEmpty(name)) continue;
                    // The match is a case-insensitive substring test, so any assembly name
                    // containing these words counts; the loop returns as soon as both have been
                    // seen.
                    if (!sampleAndHold
                        && name.IndexOf("SampleAndHold", StringComparison.OrdinalIgnoreCase) >= 0)
                        sampleAndHold = true;
                    if (!nebula
                        && name.IndexOf("NebulaMultiplayerMod", StringComparison.OrdinalIgnoreCase) >= 0)
                        nebula = true;
                    if (sampleAndHold && nebula) return true;
                }
            }
            catch { /* 读不了就当没装组合，不补丁 */ }
            return sampleAndHold && nebula;
        }

        internal static void TryInstall(Harmony harmony, ConfigFile cfg)
        {
            try
            {
                if (harmony == null) return;
                // Binding runs before the other checks so the entry appears in the config file
                // even when no patch is applied. With a null cfg, _enabled stays null and the
                // shield counts as enabled.
                _enabled = cfg?.Bind(ShieldSection, ShieldKey, true,
                    "当同时安装 SampleAndHoldSim 与 Nebula 时，拦截补货器（DispenserComponent）tick 中的空引用崩溃：跳过出事补货器本次 tick 而不是打死物流工作线程。只吞 NullReferenceException，其它异常照常抛出。未装这两个模组时本护盾不挂任何补丁。");
                if (_enabled != null && !_enabled.Value)
                {
                    LogToolboxSafe("[护盾] 已在 cfg 中关闭（兼容护盾/补货器空引用护盾），未挂载。");
                    return;
                }
                if (!ComboPresent())
                {
                    LogToolboxSafe("[护盾] 未检测到 SampleAndHoldSim + Nebula 组合，不挂载补货器空引用护盾。");
                    return;   // 最小侵入：没装组合就当护盾不存在
                }

                MethodInfo target = AccessTools.Method(typeof(DispenserComponent), "InternalTick");
                if (target == null)
                {
                    LogToolboxSafe("[护盾] 找不到 DispenserComponent.InternalTick，护盾未挂载。");
                    return;
                }
                // The finalizer is found by its method name as a string, so this literal must
                // match the method declared below.
                MethodInfo fin = AccessTools.Method(typeof(DispenserNreShield), "Finalizer");
                harmony.Patch(target, finalizer: new HarmonyMethod(fin));
                LogToolboxSafe("[护盾] 补货器空引用护盾已挂载：DispenserComponent.InternalTick 只吞 NRE（SampleAndHoldSim×Nebula 组合检测命中）。");
            }
            catch (Exception ex)
            {
                // Any failure during install is logged and swallowed so the rest of the plugin
                // keeps loading.
                LogToolboxSafe("[护盾] 挂载失败（不影响其它功能）：" + ex);
            }
        }

        // Harmony Finalizer：异常即将离开被补丁方法时回调。
        // 仅吞 NullReferenceException（返回 null）；其它异常原样返回，照常抛出。
        internal static Exception Finalizer(Exception __exception)
        {
            if (__exception == null) return null;
            if (!(__exception is NullReferenceException)) return __exception;

            int hits = Interlocked.Increment(ref _hitCount);
            int now = Environment.TickCount;
            int last = Interlocked.CompareExchange(ref _lastLogMs, 0, 0); // 原子读
            // A line is logged on the first hit, when TickCount has wrapped below the stored time,
            // or after more than 30000 ms. For example, with the last log at 100000, a hit at
            // 125000 stays silent and one at 131000 logs.
            bool shouldLog = hits == 1 || now < last || now - last > LogCooldownMs;
            if (shouldLog)
            {
                Interlocked.Exchange(ref _lastLogMs, now);
                LogToolboxSafe("[护盾] 已拦截补货器 tick 空引用 ×" + hits
                    + "（跳过该补货器本次 tick；SampleAndHoldSim×Nebula 组合已知问题，建议把日志反馈给对应模组作者）。");
            }
            return null;   // 已处理，吞掉
        }

        private static void LogToolboxSafe(string msg)
        {
            // Logging failures are swallowed so they can never escape from the finalizer or the
            // install path.
            try { BlueprintOffsetPlugin.LogToolbox(msg); } catch { }
        }
    }
}
