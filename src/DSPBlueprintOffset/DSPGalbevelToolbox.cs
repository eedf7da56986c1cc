/*
 * Tests whether two rotated boxes overlap using the separating-axis method, builds such boxes from
 * the game's collider data and moves a local box to a world pose. Data goes FromColliderData, then
 * BindToPose, then ObbObb. Box colliders keep their rotation, while other shapes become padded
 * axis-aligned boxes. GmpCompat reads and writes non-public game fields through handles looked up
 * once, when the class is initialized. When a field is missing or access throws, calls do nothing
 * or return a default, and some log a single warning per field name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    // OBB–OBB SAT 精确相交 + ColliderData 转换为盒体。
    internal static class GmpGeometry
    {
        internal static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        /// <summary>
        /// Half-length of a box's shadow on the axis, found by adding each half-extent times the
        /// absolute cosine with that box axis. For example, with u, v and w orthonormal, e =
        /// (1,2,3) and axis = u, the result is 1.
        /// </summary>
        private static float ProjExtent(Vector3 axis, Vector3 u, Vector3 v, Vector3 w, Vector3 e)
        {
            return (e.x * Mathf.Abs(Vector3.Dot(axis, u)))
                 + (e.y * Mathf.Abs(Vector3.Dot(axis, v)))
                 + (e.z * Mathf.Abs(Vector3.Dot(axis, w)));
        }

        // 类 15 SAT（3 + 3 + 9 = 15 轴）；与 AABB-in-AABB 在 AABB 场景下精确等价。
        internal static bool ObbObb(GmpBox a, GmpBox b)
        {
            // Boxes that are separated by no more than EPS still count as overlapping.
            const float EPS = 1e-6f;
            // Turns each box's rotation into its three local axes in world space.
            Vector3 a0 = a.Rotation * Vector3.right;
            Vector3 a1 = a.Rotation * Vector3.up;
            Vector3 a2 = a.Rotation * Vector3.forward;
            Vector3 b0 = b.Rotation * Vector3.right;
            Vector3 b1 = b.Rotation * Vector3.up;
            Vector3 b2 = b.Rotation * Vector3.forward;
            // An axis separates the boxes when the absolute projection of the centre offset t
            // exceeds the sum of their projected radii. For example, two axis-aligned boxes with
            // Ext (1,1,1) whose centres are 2.5 apart on x give 2.5 > 1+1, so the result is false;
            // at 2.0 the test passes.
            Vector3 t = b.Center - a.Center;
            // On one of a's own face axes, a's radius is simply the matching extent component.
            if (Mathf.Abs(Vector3.Dot(t, a0)) > a.Ext.x + ProjExtent(a0, b0, b1, b2, b.Ext) + EPS) return false;
            if (Mathf.Abs(Vector3.Dot(t, a1)) > a.Ext.y + ProjExtent(a1, b0, b1, b2, b.Ext) + EPS) return false;
            if (Mathf.Abs(Vector3.Dot(t, a2)) > a.Ext.z + ProjExtent(a2, b0, b1, b2, b.Ext) + EPS) return false;
            if (Mathf.Abs(Vector3.Dot(t, b0)) > b.Ext.x + ProjExtent(b0, a0, a1, a2, a.Ext) + EPS) return false;
            if (Mathf.Abs(Vector3.Dot(t, b1)) > b.Ext.y + ProjExtent(b1, a0, a1, a2, a.Ext) + EPS) return false;
            if (Mathf.Abs(Vector3.Dot(t, b2)) > b.Ext.z + ProjExtent(b2, a0, a1, a2, a.Ext) + EPS) return false;
            // 9 条叉积轴：ai × bj
            Vector3[] ax1 = { Vector3.Cross(a0, b0), Vector3.Cross(a0, b1), Vector3.Cross(a0, b2) };
            Vector3[] ax2 = { Vector3.Cross(a1, b0), Vector3.Cross(a1, b1), Vector3.Cross(a1, b2) };
            Vector3[] ax3 = { Vector3.Cross(a2, b0), Vector3.Cross(a2, b1), Vector3.Cross(a2, b2) };
            for (int j = 0; j < 3; j++)
            {
                // A near-zero cross product means the two axes are almost parallel, so there is no
                // usable direction, and that case is already covered by the face axes. The cross
                // axes are not normalized, but both sides of the comparison scale by the same
                // length.
                if (ax1[j].sqrMagnitude <= EPS) continue;
                float ra = ProjExtent(ax1[j], a0, a1, a2, a.Ext);
                float rb = ProjExtent(ax1[j], b0, b1, b2, b.Ext);
                if (Mathf.Abs(Vector3.Dot(t, ax1[j])) > ra + rb + EPS) return false;
            }
            for (int j = 0; j < 3; j++)
            {
                if (ax2[j].sqrMagnitude <= EPS) continue;
                float ra = ProjExtent(ax2[j], a0, a1, a2, a.Ext);
                float rb = ProjExtent(ax2[j], b0, b1, b2, b.Ext);
                if (Mathf.Abs(Vector3.Dot(t, ax2[j])) > ra + rb + EPS) return false;
            }
            for (int j = 0; j < 3; j++)
            {
                if (ax3[j].sqrMagnitude <= EPS) continue;
                float ra = ProjExtent(ax3[j], a0, a1, a2, a.Ext);
                float rb = ProjExtent(ax3[j], b0, b1, b2, b.Ext);
                if (Mathf.Abs(Vector3.Dot(t, ax3[j])) > ra + rb + EPS) return false;
            }
            // Returns true only when none of the 15 axes separated the boxes.
            return true;
        }
    }

    // 世界绑定 OBB；AABB 为旋转为单位四元数时的特例。
    internal struct GmpBox
    {
        public Vector3 Center;
        public Vector3 Ext;        // 半尺寸
        public Quaternion Rotation;
        public float BoundRadius;  // |Ext|

        internal static GmpBox FromColliderData(ColliderData cd)
        {
            GmpBox b = new GmpBox();
            if (cd.shape == EColliderShape.Box)
            {
                // Box colliders keep their centre, half-extent and rotation unchanged.
                b.Center = cd.pos;
                b.Ext = cd.ext;
                b.Rotation = cd.q;
            }
            else
            {
                // 非 Box 形状 → 轴对齐盒（保守；按半径外扩）
                b.Center = cd.pos;
                // Other shapes grow the absolute extent by the radius on every axis. For example,
                // ext (0,1,0) with radius 0.5 gives Ext (0.5,1.5,0.5).
                b.Ext = GmpGeometry.Abs(cd.ext) + (Vector3.one * cd.radius);
                b.Rotation = Quaternion.identity;
            }
            // Distance from the centre to a corner; for example, Ext (1,2,2) gives 3.
            b.BoundRadius = b.Ext.magnitude;
            return b;
        }

        // 将局部盒绑定到目标位姿（世界坐标）；ext 保持，旋转叠加位姿旋转。
        internal GmpBox BindToPose(Pose pose)
        {
            GmpBox o = new GmpBox();
            // The local centre is rotated by the pose before the pose position is added. The pose
            // rotation goes on the left so that the box's own rotation is applied first.
            o.Center = pose.position + (pose.rotation * Center);
            // Rotation and translation keep the size, so Ext and BoundRadius are copied unchanged.
            o.Ext = Ext;
            o.Rotation = pose.rotation * Rotation;
            o.BoundRadius = BoundRadius;
            return o;
        }
    }

    // 反射降级层 — 成员反射缓存，缺失时记录一次 Toolbox 日志并静默降级。
    internal static class GmpCompat
    {
        /// <summary>
        /// Finds each field whatever its access level and whether it is static.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// GetField returns null for a missing name, and every accessor below checks for that null.
        /// </summary>
        private static readonly FieldInfo FiTipLife = typeof(UIRealtimeTip).GetField("lifeTime", All);
        private static readonly FieldInfo FiCursorIndex = typeof(UICursor).GetField("cursorIndex", All);
        private static readonly FieldInfo FiColliderObjs = typeof(NearColliderLogic).GetField("colliderObjs", All);
        private static readonly FieldInfo FiTmpPackage = typeof(BuildTool).GetField("tmpPackage", All);
        private static readonly FieldInfo FiTmpInhandId = typeof(BuildTool).GetField("tmpInhandId", All);
        private static readonly FieldInfo FiTmpInhandCount = typeof(BuildTool).GetField("tmpInhandCount", All);
        /// <summary>
        /// HashSet.Add returns false for a name already present, so each name is logged only once.
        /// </summary>
        private static readonly HashSet<string> _warned = new HashSet<string>();

        internal static void WarnIfMissing(string name)
        {
            if (_warned.Add(name))
            {
                BlueprintOffsetPlugin.LogToolbox("[Compat] 反射成员缺失: " + name
                    + " — 相关功能将静默降级，游戏版本可能已更新，请反馈作者");
            }
        }

        /// <summary>
        /// A missing field or a failed set leaves the tip unchanged, and no warning is logged.
        /// </summary>
        internal static void SetTipLife(UIRealtimeTip tip, float seconds)
        {
            try
            {
                FiTipLife?.SetValue(tip, seconds);
            }
            catch (Exception) { /* deliberate */ }
        }

        internal static int GetCursorIndex()
        {
            try
            {
                // The field is read as static, with a null target, and a missing field or failed
                // read gives 0.
                return FiCursorIndex != null ? (int)FiCursorIndex.GetValue(null) : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        internal static void SetCursorIndex(int value)
        {
            try
            {
                FiCursorIndex?.SetValue(null, value);
            }
            catch (Exception) { /* deliberate */ }
        }

        internal static Dictionary<int, ColliderObject> GetColliderObjs(NearColliderLogic logic)
        {
            try
            {
                // A null return means the dictionary is unavailable, so callers must handle null.
                if (FiColliderObjs == null)
                {
                    WarnIfMissing("NearColliderLogic.colliderObjs");
                    return null;
                }
                return (Dictionary<int, ColliderObject>)FiColliderObjs.GetValue(logic);
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static void SetTmpPackage(BuildTool tool, StorageComponent pkg)
        {
            // The warning is logged outside the try, so it appears even though the set is skipped.
            if (FiTmpPackage == null)
            {
                WarnIfMissing("BuildTool.tmpPackage");
            }
            try
            {
                FiTmpPackage?.SetValue(tool, pkg);
            }
            catch (Exception) { /* deliberate */ }
        }

        internal static void SetTmpInhand(BuildTool tool, int itemId, int count)
        {
            if (FiTmpInhandId == null) WarnIfMissing("BuildTool.tmpInhandId");
            if (FiTmpInhandCount == null) WarnIfMissing("BuildTool.tmpInhandCount");
            try
            {
                // If setting the id throws, the count is not set.
                FiTmpInhandId?.SetValue(tool, itemId);
                FiTmpInhandCount?.SetValue(tool, count);
            }
            catch (Exception) { /* deliberate */ }
        }
    }
}
