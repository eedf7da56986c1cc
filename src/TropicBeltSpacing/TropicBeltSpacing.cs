/*
 * Installs the belt-spacing patches at startup, toggles spacing with a hotkey each frame, and
 * turns a latitude table into a belt spacing in grid cells. Plugin.Awake loads the config first
 * and passes its latitude and spacing strings to TropicBands.Reload. Only after that does it apply
 * each patch class, one at a time. Update reads the shared EnableSpacing entry, flips it when the
 * hotkey fires and saves it. TropicBands keeps static state that every lookup reads, and only
 * Reload rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TropicBeltSpacing
{
    // ------------------------------------------------------------------
    //  插件主入口：管理生命周期与全局开关。
    // ------------------------------------------------------------------
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "TropicBeltSpacing";
        public const string Name = "Tropic Belt Spacing";
        public const string Version = "1.7.0";

        /// <summary>
        /// Awake sets this, and LogInfo and LogError do nothing while it is still null.
        /// </summary>
        internal static Plugin Instance;
        internal static Harmony HarmonyInstance;
        /// <summary>
        /// Set by the first exception that reaches Update's outer catch and never cleared, so
        /// Update stays idle for the rest of the session.
        /// </summary>
        private static bool _updateBroken;
        /// <summary>
        /// Time of the last off-state tip. Starting far in the past lets the first tip appear as
        /// soon as its conditions hold.
        /// </summary>
        private static float _offTipAt = -1e9f;

        private void Awake()
        {
            Instance = this;

            // If the config or the latitude table fails to load, Awake returns before Harmony is
            // created, so no patch is applied.
            try
            {
                ModConfig.Init(Config);
                TropicBands.Reload(
                    ModConfig.BandLatitudes.Value,
                    ModConfig.SpacingPerBand.Value,
                    ModConfig.EquatorBandCells.Value,
                    ModConfig.PolarBandCells.Value);
            }
            catch (Exception e)
            {
                Logger.LogError("配置初始化失败 / config init failed: " + e);
                return;
            }

            HarmonyInstance = new Harmony(Guid);

            // 分开打补丁：单个目标缺失不会中断整个补丁类。
            PatchSafe(typeof(PatchGridSnap), "PlanetGrid.SnapLineNonAlloc (间距核心)");
            PatchSafe(typeof(PatchAuxThin), "PlanetAuxData.SnapLineNonAlloc (兜底重采样)");
            PatchSafe(typeof(PatchAuxKeepHeight), "PlanetAuxData.SnapLineNonAlloc (保持高度入口拉平)");
            PatchSafe(typeof(PatchFlatten), "BuildTool_Path.DeterminePreviews (自动拉平)");
            PatchSafe(typeof(PatchForceConnect), "BuildTool_Path.CheckBuildConditions (强制连接/无视太近)");
            Compat.Install(HarmonyInstance);

            Logger.LogInfo(Name + " " + Version + " 已加载 / loaded.");
            Logger.LogInfo("  开关快捷键 / toggle hotkey = " + ModConfig.ToggleHotKey.Value +
                "   (默认 F9；本模组没有游戏内 UI，全部设置都在 BepInEx\\config\\TropicBeltSpacing.cfg)");
            Logger.LogInfo("  当前状态 / spacing = " +
                (ModConfig.EnableSpacing.Value ? "开启（省料间距）" : "关闭（原版间距）"));
        }

        /// <summary>
        /// Logs success or the full exception under the given label. The exception never leaves
        /// this method, so the later calls in Awake still run.
        /// </summary>
        private void PatchSafe(Type patchType, string label)
        {
            try
            {
                HarmonyInstance.PatchAll(patchType);
                Logger.LogInfo("  补丁成功 / patch OK: " + label);
            }
            catch (Exception e)
            {
                Logger.LogError("  补丁失败 / patch FAILED: " + label + " -> " + e);
            }
        }

        private void Update()
        {
            if (_updateBroken)
            {
                return;
            }

            try
            {
                // 兜底温和闪烁提示（仅就绪后）：开关关着却在造带子时，
                // 每 10 分钟最多弹 1 条，其余时候只认按键。
                if (!ModConfig.EnableSpacing.Value)
                {
                    try
                    {
                        // realtimeSinceStartup does not follow Time.timeScale, so the 600-second
                        // gap is counted in real seconds.
                        float now = Time.realtimeSinceStartup;
                        if (now - _offTipAt >= 600f &&
                            DSPBlueprintOffset.BeltHeightInput.ActiveBeltTool() != null)
                        {
                            // The stamp is set before the popup, so a popup that throws still
                            // waits the full gap before the next try.
                            _offTipAt = now;
                            try
                            {
                                UIRealtimeTip.Popup(DSPBlueprintOffset.L10n.T(
                                    "回归线传送带间距当前已关闭（原版 1 格间距）——按 F9 或在工具箱中开启",
                                    "Belt spacing is OFF (vanilla 1-grid) — press F9 or enable it in the toolbox"),
                                    true, 0);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // Everything below runs only on a frame where the hotkey reports a press.
                if (!Hotkeys.TogglePressed())
                {
                    return;
                }

                // The new state is set in memory before the save, so a failed save still switches
                // spacing for this session.
                bool on = !ModConfig.EnableSpacing.Value;
                ModConfig.EnableSpacing.Value = on;
                try { ModConfig.Save(); }
                catch (Exception se) { Logger.LogError("[TropicBeltSpacing] 配置落盘失败（不影响本次开关）: " + se.Message); }

                string text = on
                    ? DSPBlueprintOffset.L10n.T("回归线传送带间距：已开启（省料间距）", "Tropic belt spacing: ON (material saving)")
                    : DSPBlueprintOffset.L10n.T("回归线传送带间距：已关闭（原版间距）", "Tropic belt spacing: OFF (vanilla spacing)");
                try
                {
                    UIRealtimeTip.Popup(text, true, 0);
                }
                catch
                {
                }

                Logger.LogInfo("[TropicBeltSpacing] " + text);
            }
            catch (Exception e)
            {
                // Any exception the inner catches miss lands here and also turns off hotkey
                // handling until restart.
                _updateBroken = true;
                Logger.LogError("[TropicBeltSpacing] Update 已停用以免刷屏（更新模组后重进游戏恢复）：" + e);
            }
        }

        /// <summary>
        /// If unpatching throws, the save is skipped. Either failure is only logged.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (HarmonyInstance != null)
                {
                    HarmonyInstance.UnpatchSelf();
                }
                ModConfig.Save();
            }
            catch (Exception e)
            {
                Logger.LogError(e);
            }
        }

        internal static void LogInfo(string message)
        {
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Logger.LogInfo(message);
            }
        }

        internal static void LogError(string message)
        {
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Logger.LogError(message);
            }
        }

        // ======== 轻量快捷键接口（只提供不做决策）========

        /// <summary>当前开关快捷键文本，显示用；未初始化时为 "F9"。</summary>
        internal static string GetToggleHotkeyText()
        {
            try
            {
                if (ModConfig.ToggleHotKey == null)
                {
                    return "F9";
                }
                // Falls back to "F9" when the entry is missing or reading it throws.
                KeyboardShortcut ks = ModConfig.ToggleHotKey.Value;
                return ks.ToString();
            }
            catch
            {
                return "F9";
            }
        }

        /// <summary>写入新的开关快捷键并落盘，返回其文本；失败返回 null。</summary>
        internal static string TrySetToggleHotkey(KeyCode main, KeyCode[] modifiers)
        {
            try
            {
                if (ModConfig.ToggleHotKey == null)
                {
                    return null;
                }
                // Null modifiers become an empty array. The returned text is read back from the
                // entry after the save.
                ModConfig.ToggleHotKey.Value = new KeyboardShortcut(main, modifiers ?? new KeyCode[0]);
                ModConfig.Save();
                return ModConfig.ToggleHotKey.Value.ToString();
            }
            catch
            {
                return null;
            }
        }
    }

    // ------------------------------------------------------------------
    //  回归线带划分：按纬度表把 0°~90° 切成若干区域，
    //  第 1 区域 = 赤道（默认 1.8 格）→ 最后区域 = 极点（默认 1.6 格）；
    //  未给出每带间距时按区域序号线性插值。
    // ------------------------------------------------------------------
    internal static class TropicBands
    {
        /// <summary>每带间距（格），按带赤道→极地排列；为 null 时线性插值。</summary>
        private static float[] _perBand;
        public const float EquatorCellMeters = 1.2566371f; // PI*0.4

        /// <summary>默认回归线纬度表（0=赤道 … 90=极点）。</summary>
        public static readonly float[] DefaultLatitudes = new float[]
        {
            0f, 28.8f, 46.8f, 55.8f, 64.8f, 70.2f, 75.6f, 79.2f, 82.8f, 84.6f, 86.4f, 88.2f, 90f
        };
        /// <summary>
        /// Starts as a copy of the default table, so lookups work before Reload runs.
        /// </summary>
        private static float[] _latitudes = (float[])DefaultLatitudes.Clone();
        /// <summary>
        /// Endpoints for interpolation, used only when no per-band list matches the band count.
        /// </summary>
        private static float _equatorCells = 1.8f;
        private static float _polarCells = 1.6f;
        /// <summary>
        /// Empty after a clean Reload. Otherwise it holds the last problem Reload found.
        /// </summary>
        private static string _warning = string.Empty;

        public static float[] Latitudes { get { return _latitudes; } }
        /// <summary>
        /// A table of n bounds makes n-1 bands. The floor of 1 covers a table with fewer than two
        /// entries.
        /// </summary>
        public static int BandCount { get { return Mathf.Max(1, _latitudes.Length - 1); } }
        public static string Warning { get { return _warning; } }

        /// <summary>
        /// Rebuilds the table: parse, drop values outside 0–90, sort, fall back to the defaults
        /// when fewer than two remain, then make sure 0 and 90 are the ends. Example: "60,30,120"
        /// keeps 30 and 60 and becomes 0,30,60,90, which is three bands. Duplicate values stay and
        /// form a zero-width band that BandIndex never returns.
        /// </summary>
        public static void Reload(string latitudeCsv, string perBandCsv, float equatorCells, float polarCells)
        {
            _equatorCells = equatorCells;
            _polarCells = polarCells;
            _warning = string.Empty;

            // 解析纬度表
            List<float> lat = ParseFloats(latitudeCsv);
            lat.RemoveAll(delegate(float v) { return v < 0f || v > 90f; });
            lat.Sort();
            if (lat.Count < 2)
            {
                _warning = "回归线纬度表无效，已改用默认表。";
                lat = new List<float>((float[])DefaultLatitudes);
            }
            // The thresholds allow for float rounding, so an existing 0 or 90 is not added a
            // second time.
            if (lat[0] > 0.001f)
            {
                lat.Insert(0, 0f);
            }
            if (lat[lat.Count - 1] < 89.999f)
            {
                lat.Add(90f);
            }
            // Latitudes must be stored before the per-band check, because BandCount reads them.
            _latitudes = lat.ToArray();

            List<float> pb = ParseFloats(perBandCsv);
            // The per-band list is used only when its length equals the band count exactly. An
            // empty list quietly selects interpolation, while a list of the wrong size also sets a
            // warning.
            if (pb.Count == BandCount)
            {
                _perBand = pb.ToArray();
            }
            else
            {
                if (pb.Count > 0)
                {
                    _warning = "SpacingPerBand 数量(" + pb.Count + ")与带数(" + BandCount + ")不一致，已改用线性插值。";
                }
                _perBand = null;
            }
        }

        /// <summary>
        /// Splits on commas, semicolons, spaces and tabs, then parses with the invariant culture,
        /// so "1,5" gives two numbers, not 1.5. Pieces that fail to parse are skipped, and a null
        /// or empty string gives an empty list.
        /// </summary>
        private static List<float> ParseFloats(string csv)
        {
            List<float> list = new List<float>();
            if (string.IsNullOrEmpty(csv))
            {
                return list;
            }
            string[] parts = csv.Split(new char[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                float v;
                if (float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    list.Add(v);
                }
            }
            return list;
        }

        /// <summary>纬度 → 区域下标（0=赤道带 … BandCount-1）。</summary>
        public static int BandIndex(float absLatitudeDeg)
        {
            // The sign is dropped, so southern latitudes map like northern ones.
            float lat = Mathf.Abs(absLatitudeDeg);
            // Returns the first band whose upper bound lies above the latitude, so a bound belongs
            // to the band above it. With the default table, 50° first falls below 55.8 at i=2
            // (46.8–55.8). 90° matches no band and falls through to the last one.
            for (int i = 0; i < BandCount; i++)
            {
                if (lat < _latitudes[i + 1])
                {
                    return i;
                }
            }
            return BandCount - 1;
        }

        /// <summary>某区域应使用的基线间距（格）。</summary>
        public static float CellsForLatitude(float absLatitudeDeg)
        {
            // A per-band value wins. Otherwise spacing moves linearly from equator to pole by band
            // index, not by latitude. With the 12 default bands, band 2 gets t=2/11, so
            // 1.8+(1.6-1.8)*2/11 ≈ 1.764 cells.
            int band = BandIndex(absLatitudeDeg);
            if (_perBand != null && band < _perBand.Length) return _perBand[band];
            if (BandCount <= 1)
            {
                return _equatorCells;
            }
            float t = (float)band / (float)(BandCount - 1);
            return Mathf.Lerp(_equatorCells, _polarCells, t);
        }

        public static float CellsForPosition(Vector3 planetLocalPos)
        {
            // Latitude is the arcsine of the normalized y, clamped against rounding just past ±1.
            // A zero vector normalizes to zero and reads as the equator.
            return CellsForLatitude(Mathf.Asin(Mathf.Clamp(planetLocalPos.normalized.y, -1f, 1f)) * Mathf.Rad2Deg);
        }

        public static float LatitudeOf(Vector3 planetLocalPos)
        {
            return Mathf.Asin(Mathf.Clamp(planetLocalPos.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        /// <summary>区域的纬度范围文本（如 "55.8°~64.8°"）。</summary>
        public static string BandLabel(int index)
        {
            // An index outside the table gives "?" instead of throwing.
            if (index < 0 || index + 1 >= _latitudes.Length)
            {
                return "?";
            }
            return _latitudes[index].ToString("0.#") + "° ~ " + _latitudes[index + 1].ToString("0.#") + "°";
        }

        /// <summary>供配置文件展示的完整对照表。</summary>
        public static string TableText()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < BandCount; i++)
            {
                sb.Append(BandLabel(i));
                sb.Append("  →  ");
                // Each row looks up spacing at the band's midpoint, so the table shows exactly
                // what CellsForLatitude returns inside that band.
                sb.Append(CellsForLatitude((_latitudes[i] + _latitudes[i + 1]) * 0.5f).ToString("0.000"));
                sb.Append(" 格");
                if (i < BandCount - 1) sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}
