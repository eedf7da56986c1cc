/*
 * Hooks two blueprint routines with Harmony. The SnapTropic prefix skips the original when both
 * the master and ignore-limits switches are on. The RefreshBuildPreview postfix hands the computed
 * previews to Core, which clears tropic-related conditions and, with uniform placement on,
 * rebuilds each preview from the cursor anchor plus the building's cell offset times a fixed
 * pitch, widening the east-west pitch by 1/cos of the anchor latitude. Multi-area blueprints first
 * get per-area offsets from ResolveAreaOffsets, and sorter-like pairs are turned by RebasePreview
 * rather than rebuilt.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BPTropicFree
{
    /// <summary>
    /// 蓝图回归线自由摆放模块 —— 核心补丁（统一刚性摆放）。
    ///
    /// · 总开关与「无视回归线限制」同时打开时跳过 SnapTropic 回归线吸附。
    /// · 在 RefreshBuildPreview 之后：
    ///   - 清除回归线相关建造条件(45~48)与大网格回归线条件；
    ///   - 把每个预览按「光标锚点 + 蓝图格数 × 统一格距」重新摆放。
    ///     纬向格距 = GetLatitudeRadPerGrid(segment)，经向格距再除以 cos(锚点纬度)，
    ///     蓝图物理尺寸在任意纬度恒定；cos 连续 → 跨回归线不跳变。
    ///   - 分拣器与 4 段区域的预览只转动 lpos / lpos2 的方向（保留长度与相对旋转）。
    ///   - 多区域蓝图按 parentIndex 链累加各区域的经纬偏移。
    /// </summary>
    internal static class TropicFreePatch
    {
        // ---------- 常量 ----------
        private const float HalfPi       = (float)(Math.PI / 2.0);
        /// <summary>
        /// Height above the surface is realRadius + localOffset_z × HeightStep + HeightBase; for z
        /// = 3 that is realRadius + 4.0000002 + 0.2.
        /// </summary>
        private const float HeightStep   = 1.3333334F;
        private const float HeightBase   = 0.2F;
        /// <summary>
        /// Dividing yaw by YawQuot and flooring gives a quarter-turn index: 90 gives 1, 180 gives
        /// 2, 270 gives 3, below YawQuot gives 0.
        /// </summary>
        private const float YawQuot      = 89.9F;

        // 回归线相关建造条件的编号范围（45~48）
        private const int FirstTropicCondition = 45;
        private const int LastTropicCondition  = 48;

        // ---------- 错误报告门控 ----------
        private static bool _errorLogged;

        // 摆放统计日志节流（每秒最多一条）
        private static int _pendingLogCount;

        // 区域偏移解析的复用缓冲
        private static float[] _areaLngBuf, _areaLatBuf;
        /// <summary>
        /// Scratch arrays reused by ResolveAreaOffsets, grown only when a blueprint has more areas
        /// than any before; contents are valid only until the next call.
        /// </summary>
        private static bool[] _areaDoneBuf;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BlueprintUtils), "SnapTropic")]
        public static bool SnapTropic_Prefix()
        {
            // 总开关与「无视回归线限制」都打开时跳过原版的回归线吸附。
            if (ModConfig.Enable.Value && ModConfig.IgnoreTropicLimits.Value)
                return false;
            return true;
        }

        /// <summary>
        /// 原版 RefreshBuildPreview 算完之后重新摆放预览。
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BlueprintUtils), "RefreshBuildPreview")]
        public static void RefreshBuildPreview_Postfix(
            PlanetData _planet, BlueprintData _blueprintData, BuildPreview[] _bpArray,
            UnityEngine.Vector3[] _dots, int _dotsCursor, IntVector4[] _tropicGratBoxConditionInfo,
            float _yaw, int _segmentCnt)
        {
            try
            {
                Core(_planet,   _blueprintData, _bpArray,
                     _dots,    _dotsCursor,   _tropicGratBoxConditionInfo,
                     _yaw,     _segmentCnt);
            }
            catch (Exception ex)
            {
                // Only the first exception in a session is logged, so a fault repeating on every
                // refresh cannot flood the log; that refresh keeps whatever Core wrote before
                // throwing.
                if (_errorLogged) { return; }
                _errorLogged = true;
                TropicFreeFeature.LogError("[BPTropicFree] RefreshBuildPreview 后置补丁异常（本会话内不再重复报告）：" + ex);
            }
        }

        // ==================== 核心重摆逻辑 ====================

        private static void Core(
            PlanetData planet,   BlueprintData bpData,  BuildPreview[] bpArray,
            UnityEngine.Vector3[] dots, int dotsCursor, IntVector4[] gratBoxConditions,
            float yaw,           int segmentCnt)
        {
            // 总开关关闭时保持原版行为
            if (ModConfig.Enable == null || !ModConfig.Enable.Value) return;
            // A cursor count of zero or less gives no anchor, so the original previews stay as
            // computed.
            if (planet == null || bpData == null || bpArray == null || dots == null || dotsCursor <= 0) return;

            BlueprintBuilding[] bldgs = bpData.buildings;
            if (bldgs == null || bldgs.Length == 0) return;

            BlueprintArea[] areas = bpData.areas;
            int bldgCount = bldgs.Length;
            int areaCount = (areas != null ? areas.Length : 1);
            // 多区域蓝图只按第一个格点展开
            int gridCount = (areaCount > 1 ? 1 : dotsCursor);

            bool ignoreLimits = ModConfig.IgnoreTropicLimits.Value;
            bool uniformGrid = ModConfig.UniformRigidGrid.Value;
            // With both feature switches off there is nothing to change, even when the master
            // switch is on.
            if (!ignoreLimits && !uniformGrid) return;

            int dir90 = Mathf.FloorToInt(yaw / YawQuot);
            float lngSignX = (dir90 == 1 || dir90 == 2) ? -1F :  1F;
            // These signs mirror offsets per quarter-turn: with yaw 180, dir90 is 2, so both signs
            // are −1 and a rotated offset of (3, 2) cells lands at (−3, −2).
            float latSignY = (dir90 == 2 || dir90 == 3) ? -1F :  1F;

            // Base pitch in radians per cell for this segment count; north-south it is used
            // unchanged at every latitude, so the blueprint's north-south size stays fixed.
            float latitudePitch = BlueprintUtils.GetLatitudeRadPerGrid(segmentCnt);
            float planetRadius = planet.realRadius;

            // ---------- 每区域偏移（经纬弧度） ----------
            float[] areaOffLng = null, areaOffLat = null;
            if (areaCount > 1 && areas != null)
                ResolveAreaOffsets(areas, bpData.primaryAreaIdx, out areaOffLng, out areaOffLat);

            int refreshed = 0;   // 重摆的预览数（用于验证日志）

            for (int gridIdx = 0; gridIdx < gridCount; ++gridIdx)
            {
                // 归一化格点 -> 锚点 (lng0,lat0)
                UnityEngine.Vector3 d = dots[gridIdx];
                d.Normalize();
                float lng0 = 0F, lat0 = 0F;
                BlueprintUtils.GetLongitudeLatitudeRad(d, ref lng0, ref lat0);
                lat0 = Mathf.Clamp(lat0, -HalfPi, HalfPi);
                // 统一刚性格距 = 基准格 lat/segment，经向再按锚点纬度做 1/cos 补偿，
                // 所有建筑 = 光标锚点 + 蓝图格数 × 格距 → 蓝图物理尺寸恒定不变形，cos 连续。
                float cosLat = Mathf.Clamp(Mathf.Cos(Mathf.Abs(lat0)), 0.2F, 1F);
                // East-west cells shrink by cos(latitude), so the longitude pitch is divided by
                // it: at 60° cos is 0.5 and lngPitch doubles; cos is floored at 0.2, so near the
                // poles the pitch grows at most fivefold.
                float lngPitch = latitudePitch / cosLat;
                float latPitch = latitudePitch;

                for (int k = 0; k < bldgCount; ++k)
                {
                    // Previews are stored grid point by grid point: with 10 buildings, building 3
                    // of grid point 2 is at index 23; indexes past the array's end are skipped.
                    int i = gridIdx * bldgCount + k;
                    if (i >= bpArray.Length) break;
                    BuildPreview preview = bpArray[i];
                    if (preview == null || preview.desc == null) continue;

                    // 把回归线相关的建造条件清掉（45/46/47/48）
                    if (ignoreLimits)
                    {
                        int ec = (int)preview.condition;
                        if (ec >= FirstTropicCondition &&
                            ec <= LastTropicCondition)
                        { preview.condition = EBuildCondition.Ok; }
                    }

                    if (uniformGrid)
                    {
                        BlueprintBuilding bb   = bldgs[k];
                        // An area index outside the known areas falls back to area 0, and a
                        // missing offset entry to zero.
                        int bbAreaIdx = (bb.areaIndex >= 0 && bb.areaIndex < areaCount) ? bb.areaIndex : 0;
                        float offLng = (areaOffLng != null && bbAreaIdx < areaOffLng.Length) ? areaOffLng[bbAreaIdx] : 0F;
                        float offLat = (areaOffLat != null && bbAreaIdx < areaOffLat.Length) ? areaOffLat[bbAreaIdx] : 0F;

                        // 分拣器与 4 段区域的建筑：lpos / lpos2 两端分别转到新方向，
                        // 其余建筑直接按新经纬重新计算位置与旋转。
                        bool areaSegN4 = (areas != null && bbAreaIdx < areas.Length
                                          && areas[bbAreaIdx] != null && areas[bbAreaIdx].areaSegments == 4);
                        // Either case routes the preview to RebasePreview, which keeps each end's
                        // distance from the planet centre and its relative rotation.
                        bool pairBySegN4 = preview.desc.isInserter || areaSegN4;

                        // 按 yaw 旋转后的蓝图格数（起点 / 终点）
                        UnityEngine.Vector2 xy0 = BlueprintUtils.TransitionWidthAndHeight(yaw, bb.localOffset_x,  bb.localOffset_y);
                        UnityEngine.Vector2 xy2 = BlueprintUtils.TransitionWidthAndHeight(yaw, bb.localOffset_x2, bb.localOffset_y2);
                        float x0 = xy0.x, y0 = xy0.y, x2 = xy2.x, y2 = xy2.y;

                        if (pairBySegN4)
                        {
                            UnityEngine.Vector3 dirR  = DirFor(lng0, lat0, x0 + offLng, y0 + offLat,
                                                               lngPitch, latPitch, lngSignX, latSignY);
                            UnityEngine.Vector3 dirR2 = DirFor(lng0, lat0, x2 + offLng, y2 + offLat,
                                                               lngPitch, latPitch, lngSignX, latSignY);
                            // The result counts changed ends, so one sorter adds 0, 1 or 2 to the
                            // log total.
                            refreshed += RebasePreview(preview, dirR,  dirR2);
                        }
                        else
                        {
                            // 普通建筑：直接经纬
                            float blLng = lng0 + (x0 + offLng) * lngPitch * lngSignX;
                            float blLat = lat0 + (y0 + offLat) * latPitch * latSignY;
                            // Clamping holds a building that would cross a pole at the pole.
                            blLat = Mathf.Clamp(blLat, -HalfPi, HalfPi);
                            float blLng2 = lng0 + (x2 + offLng) * lngPitch * lngSignX;
                            float blLat2 = lat0 + (y2 + offLat) * latPitch * latSignY;
                            blLat2 = Mathf.Clamp(blLat2, -HalfPi, HalfPi);
                            UnityEngine.Vector3 udir  = BlueprintUtils.GetDir(blLng,  blLat);
                            UnityEngine.Vector3 udir2 = BlueprintUtils.GetDir(blLng2, blLat2);
                            // Position is the direction scaled to planet radius plus the stored
                            // height steps; unlike the paired branch, the previous length of lpos
                            // is not kept.
                            preview.lpos  = udir  * (planetRadius + bb.localOffset_z  * HeightStep + HeightBase);
                            preview.lpos2 = udir2 * (planetRadius + bb.localOffset_z2 * HeightStep + HeightBase);
                            // 旋转量 = 原 yaw - dir90 个 90°
                            preview.lrot  = Maths.SphericalRotation(udir,  bb.yaw  - dir90 * 90F);
                            // With dir90 = 2, a stored yaw of 270 becomes 90.
                            preview.lrot2 = Maths.SphericalRotation(udir2, bb.yaw2 - dir90 * 90F);
                            preview.tilt  = bb.tilt;
                            ++refreshed;
                        }
                    }
                }
            }

            // ---- 清除大网格回归线条件 ----
            if (ignoreLimits && gratBoxConditions != null)
                for (int i = 0; i < gratBoxConditions.Length; ++i) gratBoxConditions[i] = default(IntVector4);

            // ---- 验证用日志 ----
            if (ModConfig.LogApplied.Value && refreshed > 0)
            {
                // Counts add up across refreshes and are reported at most once per second, then
                // reset; the starting _lastLogAt of −99 makes the first batch log at once.
                _pendingLogCount += refreshed;
                float now = UnityEngine.Time.realtimeSinceStartup;
                if (now - _lastLogAt >= 1F)
                {
                    _lastLogAt = now;
                    TropicFreeFeature.LogInfo("[BPTropicFree] 刚性重摆生效 / rigid re-place: " + _pendingLogCount + " previews (size-locked rigid placement)");
                    _pendingLogCount = 0;
                }
            }
        }

        /// <summary>刚性坐标方向（统一刚性格网）：(lng0,lat0) + (cellX, cellY) × (lngPitch, latPitch) × (符号) -> Vector3 方向</summary>
        private static UnityEngine.Vector3 DirFor(float lng0, float lat0,
                                                  float cellX, float cellY,
                                                  float lngPitch, float latPitch,
                                                  float sx, float sy)
        {
            float lng = lng0 + cellX * lngPitch * sx;
            float lat = lat0 + cellY * latPitch * sy;
            lat = Mathf.Clamp(lat, -HalfPi, HalfPi);
            return BlueprintUtils.GetDir(lng, lat);
        }

        /// <summary>对预览的 lpos / lpos2 重设方向并保持相对原始蓝图的局部旋转关系（lrot = R·old_lrot），返回实际改动条数</summary>
        private static int RebasePreview(BuildPreview p, UnityEngine.Vector3 dirR, UnityEngine.Vector3 dirR2)
        {
            int changed = 0;
            // Each end is handled on its own; an end at the origin, or whose direction already
            // matches, is left untouched.
            float m0 = p.lpos.magnitude;
            if (m0 > 1e-5F)
            {
                UnityEngine.Vector3 oldDir = p.lpos / m0;
                if ((oldDir - dirR).sqrMagnitude > 1e-12F)
                {
                    // The rotation carrying the old direction onto the new one is applied in front
                    // of the existing rotation, so the building's orientation relative to the
                    // surface moves with it.
                    UnityEngine.Quaternion R = UnityEngine.Quaternion.FromToRotation(oldDir, dirR);
                    p.lpos = dirR * m0;
                    p.lrot = R * p.lrot;
                    ++changed;
                }
            }
            float m2 = p.lpos2.magnitude;
            if (m2 > 1e-5F)
            {
                UnityEngine.Vector3 oldDir2 = p.lpos2 / m2;
                if ((oldDir2 - dirR2).sqrMagnitude > 1e-12F)
                {
                    UnityEngine.Quaternion R2 = UnityEngine.Quaternion.FromToRotation(oldDir2, dirR2);
                    p.lpos2 = dirR2 * m2;
                    p.lrot2 = R2 * p.lrot2;
                    ++changed;
                }
            }
            return changed;
        }

        // 解析每个区域对主区域的累积经纬偏移：沿 parentIndex 父子链逐层累加
        // （经度加 tropicAnchor − anchorLocalOffsetX，纬度加 anchorLocalOffsetY），
        // 迭代直到任意深度的嵌套都算出来。
        private static void ResolveAreaOffsets(BlueprintArea[] areas, int primaryIdx,
                                               out float[] oLng, out float[] oLat)
        {
            int n = areas.Length;
            if (_areaLngBuf == null || _areaLngBuf.Length < n)
            {
                _areaLngBuf  = new float[n];
                _areaLatBuf  = new float[n];
                _areaDoneBuf = new bool[n];
            }
            oLng = _areaLngBuf; oLat = _areaLatBuf; bool[] done = _areaDoneBuf;
            // Buffers may be longer than n, so only the first n entries are cleared and used,
            // indexed by array slot.
            Array.Clear(oLng, 0, n); Array.Clear(oLat, 0, n); Array.Clear(done, 0, n);
            // An invalid primary index falls back to slot 0; the primary area is the root with
            // zero offset.
            if (primaryIdx < 0 || primaryIdx >= n) primaryIdx = 0;
            done[primaryIdx] = true;
            // Each pass settles every area whose parent is settled, so a chain of depth d needs d
            // passes; the loop stops once a pass changes nothing, leaving areas in a parent cycle
            // at zero offset.
            for (int pass = 0; pass <= n; ++pass)
            {
                bool progress = false;
                for (int slot = 0; slot < n; ++slot)
                {
                    if (done[slot]) continue;
                    BlueprintArea area = areas[slot];
                    if (area == null) { done[slot] = true; continue; }
                    // An area whose parent index is not found is treated as a root and keeps zero
                    // offset.
                    int pSlot = SlotOfAreaIndex(areas, area.parentIndex);
                    if (pSlot >= 0 && done[pSlot])
                    {
                        // Offsets are in cells and accumulate down the chain: a parent at 5 with a
                        // child whose tropicAnchor is 3 and anchorLocalOffsetX is 1 gives the
                        // child 7.
                        oLng[slot] = oLng[pSlot] + (area.tropicAnchor         - area.anchorLocalOffsetX);
                        oLat[slot] = oLat[pSlot] + area.anchorLocalOffsetY;
                        done[slot] = true; progress = true;
                    }
                    else if (pSlot < 0) { done[slot] = true; progress = true; }
                }
                if (!progress) break;
            }
        }

        // 区域数组并不要求排序：按 index 找位置，找不到返回 -1
        private static int SlotOfAreaIndex(BlueprintArea[] areas, int index)
        {
            if (index < 0) return -1;
            for (int i = 0; i < areas.Length; ++i)
                if (areas[i] != null && areas[i].index == index) return i;
            return -1;
        }

        private static float _lastLogAt = -99f;
    }
}
