/*
 * Holds the settings and helpers behind the inserter slide that Patch_InserterAdvance applies
 * while a hotkey is held. Init binds the enable flag, hotkey and distance, performs a one-time
 * hotkey rewrite guarded by a stored flag, and reparses the combo whenever that setting changes.
 * Active combines the enable flag with the live key state. IsBelt tells belts from buildings
 * through a delegate to BuildTool's ObjectIsBelt. ApplyBothEndIndent lengthens a preview whose
 * ends both touch buildings, bounded by total length and grid segment count.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// 分拣器伸入：拉爪子（分拣器）连接到建筑（非传送带）时，
    /// 按住快捷键（默认 LeftAlt + LeftControl）整个爪子向建筑滑动，头伸进建筑端口，松开恢复。
    ///
    /// 数据存储：cfg [分拣器伸入/InserterAdvance] 段
    ///   ├ 启用分拣器伸入 true（开启后功能生效）
    ///   ├ 快捷键 LeftAlt + LeftControl
    ///   └ 伸入距离（格） = 0.27（正值向建筑伸入；负值反向退出；0=关闭）
    /// </summary>
    internal static class InserterAdvance
    {
        internal static ConfigEntry<bool> Enable;
        internal static ConfigEntry<string> Hotkey;
        internal static ConfigEntry<float> Distance;

        // v3.3.7 默认快捷键改为 LeftAlt + LeftControl：
        // 裸 LeftControl 与官方“复制设置 Ctrl+C / 粘贴 Ctrl+V”起手键重叠。
        // cfg 未迁移过时一次性把历史默认 "LeftControl" 改为 "LeftAlt + LeftControl"；其他组合保留不动。
        private static ConfigEntry<bool> _hkMigrated337;

        internal static bool FeatureOn => Enable != null && Enable.Value;
        /// <summary>
        /// Evaluated on every read, so it reflects the key state each time the postfix checks it.
        /// </summary>
        internal static bool Active => FeatureOn && KeyHeld();

        internal static void Init(ConfigFile cfg)
        {
            Enable = cfg.Bind(
                "分拣器伸入/InserterAdvance", "启用分拣器伸入", true,
                "开启后，拉爪子（分拣器）连接到建筑（非传送带）时按住快捷键：整个爪子（底座+臂+头）向建筑滑动（默认 0.27 格，可改），头充分伸进建筑端口。松开快捷键恢复原版位置。可在工具窗口「快捷键修改」页开关。");

            // v3.3.7：默认快捷键由裸 LeftControl 改为 LeftAlt + LeftControl（避免冲掉官方 Ctrl 系起手键）。
            Hotkey = cfg.Bind(
                "分拣器伸入/InserterAdvance", "快捷键", "LeftAlt + LeftControl",
                "按住该键时伸入生效。键名用 KeyCode 枚举名、+ 分隔，例如 LeftControl 或 LeftAlt + LeftControl。修改后立即生效。v3.3.7 起默认改为 LeftAlt + LeftControl：裸 LeftControl 会与官方“Ctrl+C 复制设置/Ctrl+V 粘贴”起手键重叠（按 Ctrl+C 时模组会误判为伸入激活），红线要求不碰官方默认快捷键。");

            // v3.3.7 一次性迁移：cfg 未迁移过且历史仍是裸 LeftControl 时，升级为 LeftAlt + LeftControl。
            _hkMigrated337 = cfg.Bind(
                "分拣器伸入/InserterAdvance", "快捷键已迁移3.3.7", false,
                "内部使用：记录 v3.3.7 快捷键默认值迁移是否已执行，请勿手动修改。");
            // Runs once per cfg. Only the exact stored text LeftControl is rewritten, and the flag
            // is set either way, so a later deliberate choice of bare LeftControl is kept.
            if (!_hkMigrated337.Value)
            {
                if (Hotkey.Value == "LeftControl") Hotkey.Value = "LeftAlt + LeftControl";
                _hkMigrated337.Value = true;
            }

            Distance = cfg.Bind(
                "分拣器伸入/InserterAdvance", "伸入距离（格）", 0.27f,
                "整体向建筑滑动的距离，单位：格（1 格 = 1 米，与分拣器 1/2/3 级臂长同单位）。正值 = 向建筑伸入（头伸进模型）；负值 = 反向退出；0 = 关闭效果。");

            // This subscription keeps _mainKey and _modKeys in step with edits made through the
            // cfg or the toolbox page.
            Hotkey.SettingChanged += delegate { ParseHotkey(); };
            ParseHotkey();
        }

        internal static void ParseHotkey()
        {
            // On a failed parse the combo falls back to LeftAlt as the main key with LeftControl
            // as modifier.
            if (DSPGalbevelToolbox.HotkeyHub.TryParse(Hotkey != null ? Hotkey.Value : null, out var m, out var mods))
            {
                _mainKey = m;
                _modKeys = mods ?? new KeyCode[0];
            }
            else
            {
                _mainKey = KeyCode.LeftAlt;
                _modKeys = new[] { KeyCode.LeftControl };
            }
        }

        private static bool KeyHeld()
        {
            try
            {
                // The main key and every modifier must be held. Extra keys held at the same time
                // do not block the check.
                if (!Input.GetKey(_mainKey)) return false;
                for (int i = 0; i < _modKeys.Length; i++) if (!Input.GetKey(_modKeys[i])) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 两端都连建筑时，将 lpos 与 lpos2 沿连线各向外伸出 ind（A 端后退、B 端前进）。
        /// 伸入量受限：两端伸出后总长不超过 7.35；若伸出后跨越的网格段数超过上限，按比例缩小。
        /// 返回实际伸出量；无法伸出时返回 -1。
        /// </summary>
        internal static float ApplyBothEndIndent(BuildPreview bp, PlanetGrid mainGrid, float ind)
        {
            Vector3 span = bp.lpos2 - bp.lpos;
            float length = span.magnitude;
            if (length < 0.001f) return -1f;
            Vector3 u = span / length; // unit A→B

            // 限制单侧伸入量，使伸出后总长不超过 7.35。
            ind = Mathf.Min(ind, (7.35f - length) * 0.5f);
            if (ind <= 0.02f) return -1f;

            if (mainGrid != null)
            {
                try
                {
                    Vector3 mid = (bp.lpos + bp.lpos2) * 0.5f;
                    // Segments are counted from the midpoint. If lengthening would pass
                    // MaxBeltSegments, ind is scaled by the remaining segment headroom over the
                    // added segments. For example, ind 0.4 with origSeg 3.0 and trialSeg 4.0 gives
                    // 0.4 × 0.7 / 1.0 = 0.28.
                    float origSeg = mainGrid.CalcSegmentsAcross(mid, bp.lpos, bp.lpos2);
                    if (origSeg > MaxBeltSegments) return -1f; // 原长已超上限，不伸出

                    float trialSeg = mainGrid.CalcSegmentsAcross(mid, bp.lpos - u * ind, bp.lpos2 + u * ind);
                    if (trialSeg > MaxBeltSegments)
                    {
                        float extra = trialSeg - origSeg;
                        if (extra <= 0.0001f) return -1f;
                        ind = ind * (MaxBeltSegments - origSeg) / extra;
                        if (ind <= 0.02f) return -1f;
                    }
                }
                catch { /* 计算失败时按未校验的伸入量处理 */ }
            }

            // Both ends move apart along A→B by the same amount, so the midpoint stays put.
            bp.lpos  -= u * ind;
            bp.lpos2 += u * ind;
            return ind;
        }



        // 判定物件是否传送带（复用游戏 BuildTool 自身的 ObjectIsBelt，反射失败时静默返回 false）。
        private static void InitIsBelt()
        {
            // The flag is set before the lookup, so a failed reflection is never retried and
            // IsBelt keeps returning false.
            if (_isBeltInit) return;
            _isBeltInit = true;
            try
            {
                _isBeltM = AccessTools.Method(typeof(BuildTool), "ObjectIsBelt");
                if (_isBeltM != null) _isBeltDelegate = (Func<BuildTool, int, bool>)Delegate.CreateDelegate(typeof(Func<BuildTool, int, bool>), _isBeltM);
            }
            catch { /* 委托创建失败时静默跳过，游戏功能不受影响 */ }
        }
        internal static bool IsBelt(BuildTool tool, int objId)
        {
            try
            {
                InitIsBelt();
                // Non-positive ids never count as belts.
                if (_isBeltDelegate != null) return objId > 0 && _isBeltDelegate(tool, objId);
            }
            catch { }
            return false;
        }
        // ---------- 字段 ----------
        private const float MaxBeltSegments = 3.7f;
        private static KeyCode _mainKey = KeyCode.LeftAlt;
        private static KeyCode[] _modKeys = new KeyCode[] { KeyCode.LeftControl };
        private static System.Reflection.MethodInfo _isBeltM;
        private static bool _isBeltInit;
        private static Func<BuildTool, int, bool> _isBeltDelegate;
    }
}
