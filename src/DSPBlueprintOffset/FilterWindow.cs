/*
 * Lists the building types on the local planet with their counts, filters them by search text,
 * keeps a set of selected proto ids and dismantles the matching entities over many frames. A
 * single lazily created instance sits behind static entry points, and TickStatic must run every
 * frame. Counts come from a thread-pool scan that Tick collects on the main thread. Tick also
 * follows planet changes, closes the window with the build menu, and pumps demolition within a
 * per-frame count and time budget. Refunds either go through the game's per-object dismantle or
 * are gathered into a shared aggregator that is flushed to the player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection.Emit;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DSPBlueprintOffset {
    /// <summary>
    /// All state lives in the one instance held by _s, so the static members below are the only way
    /// in from outside.
    /// </summary>
    internal class FilterWindow {
        /// <summary>
        /// Layout values are in window units: W and H size the window, and the list grid splits W
        /// minus a 32-unit margin into Columns cells.
        /// </summary>
        private const float W = 560f, H = 470f, HeaderH = 44f;
        private const float SearchY = 50f, SearchH = 30f;
        /// <summary>
        /// Cell width works out as floor((528 - 6*3) / 4) = floor(127.5) = 127 units per cell.
        /// </summary>
        private const float ListY = 88f, ListH = 300f, RowH = 34f, RowGap = 4f, CellGapX = 6f;
        private const int Columns = 4;
        private const float FooterY = 398f, FooterBtnH = 30f;
        /// <summary>
        /// Stays null until ToggleOpen or SharedFont first runs, and Shutdown resets it to null.
        /// </summary>
        private static FilterWindow _s;
        /// <summary>
        /// These queries return false when no instance exists, so callers need no null check.
        /// </summary>
        internal static bool HasSelection => _s != null && _s._selected.Count > 0;
        internal static bool IsBusy => _s != null && _s._demolishRunning;
        internal static bool IsOpen => _s != null && _s._open;
        internal static bool SearchFocused() {
            return _s != null && _s._open && _s._searchInput != null && _s._searchInput.isFocused;
        }
        /// <summary>
        /// The first toggle builds the instance. Open can still fail to build the canvas and then
        /// leaves the window closed.
        /// </summary>
        internal static void ToggleOpen() {
            Ensure();
            if (_s._open) _s.Close();
            else _s.Open();
        }
        internal static void OnBuildMenuClosed() {
            if (_s != null && _s._open) _s.Close();
        }
        /// <summary>
        /// Close runs first so a focused search field is released. Refunds still held by the
        /// aggregator are then flushed, and any error is swallowed. Once _s is null, TickStatic
        /// stops pumping any queued demolition.
        /// </summary>
        internal static void Shutdown() {
            if (_s == null) return;
            _s.Close();
            try { _s._agg.SafeFlush(); } catch { }
            if (_s._canvas != null) UnityEngine.Object.Destroy(_s._canvas.gameObject);
            _s = null;
        }
        internal static void TickStatic() {
            if (_s != null) _s.Tick();
        }
        private static void Ensure() {
            if (_s == null) _s = new FilterWindow();
        }
        /// <summary>
        /// Cached font. When UguiHost has none yet, it stays null and the next EnsureFont call
        /// tries again.
        /// </summary>
        private static Font _font;
        internal static Font SharedFont { get { Ensure(); EnsureFont(); return _font; } }
        private static void EnsureFont() {
            if (_font != null) return;
            Font f = UguiHost.SharedFont();
            if (f != null) _font = f;
        }
        /// <summary>
        /// Registered in the constructor. Passing true to GetComponentsInChildren also reaches Text
        /// under inactive objects, so hidden rows and labels pick up the new font too. If the host
        /// returns null, _font stays null and no text is touched.
        /// </summary>
        private static void OnSharedFontRebuilt() {
            _font = null;
            Font nf = UguiHost.SharedFont();
            if (nf == null) return;
            _font = nf;
            try {
                if (_s != null && _s._canvas != null) {
                    Text[] all = _s._canvas.GetComponentsInChildren<Text>(true);
                    for (int i=0;i<all.Length;i++) all[i].font = nf;
                }
            } catch (Exception e) { FdPlugin.Error("筛选窗口重挂字体失败："+e.Message); }
        }
        private static Sprite _winBg;
        private static Sprite _rowBg;
        private static Sprite _pillBg;
        /// <summary>
        /// All three sprites are assigned together, so checking _winBg alone is enough. Pill
        /// buttons reuse the row sprite. The Vector4 borders set the 9-slice margins used by
        /// Image.Type.Sliced.
        /// </summary>
        private static void EnsureSprites() {
            if (_winBg != null) return;
            _winBg = UguiKit.SpriteFrom(UguiKit.GenRounded(64,64,10f,new Color(1,1,1,1),new Color(0,0,0,0),0f), new Vector4(14,14,14,14));
            _rowBg = UguiKit.SpriteFrom(UguiKit.GenRounded(64,64,7f,new Color(1,1,1,1),new Color(0,0,0,0),0f), new Vector4(10,10,10,10));
            _pillBg = _rowBg;
        }
        private RectTransform _canvas;
        private RectTransform _window;
        private Image _blocker;
        private RectTransform _content;
        private Text _title;
        private Text _summary;
        private Text _progress;
        private Button _btnSelectAll;
        private Button _btnClear;
        private Button _btnClose;
        private Button _btnDemolish;
        private Image _btnDemolishImg;
        private Text _btnDemolishLabel;
        private InputField _searchInput;
        private ScrollRect _scroll;
        private readonly List<RowData> _rows = new List<RowData>(64);
        private readonly List<RowUI> _rowUIs = new List<RowUI>(64);
        private readonly HashSet<int> _selected = new HashSet<int>();
        /// <summary>
        /// Starts at -999 so the first Open never matches a real id or the -1 used for no planet,
        /// which forces a scan.
        /// </summary>
        private int _planetId = -999;
        private string _planetName = "";
        private string _search = "";
        /// <summary>
        /// Caps how many matching rows get UI objects in one rebuild.
        /// </summary>
        private const int MaxVisibleRows = 400;
        /// <summary>
        /// Target entity ids for the queue-based job, already ordered by PhaseOf, with their
        /// progress counters.
        /// </summary>
        private readonly Queue<int> _pending = new Queue<int>();
        private int _pendingTotal;
        private int _pendingDone;
        private int _pendingFailed;
        private bool _demolishRunning;
        /// <summary>
        /// Planet the running job belongs to. PumpDemolish aborts as soon as the local planet
        /// differs.
        /// </summary>
        private int _demolishPlanetId = -1;
        private readonly FdRefundAggregator _agg = new FdRefundAggregator();
        /// <summary>
        /// Static and never cleared in this class, so after one failed flush every later step in
        /// any job uses the game's own dismantle.
        /// </summary>
        static bool _aggBrokenStatic = false;
        /// <summary>
        /// Per-job set passed to belt cargo collection. It is cleared whenever a job starts, aborts
        /// or finishes.
        /// </summary>
        private readonly HashSet<int> _beltPathsSeen = new HashSet<int>();
        /// <summary>
        /// Frame counter for the running job. In turbo mode it spaces out flushes (every 30th
        /// frame) and progress text (every 5th).
        /// </summary>
        private int _pumpFrames;
        /// <summary>
        /// In _uxMode the job sweeps entityPool directly. _uxCursor is the next slot index and
        /// _uxPhase is the PhaseOf value being processed, 0 to 2.
        /// </summary>
        private bool _uxMode;
        private int _uxCursor;
        private int _uxPhase;
        private FilterWindow () {
            EnsureFont();
            EnsureSprites();
            UguiHost.OnFontRebuilt(OnSharedFontRebuilt);
        }
        /// <summary>
        /// Rescans only when the planet changed or no rows exist, and a planet change also drops
        /// the selection. The search field is rewritten from _search so a reopened window shows the
        /// filter that is still applied.
        /// </summary>
        private void Open() {
            if (!EnsureCanvas()) return;
            PlanetData pd = SafeLocalPlanet();
            int pid = pd != null ? pd.id : -1;
            if (pid != _planetId || _rows.Count == 0) {
                _planetId = pid;
                _planetName = (pd != null && !string.IsNullOrEmpty(pd.name)) ? pd.name : "未知星球";
                _selected.Clear();
                KickScan();
            }
            if (_searchInput != null) {
                if ((_searchInput.text??"") != _search) _searchInput.text = _search;
            }
            UguiKit.SetText(_title, "筛选删除 · " + _planetName);
            UpdateDemolishLabel();
            UpdateSummary();
            if (_blocker != null) UguiKit.SetOn(_blocker, true);
            UguiKit.SetOn(_window.gameObject, true);
            _open = true;
        }
        /// <summary>
        /// The input field is deactivated only when an EventSystem exists. The getter is wrapped
        /// because it may throw during teardown.
        /// </summary>
        private void Close() {
            _open = false;
            if (_window != null) UguiKit.SetOn(_window.gameObject, false);
            if (_blocker != null) UguiKit.SetOn(_blocker, false);
            if (_searchInput != null && EventSystemSafeCurrent() != null && _searchInput.isFocused) {
                _searchInput.DeactivateInputField(true);
            }
        }
        private static EventSystem EventSystemSafeCurrent() { try { return EventSystem.current; } catch { return null; } }
        private bool _open;
        /// <summary>
        /// The planet check runs before PumpDemolish so a job on a planet that was left is aborted
        /// first. PumpDemolish runs whether or not the window is open, so a job keeps going after
        /// the window closes.
        /// </summary>
        private void Tick() {
            UguiKit.TickBounce();
            // Without game data, for example outside a loaded game, any job is dropped and the
            // window shut.
            if (!(GameMain.instance != null && GameMain.data != null)) {
                AbortDemolish();
                if (_open) Close();
                return;
            }
            PlanetData pd = SafeLocalPlanet();
            int pid = pd != null ? pd.id : -1;
            if (pid != _planetId) {
                _planetId = pid;
                _planetName = (pd != null && !string.IsNullOrEmpty(pd.name)) ? pd.name : "未知星球";
                _selected.Clear();
                AbortDemolish();
                // An open window starts a rescan and then closes. A closed one just drops its
                // rows, so the next Open sees zero rows and scans.
                if (_open) { KickScan(); Close(); }
                else { _rows.Clear(); }
            }
            PumpDemolish();
            if (!_open) return;
            if (_window == null) { _open = false; return; }
            UIBuildMenu bm = SafeBuildMenu();
            if (bm == null || !bm.gameObject.activeInHierarchy) { Close(); return; }
            // These input flags are set again on every frame the window stays open past the
            // build-menu check.
            VFInput.inputing = true;
            VFInput.onGUI = true;
            VFInput.onGUIOperate = true;
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            // Each keystroke resets the debounce to 0.25 s, so the list rebuilds 0.25 s after the
            // last edit. Unscaled time keeps the countdown running when the game's time scale
            // changes.
            if (_searchDirty) {
                _searchDebounce -= Time.unscaledDeltaTime;
                if (_searchDebounce <= 0f) { _searchDirty = false; ApplyFilter(); }
            }
            // Scan results are applied only while the window is open. A finished scan waits in the
            // fields until then.
            ApplyScanIfDone();
        }
        /// <summary>
        /// The count runs on a thread-pool thread. Without a factory the list is emptied at once
        /// and no thread is used.
        /// </summary>
        private void KickScan() {
            PlanetData pd = SafeLocalPlanet();
            PlanetFactory f = pd != null ? pd.factory : null;
            if (f == null) {
                _rows.Clear();
                RebuildList();
                UpdateSummary();
                UguiKit.SetText(_progress, "当前星球没有可拆除的建筑。");
                return;
            }
            // A second request during a running scan is dropped. ApplyScanIfDone catches a scan
            // that was started for an older factory and restarts it.
            if (_scanRunning) return;
            _scanRunning = true;
            _scanDone = false;
            _scanError = null;
            _scanFactory = f;
            bool par = FdPlugin.CfgParallelScan != null && FdPlugin.CfgParallelScan.Value;
            UguiKit.SetText(_progress, "统计中…（多线程）");
            // The worker writes the result and error before setting the volatile _scanDone. Tick
            // reads _scanDone first, so once it sees true the other two fields are already
            // written.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                Dictionary<int,int> r = null;
                string err = null;
                try { r = DemolishEngine.ScanCounts(f, par); }
                catch (Exception e) { err = e.Message; }
                _scanResult = r;
                _scanError = err;
                _scanDone = true;
            });
        }
        private volatile bool _scanRunning;
        private volatile bool _scanDone;
        private Dictionary<int,int> _scanResult;
        private PlanetFactory _scanFactory;
        private string _scanError;
        private string _doneLine;
        private bool _searchDirty;
        private float _searchDebounce;
        /// <summary>
        /// Runs on the main thread and clears both flags, so a later KickScan can start again.
        /// </summary>
        private void ApplyScanIfDone() {
            if (!_scanDone) return;
            _scanDone = false;
            _scanRunning = false;
            PlanetFactory curF = null;
            try { PlanetData pd = SafeLocalPlanet(); curF = pd != null ? pd.factory : null; } catch { }
            // If the scan was for a factory that is no longer local, its result is thrown away and
            // the current factory is scanned instead.
            if (_scanFactory != null && _scanFactory != curF) {
                _scanResult = null;
                KickScan();
                return;
            }
            // On error the previous rows stay in place and only the progress text changes.
            if (_scanError != null) {
                FdPlugin.Warn("扫描失败："+_scanError);
                UguiKit.SetText(_progress, "统计失败：" + _scanError);
                return;
            }
            Dictionary<int,int> counts = _scanResult ?? new Dictionary<int,int>();
            _scanResult = null;
            _rows.Clear();
            // Proto ids the item table does not know are skipped. A missing name falls back to "#"
            // plus the id.
            foreach (KeyValuePair<int,int> kv in counts) {
                ItemProto it = LDB.items.Select(kv.Key);
                if (it == null) continue;
                _rows.Add(new RowData { protoId = kv.Key, name = it.name ?? ("#"+kv.Key), count = kv.Value, selected = _selected.Contains(kv.Key), icon = SafeIcon(it) });
            }
            // Sorted by count descending, ties by ordinal name. For example A:5, B:12, C:5 becomes
            // B, A, C.
            _rows.Sort((a, b) => { int c = b.count.CompareTo(a.count); return c != 0 ? c : string.CompareOrdinal(a.name, b.name); });
            // Drops selected ids that no longer have a row, so IsFullSelection compares the
            // selection against the listed types only.
            _selected.RemoveWhere(id => { for (int i=0;i<_rows.Count;i++) if (_rows[i].protoId==id) return false; return true; });
            RebuildList();
            UpdateSummary();
            UpdateDemolishLabel();
            if (_doneLine != null) { UguiKit.SetText(_progress, _doneLine); _doneLine = null; }
            else if (_rows.Count == 0) UguiKit.SetText(_progress, "当前星球没有可拆除的建筑。");
            else UguiKit.SetText(_progress, "");
        }
        private static Sprite SafeIcon(ItemProto it) {
            try { return it.iconSprite; } catch { return null; }
        }
        /// <summary>
        /// Does nothing while a job runs or with an empty selection. Selecting every listed type
        /// switches to the pool sweep. Otherwise an explicit target list is queued.
        /// </summary>
        private void BeginDemolish() {
            if (_demolishRunning) return;
            if (_selected.Count == 0) return;
            PlanetData pd = SafeLocalPlanet();
            PlanetFactory f = pd != null ? pd.factory : null;
            if (f == null) { UguiKit.SetText(_progress, "当前星球没有可拆除的建筑。"); return; }
            // The sweep counts every live entity from slot 1 up to min(entityCursor, pool length),
            // whether or not its type appears in the list. That count is only used as the progress
            // total.
            if (IsFullSelection()) {
                EntityData[] pool0 = f.entityPool;
                int total = 0;
                int hiS = Math.Min(f.entityCursor, pool0.Length);
                for (int i = 1; i < hiS; i++) if (pool0[i].id != 0) total++;
                if (total == 0) { UguiKit.SetText(_progress, "当前星球没有可拆除的建筑。"); return; }
                _uxMode = true;
                _uxCursor = 1;
                _uxPhase = 0;
                _beltPathsSeen.Clear();
                _pending.Clear();
                _pendingTotal = total;
                _pendingDone = 0;
                _pendingFailed = 0;
                _agg.ResetJob();
                _pumpFrames = 0;
                _demolishRunning = true;
                _demolishPlanetId = pd.id;
                SetActionButtonsEnabled(false);
                UpdateDemolishLabel();
                FdPlugin.Info("全拆模式开始（UX助手初始化同款+完整返还）：" + total + " 个实体。");
                return;
            }
            _uxMode = false;
            _uxPhase = 0;
            _beltPathsSeen.Clear();
            HashSet<int> selected = new HashSet<int>(_selected);
            bool parallelScan = FdPlugin.CfgParallelScan != null && FdPlugin.CfgParallelScan.Value;
            List<int> targets = DemolishEngine.CollectTargets(f, selected, parallelScan);
            if (targets.Count == 0) { UguiKit.SetText(_progress, "选中的类型在星球上没有实例。"); return; }
            _pending.Clear();
            EntityData[] pool = f.entityPool;
            // Three passes enqueue all phase-0 targets, then storage-type ones, then belts. For
            // example, belt 7, box 3 and assembler 9 are queued as 9, 3, 7. Out-of-range ids are
            // queued in the first pass so PumpDemolish counts them as failed.
            for (int ph = 0; ph <= 2; ph++) {
                for (int i=0;i<targets.Count;i++) {
                    int oid = targets[i];
                    if (oid <= 0 || oid >= pool.Length) { if (ph == 0) _pending.Enqueue(oid); continue; }
                    if (PhaseOf(pool[oid]) == ph) _pending.Enqueue(oid);
                }
            }
            _pendingTotal = targets.Count;
            _pendingDone = 0;
            _pendingFailed = 0;
            _agg.ResetJob();
            _pumpFrames = 0;
            _demolishRunning = true;
            _demolishPlanetId = pd.id;
            SetActionButtonsEnabled(false);
            UpdateDemolishLabel();
            FdPlugin.Info("批量拆除开始：" + _pendingTotal + " 个目标（" + (UseAggregate() ? "聚合返还" : "原版逐对象返还") + (UseTurbo() ? "，极速模式" : "") + "）。");
        }
        /// <summary>
        /// Rows hidden by the search still count, so the full mode can trigger while the list shows
        /// only part of the types.
        /// </summary>
        private bool IsFullSelection() {
            return _selected.Count > 0 && _selected.Count >= _rows.Count;
        }
        /// <summary>
        /// Both settings count as on when their config entry is missing.
        /// </summary>
        private static bool UseTurbo() { return FdPlugin.CfgTurbo == null || FdPlugin.CfgTurbo.Value; }
        private static bool UseAggregate() { return !_aggBrokenStatic && (FdPlugin.CfgAggregateRefund == null || FdPlugin.CfgAggregateRefund.Value); }
        /// <summary>
        /// Refunds already gathered are flushed, so items taken from dismantled buildings still
        /// reach the player. The done and failed counters are left as they were.
        /// </summary>
        private void AbortDemolish() {
            if (!_demolishRunning) return;
            _demolishRunning = false;
            _demolishPlanetId = -1;
            _uxMode = false;
            _uxCursor = 0;
            _uxPhase = 0;
            _beltPathsSeen.Clear();
            _pending.Clear();
            if (_agg.HasPending) {
                _agg.SafeFlush();
                FdPlugin.Info("拆除中止：待返还物资已安全入包（累计 " + _agg.TotalCount + " 件/价值 " + _agg.TotalValue + "）。");
            }
            SetActionButtonsEnabled(true);
            UpdateDemolishLabel();
        }
        /// <summary>
        /// Does nothing while the game is paused. It stops a frame's work once batch items are
        /// processed or the time budget runs out, whichever comes first.
        /// </summary>
        private void PumpDemolish() {
            if (!_demolishRunning) return;
            if (GameMain.isPaused) return;
            PlanetData pd = SafeLocalPlanet();
            if (pd == null || pd.id != _demolishPlanetId) {
                AbortDemolish();
                UguiKit.SetText(_progress, "");
                if (pd != null) FdPlugin.Warn("拆除中止：目标星球已变化。");
                return;
            }
            PlayerAction_Build ab = GetActionBuild();
            PlanetFactory f = pd.factory;
            if (ab == null || f == null) { AbortDemolish(); UguiKit.SetText(_progress, "拆除中止：找不到玩家建造动作。"); return; }
            bool turbo = UseTurbo();
            // Batch defaults are 4000 in turbo and 1000 otherwise. Config values of zero or less
            // fall back to these.
            int batch = turbo ? (FdPlugin.CfgTurboBatch != null && FdPlugin.CfgTurboBatch.Value > 0 ? FdPlugin.CfgTurboBatch.Value : 4000) : (FdPlugin.CfgBatchPerFrame != null && FdPlugin.CfgBatchPerFrame.Value > 0 ? FdPlugin.CfgBatchPerFrame.Value : 1000);
            // Budget defaults are 45 ms in turbo and 6 ms otherwise. Configured values of 0.5 ms
            // or below are ignored.
            float budgetMs = turbo ? (FdPlugin.CfgTurboBudget != null && FdPlugin.CfgTurboBudget.Value > 0.5f ? FdPlugin.CfgTurboBudget.Value : 45f) : (FdPlugin.CfgMsPerFrame != null && FdPlugin.CfgMsPerFrame.Value > 0.5f ? FdPlugin.CfgMsPerFrame.Value : 6f);
            EntityData[] pool = f.entityPool;
            // Milliseconds are converted to Stopwatch ticks. With a 10 MHz Frequency, 6 ms becomes
            // 60000 ticks.
            long budgetTicks = (long)(budgetMs * Stopwatch.Frequency / 1000.0);
            long start = Stopwatch.GetTimestamp();
            int done = 0;
            // The clock is read only every 64th dismantle in turbo or every 8th otherwise, when
            // done & checkMask is zero.
            int checkMask = turbo ? 63 : 7;
            _pumpFrames++;
            // Recomputed each frame from entityCursor, so the sweep bound follows the pool as it
            // is now.
            int hi = _uxMode ? Math.Min(f.entityCursor, pool.Length) : 0;
            if (_uxMode) {
                // Empty slots and slots of another phase do not count against batch. They only
                // feed SkipBudgetExceeded, which bounds time spent scanning long runs of them.
                for (int skips = 0; done < batch && _uxCursor < hi; ) {
                    int oid = _uxCursor++;
                    EntityData ed = pool[oid];
                    if (ed.id == 0) { if (SkipBudgetExceeded(++skips, start, budgetTicks)) break; continue; }
                    if (PhaseOf(ed) != _uxPhase) { if (SkipBudgetExceeded(++skips, start, budgetTicks)) break; continue; }
                    done++;
                    _pendingDone++;
                    bool ok;
                    try {
                        if(UseAggregate())ok=DemolishBatchStep(f,ab,oid);else ok=ab.DoDismantleObject(oid);
                    }
                    catch (Exception e) { _pendingFailed++; FdPlugin.Warn("全拆 #" + oid + " 异常：" + e.Message); continue; }
                    if (!ok) _pendingFailed++;
                    if ((done & checkMask) == 0 && Stopwatch.GetTimestamp() - start >= budgetTicks) break;
                }
                // Finishing a pass in phase 0 or 1 moves to the next phase and restarts at slot 1.
                // In phase 2 the cursor stays at hi, which is what marks the sweep finished.
                if (_uxPhase <= 1 && _uxCursor >= hi) {
                    _uxPhase++;
                    _uxCursor = 1;
                }
            }
            if (!_uxMode) while (done < batch && _pending.Count > 0) {
                int oid = _pending.Dequeue();
                done++;
                _pendingDone++;
                if (oid <= 0 || oid >= pool.Length) { _pendingFailed++; continue; }
                // A slot emptied since the targets were collected counts as done but not as
                // failed.
                if (pool[oid].id == 0) continue;
                bool ok;
                try { if(UseAggregate()) ok=DemolishBatchStep(f,ab,oid); else ok = ab.DoDismantleObject(oid); }
                catch (Exception e) { _pendingFailed++; FdPlugin.Warn("拆除 #" + oid + " 异常：" + e.Message); continue; }
                if (!ok) _pendingFailed++;
                if ((done & checkMask) == 0 && Stopwatch.GetTimestamp() - start >= budgetTicks) break;
            }
            bool finished = _uxMode ? (_uxCursor >= hi) : (_pending.Count == 0);
            // Flushed every frame in normal mode. In turbo only every 30th frame and on the last
            // one. A failed flush sets the static flag, so later steps use DoDismantleObject.
            if (UseAggregate() && _agg.HasPending && (!turbo || finished || _pumpFrames % 30 == 0)) {
                bool okFlush = _agg.Flush(ab.player);
                if (!okFlush) {
                    _aggBrokenStatic=true;
                    FdPlugin.Warn("聚合返还已熔断：本任务剩余目标改走原版逐对象返还。已入包部分不丢。");
                }
            }
            // Turbo refreshes the text only every 5th frame and on the last one. The label names
            // the current sweep phase.
            if (!turbo || finished || _pumpFrames % 5 == 0) {
                string fmt = _uxMode ? (_uxPhase == 2 ? "传送带收尾… {0}/{1}{2}" : (_uxPhase == 1 ? "清仓收尾… {0}/{1}{2}" : "全拆中… {0}/{1}{2}")) : "正在拆除… {0}/{1}{2}";
                UguiKit.SetText(_progress, string.Format(fmt, _pendingDone, _pendingTotal, _pendingFailed > 0 ? ("（失败 " + _pendingFailed + "）") : ""));
            }
            if (finished) {
                _demolishRunning = false;
                SetActionButtonsEnabled(true);
                string aggMsg = "";
                if (_agg.TotalCount > 0) {
                    aggMsg = "，返还 " + _agg.TypesTouched + " 种/" + _agg.TotalCount + " 件物资（价值 " + _agg.TotalValue + "）";
                    if (_agg.LostValue > 0L) aggMsg += "，背包已满未入包价值 " + _agg.LostValue;
                }
                // Reports total minus failed as dismantled, and adds the aggregator's totals and
                // any value that did not fit in the inventory.
                UguiKit.SetText(_progress, _doneLine = string.Format(_uxMode ? "全拆完成：拆除 {0} 个建筑{1}{2}。" : "完成：拆除 {0} 个建筑{1}{2}。", _pendingTotal - _pendingFailed, aggMsg, _pendingFailed > 0 ? ("，失败 " + _pendingFailed) : ""));
                FdPlugin.Info((_uxMode ? "全拆完成：" : "批量拆除完成：") + (_pendingTotal - _pendingFailed) + "/" + _pendingTotal + (_agg.TotalCount > 0 ? ("，返还 " + _agg.TypesTouched + " 种/" + _agg.TotalCount + " 件，价值 " + _agg.TotalValue + (_agg.LostValue > 0L ? ("，未入包价值 " + _agg.LostValue) : "")) : ""));
                // Rescans so the list shows counts after the job. The sweep fields are reset only
                // after the messages above have read _uxMode. The result line stays through the
                // rescan: its progress text is replaced at once and ApplyScanIfDone shows it again.
                KickScan();
                UguiKit.SetText(_progress, _doneLine);
                _uxMode = false;
                _uxCursor = 0;
                _uxPhase = 0;
                    _beltPathsSeen.Clear();
            }
        }
        /// <summary>
        /// Dismantles one entity the way the game's dismantle does, but sends the building item,
        /// station cargo, vessels and contents to the shared aggregator instead of straight to the
        /// player. It returns false for an empty slot or unknown proto. Exceptions from the removal
        /// calls propagate to PumpDemolish, which counts them as failures.
        /// </summary>
        private bool DemolishBatchStep(PlanetFactory f, PlayerAction_Build ab, int objId) {
            EntityData[] pool = f.entityPool;
            if (objId <= 0 || objId >= pool.Length || pool[objId].id == 0) return false;
            int prevPid = pool[objId].protoId;
            ItemProto it = LDB.items.Select(prevPid);
            if (it == null) return false;
            try {
                PowerSystem ps = f.powerSystem;
                // Accumulator check: when it is at full energy and the item has zero HeatValue,
                // the refund uses proto id + 1 if that item has the same ModelIndex. If the check
                // throws, the plain id is kept.
                if(pool[objId].powerAccId>0&&ps!=null&&ps.accPool!=null&&pool[objId].powerAccId<ps.accPool.Length){
                    PowerAccumulatorComponent acc=ps.accPool[pool[objId].powerAccId];
                    if(acc.curEnergy>=acc.maxEnergy&&it.HeatValue==0L){
                        ItemProto alt=LDB.items.Select(prevPid+1);
                        if(alt!=null&&alt.ModelIndex==it.ModelIndex)prevPid++;
                    }
                }
            }
            catch (Exception e) { FdPlugin.Warn("蓄电池变体判断失败（按普通变体返还）：" + e.Message); }
            // These notifications run while the entity still exists, because they read it by id
            // before RemoveEntityWithComponents clears the slot.
            f.BeforeDismantleObject(objId);
            ab.NotifyDismantled(objId);
            GameScenarioLogic gsl = GameMain.gameScenario;
            if (gsl != null && gsl.achievementLogic != null) gsl.achievementLogic.NotifyBeforeDismantleEntity(f.planet.id, prevPid, objId);
            try {
                int stationId = pool[objId].stationId;
                if (stationId > 0 && f.transport != null && f.transport.stationPool != null && stationId < f.transport.stationPool.Length) {
                    StationComponent st = f.transport.stationPool[stationId];
                    // The id match confirms the slot holds a live station. Each storage slot with
                    // a positive count is refunded with its inc value.
                    if (st != null && st.id == stationId) {
                        if (st.storage != null) {
                            for (int k = st.storage.Length - 1; k >= 0; k--) {
                                StationStore s = st.storage[k];
                                if (s.count > 0) _s._agg.Add(s.itemId, s.count, s.inc);
                            }
                        }
                        int drones = st.idleDroneCount + st.workDroneCount;
                        int ships = st.idleShipCount + st.workShipCount;
                        int warpers = st.warperCount;
                        // Idle and working vessels are added together, each under the fixed item
                        // id given here.
                        if (drones > 0) _s._agg.Add(5001, drones, 0);
                        if (ships > 0) _s._agg.Add(5002, ships, 0);
                        if (warpers > 0) _s._agg.Add(1210, warpers, 0);
                        UxPlanetWipe.DeregisterStationGalactic(f, st);
                    }
                }
            } catch (Exception e) { FdPlugin.Warn("物流站回收异常（继续拆除）：" + e.Message); }
            {
                EntityData ed = pool[objId];
                UxPlanetWipe.CollectEntityContents(f, ed, _s._agg);
                if (ed.beltId > 0 && f.cargoTraffic != null) {
                    // Cargo is collected only for belt entities, and the job's seen-path set goes
                    // along with it.
                    UxPlanetWipe.CollectBeltEntityCargo(f, ed, _s._agg, _beltPathsSeen);
                }
                // The building itself is refunded under prevPid, which may be the accumulator
                // variant chosen above, in the amount ObjectAssetValue returns.
                _s._agg.Add(prevPid, ab.ObjectAssetValue(objId), 0);
            }
            // The second argument is true only for non-belt entities.
            f.RemoveEntityWithComponents(objId, pool[objId].beltId <= 0);
            f.OnDismantleObject(objId);
            if (gsl != null) gsl.NotifyOnDismantleEntity(f.planet.id, prevPid, objId);
            return true;
        }
        private static bool IsStorageEntity(EntityData ed) {
            return ed.stationId > 0 || ed.storageId > 0 || ed.tankId > 0 || ed.dispenserId > 0;
        }
        /// <summary>
        /// Belts are handled last and storage-type buildings in the middle. The belt test comes
        /// first, so an entity with a beltId is always phase 2.
        /// </summary>
        private static int PhaseOf(EntityData ed) {
            if (ed.beltId > 0) return 2;
            if (IsStorageEntity(ed)) return 1;
            return 0;
        }
        /// <summary>
        /// The clock is read only on every 256th skip, such as skips 256 and 512.
        /// </summary>
        private static bool SkipBudgetExceeded(int skips, long start, long budgetTicks) {
            if ((skips & 255) == 0 && Stopwatch.GetTimestamp() - start >= budgetTicks) return true;
            return false;
        }
        internal static PlayerAction_Build GetActionBuild() {
            try { Player p = GameMain.mainPlayer; if (p == null) return null; PlayerController pc = p.controller; if (pc == null) return null; return pc.actionBuild; }
            catch { return null; }
        }
        /// <summary>
        /// Built once. Sort order 30000 and a scale factor of 1 are set before BuildUI. On failure
        /// the references are cleared so the next Open tries again.
        /// </summary>
        private bool EnsureCanvas() {
            if (_window != null) return true;
            try {
                CanvasScaler cs;
                _canvas = UguiKit.EnsureCanvas("FilterDemolish_Ugui", 30000, out cs);
                cs.scaleFactor = 1f;
                if (_font == null) EnsureFont();
                BuildUI();
                return _window != null;
            } catch (Exception ex) {
                FdPlugin.Error("窗口创建失败："+ex);
                _canvas = null;
                _window = null;
                return false;
            }
        }
        /// <summary>
        /// A click on the blocker closes the window. The blocker starts hidden and Open shows it
        /// with the window.
        /// </summary>
        private void BuildUI() {
            _blocker = UguiKit.MakeBlocker(_canvas);
            Button bb = _blocker.gameObject.AddComponent<Button>();
            bb.targetGraphic = _blocker;
            bb.transition = Selectable.Transition.None;
            bb.onClick.AddListener(Close);
            UguiKit.SetOn(_blocker, false);
            _window = UguiKit.NewRect(_canvas, "FD_Window", 0, 0, W, H);
            _window.anchorMin = new Vector2(0.5f, 0.5f);
            _window.anchorMax = new Vector2(0.5f, 0.5f);
            _window.pivot = new Vector2(0.5f, 0.5f);
            _window.anchoredPosition = Vector2.zero;
            Image winBg = _window.gameObject.GetComponent<Image>();
            if (winBg == null) winBg = _window.gameObject.AddComponent<Image>();
            winBg.sprite = _winBg;
            winBg.type = Image.Type.Sliced;
            winBg.pixelsPerUnitMultiplier = 1f;
            winBg.color = new Color(0.12f, 0.14f, 0.17f, 0.97f);
            winBg.raycastTarget = true;
            Color pillStroke = new Color(0.28f, 0.33f, 0.38f, 0.95f);
            Color actionCol = new Color(0.85f, 0.45f, 0.10f, 0.97f);
            _title = UguiKit.NewText(_window, "title", 16f, 0f, W - 180f, HeaderH, 17, new Color(0.92f, 0.95f, 1f), TextAnchor.MiddleLeft, true, _font);
            _title.text = "筛选删除";
            _btnClose = UguiKit.NewPill(_window, "btnClose", W - 46f, 7f, 30f, 30f, "X", 15, _pillBg, pillStroke, _font, Close);
            UguiKit.PillLabel(_btnClose);
            _summary = UguiKit.NewText(_window, "summary", 300f, 0f, 204f, HeaderH, 13, new Color(0.7f, 0.76f, 0.84f), TextAnchor.MiddleRight, false, _font);
            MakeTitleDraggable();
            _searchInput = MakeSearchInput(_window, 16f, SearchY, 240f, SearchH);
            _btnSelectAll = UguiKit.NewPill(_window, "btnAll", 266f, SearchY, 58f, SearchH, "全选", 13, _pillBg, pillStroke, _font, OnClickSelectAll);
            _btnClear = UguiKit.NewPill(_window, "btnClear", 330f, SearchY, 58f, SearchH, "清空", 13, _pillBg, pillStroke, _font, OnClickClear);
            Text tip = UguiKit.NewText(_window, "searchTip", 398f, SearchY, 146f, SearchH, 12, new Color(0.55f, 0.62f, 0.7f), TextAnchor.MiddleLeft, false, _font);
            tip.text = "输入名称 / ID 过滤";
            BuildList();
            _progress = UguiKit.NewText(_window, "progress", 16f, 400f, 320f, SearchY, 13, new Color(0.85f, 0.88f, 0.92f), TextAnchor.MiddleLeft, false, _font);
            _btnDemolish = UguiKit.NewPill(_window, "btnDemolish", 352f, FooterY, 122f, FooterBtnH, "拆除所选", 14, _pillBg, actionCol, _font, OnClickDemolish);
            _btnDemolishImg = _btnDemolish.GetComponent<Image>();
            _btnDemolishLabel = UguiKit.PillLabel(_btnDemolish);
        }
        /// <summary>
        /// raycastTarget must be on so pointer events reach the title for dragging.
        /// </summary>
        private void MakeTitleDraggable() {
            UguiKit.MakeDraggable(_title.transform as RectTransform, _window);
            _title.raycastTarget = true;
        }
        /// <summary>
        /// Editing stores the text, marks the filter dirty and restarts the 0.25 s debounce that
        /// Tick counts down.
        /// </summary>
        private InputField MakeSearchInput(Transform parent, float x, float y, float w, float h) {
            RectTransform go = UguiKit.NewRect(parent, "search", x, y, w, h);
            Image bg = go.gameObject.AddComponent<Image>();
            bg.sprite = _rowBg;
            bg.type = Image.Type.Sliced;
            bg.pixelsPerUnitMultiplier=1f;
            bg.color = new Color(0.2f, 0.24f, 0.29f, 0.95f);
            bg.raycastTarget = true;
            Text txt = UguiKit.NewText(go, "txt", 8f, 0f, w-16f, h, 13, new Color(0.92f,0.95f,1f), TextAnchor.MiddleLeft, false, _font);
            Text ph = UguiKit.NewText(go, "ph", 8f, 0f, w-16f, h, 13, new Color(0.5f,0.56f,0.64f), TextAnchor.MiddleLeft, false, _font);
            ph.text = "搜索建筑…";
            InputField inf = go.gameObject.AddComponent<InputField>();
            inf.textComponent = txt;
            inf.text = "";
            inf.placeholder = ph;
            inf.targetGraphic = bg;
            inf.transition = Selectable.Transition.None;
            UguiKit.AttachFocusGlow(inf);
            inf.onValueChanged.AddListener(delegate(string s) { _search = s ?? ""; _searchDirty = true; _searchDebounce = 0.25f; });
            return inf;
        }
        /// <summary>
        /// RectMask2D clips rows to the viewport. The ContentSizeFitter grows the top-anchored
        /// content with the grid's rows, which gives the ScrollRect something to scroll.
        /// </summary>
        private void BuildList() {
            RectTransform vp = UguiKit.NewRect(_window, "viewport", 16f, ListY, W - 32f, ListH);
            vp.gameObject.AddComponent<RectMask2D>();
            Image img = vp.gameObject.GetComponent<Image>();
            if (img == null) img = vp.gameObject.AddComponent<Image>();
            img.sprite = _rowBg;
            img.type = Image.Type.Sliced;
            img.color = new Color(0.08f, 0.1f, 0.13f, 0.6f);
            img.raycastTarget = true;
            _content = UguiKit.NewRect(vp, "content", 0, 0, W - 32f, 0);
            _content.anchorMin = new Vector2(0, 1);
            _content.anchorMax = new Vector2(1, 1);
            _content.pivot = new Vector2(0, 1);
            _content.anchoredPosition = Vector2.zero;
            GridLayoutGroup gl = _content.gameObject.AddComponent<GridLayoutGroup>();
            float cellW = Mathf.Floor(((W-32f) - CellGapX*(Columns-1)) / Columns);
            gl.cellSize = new Vector2(cellW, RowH);
            gl.spacing = new Vector2(CellGapX, RowGap);
            gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            gl.constraintCount = Columns;
            gl.padding = new RectOffset(0, 0, 2, 6);
            gl.childAlignment = TextAnchor.UpperLeft;
            ContentSizeFitter fitter = _content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _scroll = vp.gameObject.AddComponent<ScrollRect>();
            _scroll.content = _content;
            _scroll.viewport = vp;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 20f;
            _scroll.vertical = true;
        }
        /// <summary>
        /// DestroyImmediate removes the old rows before new ones are added, so the grid never lays
        /// out both. The loop runs backwards because each destroy shrinks childCount.
        /// </summary>
        private void RebuildList() {
            if (_content == null) return;
            for (int i = _content.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(_content.GetChild(i).gameObject);
            _rowUIs.Clear();
            string q = (_search ?? "").Trim();
            int shown = 0;
            for (int i=0;i<_rows.Count;i++) {
                // The cap counts only rows that pass the filter. The scroll position is reset to
                // the top afterwards.
                if (shown >= MaxVisibleRows) break;
                RowData rd = _rows[i];
                if (q.Length > 0 && !MatchSearch(rd, q)) continue;
                _rowUIs.Add(BuildRow(rd));
                shown++;
            }
            if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
        }
        /// <summary>
        /// Matches a case-insensitive name substring or a substring of the id's digits. For
        /// example, "20" matches id 2001.
        /// </summary>
        private static bool MatchSearch(RowData rd, string q) {
            if (rd.name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return rd.protoId.ToString().Contains(q);
        }
        private RowUI BuildRow(RowData rd) {
            float cellW = Mathf.Floor(((W-32f) - CellGapX*(Columns-1)) / Columns);
            RectTransform row = UguiKit.NewRect(_content, "row_" + rd.protoId, 0, 0, cellW, RowH);
            Image bg = row.gameObject.AddComponent<Image>();
            bg.sprite = _rowBg;
            bg.type = Image.Type.Sliced;
            bg.pixelsPerUnitMultiplier=1f;
            bg.raycastTarget = true;
            bg.color = rd.selected ? SelColor() : IdleColor();
            UguiKit.NewImage(row, "icon", 5f, 5f, 24f, 24f, rd.icon, Color.white, Image.Type.Simple, false).preserveAspect = true;
            Text nm = UguiKit.NewText(row, "name", 33f, 0f, cellW-38f, RowH, 12, new Color(0.92f,0.95f,1f), TextAnchor.MiddleLeft, false, _font);
            nm.text = rd.name;
            Button bt = row.gameObject.AddComponent<Button>();
            bt.targetGraphic = bg;
            bt.transition = Selectable.Transition.None;
            // The id is copied into a local so each row's click handler keeps its own value.
            int pid = rd.protoId;
            bt.onClick.AddListener(() => OnRowClick(pid));
            FdHover hv = row.gameObject.AddComponent<FdHover>();
            hv.Bg = bg;
            hv.Base = bg.color;
            return new RowUI { bg = bg, hover = hv, data = rd };
        }
        /// <summary>
        /// Ignored during a job. Only the clicked row's colour and hover base change, and the rest
        /// of the list is left alone.
        /// </summary>
        private void OnRowClick(int protoId) {
            if (_demolishRunning) return;
            if (_selected.Contains(protoId)) _selected.Remove(protoId);
            else _selected.Add(protoId);
            for (int k=0;k<_rowUIs.Count;k++) {
                RowUI ru = _rowUIs[k];
                if (ru == null || ru.data == null || ru.data.protoId != protoId) continue;
                ru.data.selected = _selected.Contains(protoId);
                Color nc = ru.data.selected ? SelColor() : IdleColor();
                if (ru.bg != null) ru.bg.color = nc;
                if (ru.hover != null) ru.hover.Base = nc;
                break;
            }
            UpdateSummary();
            UpdateDemolishLabel();
        }
        private static Color SelColor() { return new Color(0.48f, 0.31f, 0.10f, 0.96f); }
        private static Color IdleColor() { return new Color(0.22f, 0.26f, 0.31f, 0.85f); }
        /// <summary>
        /// Adds only rows matching the current search to the existing selection, so a filter
        /// selects a subset.
        /// </summary>
        private void OnClickSelectAll() {
            if (_demolishRunning) return;
            string q = (_search ?? "").Trim();
            for (int i=0;i<_rows.Count;i++) {
                RowData rd = _rows[i];
                if (q.Length > 0 && !MatchSearch(rd, q)) continue;
                rd.selected = true;
                if (!_selected.Contains(rd.protoId)) _selected.Add(rd.protoId);
            }
            RefreshRowVisuals();
            UpdateSummary();
            UpdateDemolishLabel();
        }
        /// <summary>
        /// Clears every row, including ones hidden by the search.
        /// </summary>
        private void OnClickClear() {
            if (_demolishRunning) return;
            _selected.Clear();
            for (int i=0;i<_rows.Count;i++) _rows[i].selected = false;
            RefreshRowVisuals();
            UpdateSummary();
            UpdateDemolishLabel();
        }
        private void OnClickDemolish() {
            BeginDemolish();
        }
        private void RefreshRowVisuals() {
            for (int k=0;k<_rowUIs.Count;k++) {
                RowUI ru = _rowUIs[k];
                if (ru == null || ru.data == null) continue;
                Color nc = ru.data.selected ? SelColor() : IdleColor();
                if (ru.bg != null) ru.bg.color = nc;
                if (ru.hover != null) ru.hover.Base = nc;
            }
        }
        private void ApplyFilter() {
            RebuildList();
        }
        /// <summary>
        /// Totals use long so large counts cannot overflow. The hit count sums the counts of
        /// selected rows.
        /// </summary>
        private void UpdateSummary() {
            if (_summary == null) return;
            int typeCnt = _rows.Count;
            long total = 0;
            long sel = 0;
            for (int i=0;i<_rows.Count;i++) {
                total += _rows[i].count;
                if (_rows[i].selected) sel += _rows[i].count;
            }
            UguiKit.SetText(_summary, string.Format("共 {0} 类 · {1} 个 · 已选 {2} 类（命中 {3}）", typeCnt, total, _selected.Count, sel));
        }
        /// <summary>
        /// While a job runs the button is disabled and dimmed. Otherwise the label switches to the
        /// full-planet text when every listed type is selected.
        /// </summary>
        private void UpdateDemolishLabel() {
            if (_btnDemolishLabel == null) return;
            Color actionCol = new Color(0.85f, 0.45f, 0.10f, 0.97f);
            if (_demolishRunning) {
                UguiKit.SetText(_btnDemolishLabel, "拆除中…");
                if (_btnDemolish != null) _btnDemolish.interactable = false;
                if (_btnDemolishImg != null) _btnDemolishImg.color = DimColor(actionCol);
                return;
            }
            UguiKit.SetText(_btnDemolishLabel, IsFullSelection() ? ("全拆星球 (" + _selected.Count + "类)") : ("拆除所选 (" + _selected.Count + ")"));
            if (_btnDemolish != null) _btnDemolish.interactable = true;
            if (_btnDemolishImg != null) _btnDemolishImg.color = actionCol;
        }
        /// <summary>
        /// Select all and clear are switched together, and the demolish button follows through
        /// UpdateDemolishLabel.
        /// </summary>
        private void SetActionButtonsEnabled(bool on) {
            Color pillStroke = new Color(0.28f, 0.33f, 0.38f, 0.95f);
            SetPill(_btnSelectAll, on, pillStroke);
            SetPill(_btnClear, on, pillStroke);
            UpdateDemolishLabel();
        }
        private static void SetPill(Button b, bool on, Color baseColor) {
            if (b == null) return;
            b.interactable = on;
            Image img = b.GetComponent<Image>();
            if (img != null) img.color = on ? baseColor : DimColor(baseColor);
        }
        /// <summary>
        /// Scales RGB by 0.45 and alpha by 0.8. For example, (0.85, 0.45, 0.10, 0.97) becomes
        /// (0.3825, 0.2025, 0.045, 0.776).
        /// </summary>
        private static Color DimColor(Color c) { return new Color(c.r*0.45f, c.g*0.45f, c.b*0.45f, c.a*0.8f); }
        /// <summary>
        /// These accessors turn an exception into null, so callers treat it as no planet or no
        /// build menu.
        /// </summary>
        private static PlanetData SafeLocalPlanet() { try { return GameMain.localPlanet; } catch { return null; } }
        private static UIBuildMenu SafeBuildMenu() {
            try { UIRoot ur = UIRoot.instance; if (ur == null) return null; UIGame ug = ur.uiGame; if (ug == null) return null; return ug.buildMenu; }
            catch { return null; }
        }
    }
}
