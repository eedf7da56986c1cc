/*
 * Pastes one single-layer shell blueprint into an empty layer slot, and removes whole layers in
 * two phases. PasteBlueprintLayer takes text from the chosen file or the built-in string and
 * checks its header with TryParseHeader. It then picks a radius with PlanRadius, creates the layer
 * and hands it to the game's blueprint reader, removing the layer again if reading fails.
 * RemoveBlueprintLayer detaches a layer at once on the calling thread and runs its Free on the
 * thread pool, which then pushes the layer onto a locked queue. The game thread must keep calling
 * PollFreeCompletion to clear the busy flag and rebuild the model, and only one removal may be in
 * flight at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

namespace DSPBlueprintOffset
{
    // 戴森球单层蓝图粘贴与整层删除工具：
    //   AddLayerOnId(id, r, Quaternion.identity, latitude)
    //   → DysonBlueprintData.FromBase64String 写入新层，失败则 RemoveLayer 回滚
    // 删除为两阶段：逻辑立即摘除，体素释放在后台线程完成后由游戏线程轮询收尾。
    public class SphereBlueprintPlanner
    {
        // 用户选定蓝图文件
        public string blueprintPath = "";
        /// <summary>
        /// Set by RemoveBlueprintLayer and cleared only by PollFreeCompletion; while it is true
        /// further removals are refused, so the queue holds at most one layer.
        /// </summary>
        private volatile bool _freeBusy;
        /// <summary>
        /// The sphere whose layer is being freed, kept so the completion step rebuilds that
        /// sphere's model; it is reset to null there.
        /// </summary>
        private DysonSphere _freeSphere;
        /// <summary>
        /// Handoff from the pool thread to the game thread; every access goes through a lock on
        /// this queue.
        /// </summary>
        private readonly Queue<DysonSphereLayer> _freeingLayers = new Queue<DysonSphereLayer>();
        /// <summary>
        /// Last completion message, the same text PollFreeCompletion returns.
        /// </summary>
        private string _freeDoneLog;

        /// <summary>
        /// Compared with the header's type field; any other type is rejected before the sphere is
        /// changed.
        /// </summary>
        public const int BpTypeSingleLayer = 1;

        /// <summary>推荐半径 = maxOrbitRadius；若已有层与之相距不足 1000，则内缩 1000。</summary>
        public float PlanRadius(DysonSphere sphere)
        {
            float r = sphere.maxOrbitRadius;
            for (int i = 0; i < sphere.layersSorted.Length; i++)
            {
                var layer = sphere.layersSorted[i];
                // Example: maxOrbitRadius 90000 with a layer at 89500 gives a gap of 500, so 89000
                // is returned; a layer at 88000 (gap 2000) leaves 90000. Null slots are skipped.
                if (layer != null && Mathf.Abs(layer.orbitRadius - r) < 1000f)
                {
                    // The first layer that is too close decides, and the loop ends here.
                    return r - 1000f;
                }
            }
            return r;
        }

        /// <summary>
        /// 在指定层级编号（空层）创建层并写入蓝图层。
        /// requestedId：前端编号 1~10。
        /// 返回结果消息（成功/失败原因）。
        /// </summary>
        public string PasteBlueprintLayer(DysonSphere sphere, int requestedId)
        {
            if (sphere == null)
            {
                return L10n.T("戴森球为空，请先进入行星系并打开戴森球界面数据", "Dyson sphere is empty — enter a planetary system and open the sphere UI data first");
            }
            // 读取蓝图：外部文件路径优先，否则内置蓝图（60 节点足球）
            string blueprintBase64;
            string source;
            // An empty or missing path falls back to the built-in design without error; the source
            // text in the result tells the user which one was used.
            if (!string.IsNullOrEmpty(blueprintPath) && File.Exists(blueprintPath))
            {
                try
                {
                    // Trim drops surrounding whitespace and line breaks so the header starts at
                    // the first character, as TryParseHeader expects.
                    blueprintBase64 = File.ReadAllText(blueprintPath).Trim();
                }
                catch (Exception e)
                {
                    // A read error returns before the sphere is touched.
                    return L10n.T("读取蓝图失败：", "Failed to read blueprint: ") + e.Message;
                }
                source = L10n.T("外部蓝图 ", "External blueprint ") + Path.GetFileName(blueprintPath);
            }
            else
            {
                blueprintBase64 = BuiltinBlueprint.GeodesicSoccer;
                source = L10n.T("内置蓝图（60节点足球）", "built-in blueprint (60-node geodesic)");
            }
            // 头校验
            if (!TryParseHeader(blueprintBase64, out int bpType, out int latLimit, out string headerError))
            {
                return L10n.T("蓝图头无效：", "Invalid blueprint header: ") + headerError;
            }
            if (bpType != BpTypeSingleLayer)
            {
                return string.Format(L10n.T("蓝图类型 {0} 不是单层蓝图（本功能只支持类型 1），未做任何改动", "Blueprint type {0} is not a single-layer blueprint (this feature supports type 1 only) — nothing was changed"), bpType);
            }
            // The range is checked before layersIdBased is indexed, since that array is indexed
            // directly by the id.
            if (requestedId < 1 || requestedId > 10)
            {
                return string.Format(L10n.T("层级编号 {0} 无效（应为 1~{1}），未做任何改动", "Layer id {0} is invalid (should be 1~{1}) — nothing was changed"), requestedId, 10);
            }
            if (sphere.layersIdBased[requestedId] != null)
            {
                return string.Format(L10n.T("第 {0} 层已被占用，请选择空白层级，未做任何改动", "Layer {0} is already occupied — pick an empty layer; nothing was changed"), requestedId);
            }
            int layerId = requestedId;
            float r = PlanRadius(sphere);
            // Checked on the planned radius before QueryLayerRadius runs, so an inward shift below
            // the system minimum stops here with no layer created.
            if (r < sphere.minOrbitRadius)
            {
                return string.Format(L10n.T("层位半径 {0:F0} 已低于本星系最小轨道半径 {1:F0}，未做任何改动", "Layer radius {0:F0} is below this system's minimum orbit radius {1:F0} — nothing was changed"), r, sphere.minOrbitRadius);
            }
            float latitude = 0f;
            // r and latitude are passed by reference, so the radius given to AddLayerOnId and
            // shown later as the target is the value after this call.
            sphere.QueryLayerRadius(ref r, ref latitude);
            DysonSphereLayer layer = sphere.AddLayerOnId(layerId, r, Quaternion.identity, latitude);
            if (layer == null)
            {
                return string.Format(L10n.T("第 {0} 层创建失败，未做任何改动", "Failed to create layer {0} — nothing was changed"), layerId);
            }
            GameMain.UnlockFullscreenPauseOneFrame();
            // The header's type value is cast to the enum, so the reader loads a single layer into
            // the new layer object.
            DysonBlueprintDataIOError result = new DysonBlueprintData().FromBase64String(
                blueprintBase64, (EDysonBlueprintType)bpType, sphere, layer);
            if (result != DysonBlueprintDataIOError.Success)
            {
                // Removing the fresh layer returns slot requestedId to empty, matching the "rolled
                // back" message.
                sphere.RemoveLayer(layer);
                return L10n.T("粘贴失败（错误码 ", "Paste failed (error code ") + (int)result + L10n.T("）：", "): ") + DescribeError(result) + L10n.T("，已回滚新建层", " — the new layer was rolled back");
            }
            // Node, frame and shell counts are read from the layer after the paste; latLimit is
            // the header value.
            return string.Format(
                L10n.T("粘贴成功（{7}）：第 {0} 层，半径 {1:F0} m（目标 {2:F0}），节点 {3}、框架 {4}、球壳 {5}，蓝图纬度上限 {6}。生成的是未建造结构，需火箭施工。", "Paste OK ({7}): layer {0}, radius {1:F0} m (target {2:F0}), nodes {3}, frames {4}, shells {5}, blueprint latitude limit {6}. The result is un-built structure — needs rocket construction."),
                layer.id, layer.orbitRadius, r,
                layer.nodeCount, layer.frameCount, layer.shellCount, latLimit, source);
        }

        /// <summary>
        /// 删除（摘除）指定层级的整层：逻辑立即摘除，体素释放挪到后台线程，
        /// 完成后由 PollFreeCompletion 在游戏线程重建模型。
        /// </summary>
        public string RemoveBlueprintLayer(DysonSphere sphere, int layerId)
        {
            if (sphere == null)
            {
                return L10n.T("戴森球为空", "Dyson sphere is empty");
            }
            if (layerId < 1 || layerId > 10)
            {
                return string.Format(L10n.T("层级编号 {0} 无效（应为 1~{1}）", "Layer id {0} is invalid (should be 1~{1})"), layerId, 10);
            }
            DysonSphereLayer layer = sphere.layersIdBased[layerId];
            if (layer == null)
            {
                return string.Format(L10n.T("第 {0} 层是空层，无需删除", "Layer {0} is an empty layer — nothing to delete"), layerId);
            }
            // Checked before any change, so a refused call leaves the sphere as it was.
            if (_freeBusy)
            {
                return L10n.T("上一次删除仍在后台释放中，请稍候", "The previous delete is still being freed in the background — please wait");
            }
            // 逻辑摘除
            sphere.needRecalculatePower = true;
            // The layer is cleared from both the id table and the sorted array, then LayerSort
            // reorders what remains.
            sphere.layersIdBased[layerId] = null;
            for (int i = 0; i < sphere.layersSorted.Length; i++)
            {
                if (sphere.layersSorted[i] == layer)
                {
                    sphere.layersSorted[i] = null;
                }
            }
            sphere.LayerSort();
            // Counts are captured here, before the background Free can run.
            int nodes = layer.nodeCount, frames = layer.frameCount, shells = layer.shellCount;
            if (sphere.modelRenderer != null)
            {
                // Rebuilt at once so the detached layer disappears from view without waiting for
                // the release.
                sphere.modelRenderer.RebuildModels();
            }
            // 体素释放：后台线程，完成后投递到游戏线程轮询
            _freeBusy = true;
            _freeSphere = sphere;
            // The closure keeps the layer object reachable after the sphere has dropped it.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    layer.Free();
                }
                catch (Exception)
                {
                    // 吞掉释放异常，仍投递完成（避免永久卡住 _freeBusy）
                }
                finally
                {
                    lock (_freeingLayers)
                    {
                        // Because this runs in finally, the game thread sees a completion whether
                        // Free returned or threw.
                        _freeingLayers.Enqueue(layer);
                    }
                }
            });
            return string.Format(
                L10n.T("第 {0} 层已摘除（节点 {1}、框架 {2}、球壳 {3}），后台线程释放中……完成后自动重建模型。", "Layer {0} removed (nodes {1}, frames {2}, shells {3}); background-thread release in progress — the model rebuilds automatically when done."),
                layerId, nodes, frames, shells);
        }

        /// <summary>
        /// 在游戏线程调用：取出后台释放完成的层，做完成处理。
        /// 返回完成日志（无完成项返回 null）。
        /// </summary>
        public string PollFreeCompletion()
        {
            DysonSphereLayer done = null;
            lock (_freeingLayers)
            {
                // At most one layer is taken per call, and removals are serialized by _freeBusy.
                if (_freeingLayers.Count > 0)
                {
                    done = _freeingLayers.Dequeue();
                }
            }
            if (done == null)
            {
                // Null means nothing has finished yet, and the caller can poll again on a later
                // frame.
                return null;
            }
            // Cleared only once the worker has finished, which allows the next removal.
            _freeBusy = false;
            DysonSphere target = _freeSphere;
            _freeSphere = null;
            // If the sphere now has no model renderer, the rebuild is skipped and the log says so
            // instead.
            if (target != null && target.modelRenderer != null)
            {
                target.modelRenderer.RebuildModels();
            }
            string log = target != null && target.modelRenderer != null
                ? string.Format(L10n.T("第 {0} 层后台释放完成，模型已重建。", "Layer {0} background release finished; model rebuilt."), done.id)
                : string.Format(L10n.T("第 {0} 层后台释放完成（球体已切换，跳过模型重建）。", "Layer {0} background release finished (sphere switched — model rebuild skipped)."), done.id);
            _freeDoneLog = log;
            return log;
        }

        /// <summary>
        /// 轻量解析蓝图 base64 头 "DYBP:0,{fileVersion},{appVersion},{bpType},{latitudeLimit}"，
        /// 供 UI 显示与粘贴校验（只读头合法性）。
        /// </summary>
        public static bool TryParseHeader(string text, out int bpType, out int latLimit, out string error)
        {
            bpType = 0;
            latLimit = 0;
            error = null;
            // Short text is rejected before any indexing.
            if (string.IsNullOrEmpty(text) || text.Length < 23)
            {
                error = L10n.T("内容过短", "Content too short");
                return false;
            }
            int quote = text.IndexOf('"');
            if (quote < 0)
            {
                error = L10n.T("找不到引号包裹的载荷", "No quote-wrapped payload found");
                return false;
            }
            // The first five characters are skipped as a prefix; a quote inside them would make
            // the Substring length negative.
            if (quote < 5)
            {
                error = L10n.T("DYBP 头长度异常（首引号位于前缀之内）", "Abnormal DYBP header length (first quote falls inside the prefix)");
                return false;
            }
            // Example: DYBP:0,1,2,1,3 before the quote gives fields 0,1,2,1,3, so bpType is 1 and
            // latLimit is 3.
            string[] fields = text.Substring(5, quote - 5).Split(',');
            if (fields.Length < 5)
            {
                error = L10n.T("头字段不足 5 个", "Header has fewer than 5 fields");
                return false;
            }
            // Field 3 carries the blueprint type, and a non-integer there fails the header.
            if (!int.TryParse(fields[3], out bpType))
            {
                error = L10n.T("类型字段无效", "Type field is not a valid integer");
                return false;
            }
            // The result is ignored: a bad latitude field leaves latLimit at 0 and the header
            // still counts as valid.
            int.TryParse(fields[4], out latLimit);
            return true;
        }

        /// <summary>
        /// Maps each IO result to a localized reason for the failure message; values not listed get
        /// the default text.
        /// </summary>
        private static string DescribeError(DysonBlueprintDataIOError e)
        {
            switch (e)
            {
                case DysonBlueprintDataIOError.Success: return L10n.T("成功", "success");
                case DysonBlueprintDataIOError.IOError: return L10n.T("文件读写错误", "file read/write error");
                case DysonBlueprintDataIOError.BpVersionNotMatch: return L10n.T("蓝图头无效", "invalid blueprint header");
                case DysonBlueprintDataIOError.BpDataTooLong: return L10n.T("蓝图头过长", "blueprint header too long");
                case DysonBlueprintDataIOError.BpSignNotMatch: return L10n.T("签名校验失败", "signature check failed");
                case DysonBlueprintDataIOError.BpDataError: return L10n.T("数据损坏或解析异常（详见 Player.log 中 Load Blueprint Error 堆栈）", "data corrupted or parse exception (see the Load Blueprint Error stack in Player.log)");
                case DysonBlueprintDataIOError.LatitudeNotMatch: return L10n.T("纬度科技不足：需「戴森球节点纬度」升级 ≥ 蓝图纬度上限（可在升级界面查看）", "latitude tech insufficient: the Dyson sphere node latitude upgrade must be ≥ the blueprint's latitude limit (see the upgrades screen)");
                case DysonBlueprintDataIOError.TypeNotMatchFullDysonSphere: return L10n.T("蓝图类型不匹配（整球）", "blueprint type mismatch (full sphere)");
                case DysonBlueprintDataIOError.TypeNotMatchFullDysonSwarm: return L10n.T("蓝图类型不匹配（戴森云）", "blueprint type mismatch (swarm)");
                case DysonBlueprintDataIOError.TypeNotMatchSpDysonSphore: return L10n.T("蓝图类型不匹配（多层）", "blueprint type mismatch (multi-layer)");
                case DysonBlueprintDataIOError.TypeNotMatchSpDysonSphoreLayer: return L10n.T("蓝图类型不匹配（单层）", "blueprint type mismatch (single layer)");
                default: return L10n.T("未知错误", "unknown error");
            }
        }
    }
}
