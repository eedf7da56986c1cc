/*
 * Keeps a funnel-shaped filter button floating one slot left of the dismantle toolbar's
 * single-mode button, driven once per menu tick through OnBuildMenuTick. Tick hides the button
 * outside dismantle mode and creates it on first need. Creation clones a vanilla mode button whose
 * look at least two of the three share, or builds a rounded fallback by hand. It then positions
 * the button from the single button's layout and hides it again if it drifts away from the row.
 * After placement, StabilizeLook waits until the vanilla buttons' shared look has held for 20
 * frames, copies it onto the button and locks it. All state sits in static fields that Reset
 * clears, and a click toggles the filter window.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace DSPBlueprintOffset
{
    // 筛选入口放在拆除工具条第一格 F1 的左侧。
    // 克隆 UIBuildMenu 静息态的"多数派"快捷键按钮，不克隆隐藏的槽。
    internal static class FilterButtonController
    {
        /// <summary>
        /// Root of the filter button; while it is null, Tick calls Create on every dismantle tick
        /// (subject to the failure throttle).
        /// </summary>
        private static GameObject _btn;
        /// <summary>
        /// Funnel image inside the button; ApplyLook recolours it to the vanilla rest icon colour
        /// once one has been captured.
        /// </summary>
        private static Image _icon;
        private static Text _label;
        private static bool _warned;
        /// <summary>
        /// Set by Place only when the single button is present and active; while it is false, Tick
        /// keeps the button hidden.
        /// </summary>
        private static bool _placed;

        // 外观锁定状态：激活态在帧间抖动时先"稳定 >= N 帧"再选中，避免收起请求锁死成
        // 激活态（原版静息为常态，激活为瞬态；按拆除面板最终静稳态选外观）。
        private static bool _lookLocked;
        /// <summary>
        /// Frames spent in StabilizeLook without locking; past 600 the search stops.
        /// </summary>
        private static int _lookFrames;
        /// <summary>
        /// Candidate look being timed, with _pendStable counting consecutive frames on which it
        /// matched.
        /// </summary>
        private static Sprite _pendSpr;
        private static Color _pendCol;
        private static int _pendStable;
        /// <summary>
        /// Null until a stable look yields an icon colour from its prototype; ApplyLook only
        /// touches the icon colour when this has a value.
        /// </summary>
        private static Color? _restIconCol;

        /// <summary>
        /// Hover driver that owns the background colour; ApplyLook changes its Base rather than the
        /// Image directly.
        /// </summary>
        private static FdHover _hover;

        /// <summary>
        /// Light tint used for a hand-made funnel icon and for a cloned icon whose alpha is below
        /// 0.3.
        /// </summary>
        private static readonly Color IdleTint = new Color(0.94f, 0.96f, 1f, 0.82f);

        /// <summary>
        /// Also sets the occupancy probe: the probe sits one pitch left of F1, with a radius of
        /// 0.45 pitch, both scaled by F1's world scale.
        /// </summary>
        private const float Pitch = 52f; // F1/F2/F3 单格中心距
        private static bool _geoLogged;  // 只打一次生效落点供抓图
        private static string _lastOcc;  // 占位日志去重
        /// <summary>
        /// Starts far negative so that frameCount minus it is at least 60 and the first Create is
        /// never throttled.
        /// </summary>
        private static int _createFailFrame = -9999;  // 创建失败节流
        /// <summary>
        /// Starts far negative so that the first Place runs the occupancy check straight away.
        /// </summary>
        private static float _lastOccAt = -999f;  // 占位检测 0.5s 一次
        /// <summary>
        /// Shared corner buffer for GetWorldCorners, so CenterWorld allocates nothing per call.
        /// </summary>
        private static readonly Vector3[] _worldCorners = new Vector3[4];

        // F1 布局缓存：F1 geo 静稳后缓存，locked 期间不再 GetComponent
        private static Vector2 _f1AnchorMin, _f1AnchorMax, _f1Pivot, _f1SizeDelta, _f1Pos;
        /// <summary>
        /// When false, Place rewrites all five layout values even if they match the cached ones.
        /// </summary>
        private static bool _f1Cached;

        /// <summary>
        /// Drops references without destroying the GameObject; _warned, _geoLogged, _dumpLogged and
        /// _createFailFrame survive, so one-time logs stay suppressed and the failure throttle
        /// persists.
        /// </summary>
        internal static void Reset()
        {
            _btn = null; _icon = null; _label = null; _hover = null; _placed = false;
            _lookLocked = false; _lookFrames = 0; _pendSpr = null; _pendCol = default(Color); _pendStable = 0;
            _restIconCol = null;
            _lastOcc = null; _lastOccAt = -999f; _f1Cached = false;
        }

        /// <summary>
        /// Per-tick entry point; any exception from Tick is swallowed, and only the first one in
        /// the class's lifetime is logged, because of WarnOnce.
        /// </summary>
        internal static void OnBuildMenuTick(UIBuildMenu menu)
        {
            if (menu == null) return;
            try
            {
                Tick(menu);
            }
            catch (Exception e)
            {
                WarnOnce("筛选按钮更新失败：" + e);
            }
        }

        /// <summary>
        /// Order matters: leave dismantle → hide; create if missing; place; show; verify position;
        /// only then attempt the look lock.
        /// </summary>
        private static void Tick(UIBuildMenu menu)
        {
            bool inDismantle = false;
            // If reading the mode throws, the call counts as not dismantle, so the button hides.
            try { inDismantle = menu.isDismantleMode; } catch { }
            if (!inDismantle)
            {
                Hide();
                return;
            }

            if (_btn == null)
            {
                // Create also returns false while it is throttled after a failure, so the button
                // stays hidden until the retry window opens.
                if (!Create(menu))
                {
                    Hide();
                    return;
                }
                // A fresh button has no geometry yet, so the stale flag is cleared and Place
                // decides anew.
                _placed = false; // 强制本轮落位
            }

            Place(menu);
            if (!_placed)
            {
                Hide(); // UI 异常。失败关闭——按钮永不误出
                return;
            }

            // Shown only after a successful placement; VerifyNearRow may hide it again in the same
            // tick.
            UguiKit.SetOn(_btn, true);
            if (!VerifyNearRow(menu))
            {
                Hide();
                _placed = false;
                return;
            }

            // 拆除面板静稳后选右侧同行原版按钮的静息态；locked 期间不复检。
            if (!_lookLocked) StabilizeLook(menu);
        }

        // 只在切换到拆除面板后静稳（连续满足 N 帧）才选多数派静息态；
        // 激活态只允许它已稳定 >= N 帧后才保留（瞬态不锁）；超时应用最后稳定态。
        private static void StabilizeLook(UIBuildMenu menu)
        {
            // Example: the majority look S/C is first seen with stable=1, then matches on 19 more
            // frames and locks on the 20th. A different look in between restarts the count at 1.
            Sprite sprite; Color color; GameObject proto;
            if (!MajorityRootLook(menu, out sprite, out color, out proto))
            {
                // Frames with no majority still count toward the 600-frame timeout, but they leave
                // the pending candidate and its count untouched.
                _lookFrames++;
                return;
            }
            // A matching look with alpha at most 0.5 falls to the else branch and is re-seeded at
            // 1 each frame, so a translucent look can never reach 20 and lock before timeout.
            if (_pendSpr == sprite && ColorDistance(_pendCol, color) < 0.01f && color.a > 0.5f)
            {
                // Pre-increment: the seeding frame gives 1, so 19 further matching frames are
                // needed.
                if (++_pendStable >= 20) // 20 帧稳定 ≈ 0.33s@60fps；覆盖帧间抖动
                {
                    Color iconColor;
                    // The icon colour comes from the prototype sampled on the locking frame; if
                    // none qualifies, _restIconCol keeps its earlier value (null at first).
                    if (proto != null && TryVanillaIconColor(proto, out iconColor))
                        _restIconCol = iconColor;
                    ApplyLook(sprite, color);
                    return;
                }
            }
            else
            {
                _pendSpr = sprite; _pendCol = color; _pendStable = 1;
            }
            _lookFrames++;
            // After 600 frames (about 10 s at 60 fps), the last pending look is applied if its
            // alpha is above 0.05; otherwise the creation-time look is kept and only the lock is
            // set.
            if (_lookFrames > 600)
            {
                if (_pendStable > 0 && _pendCol.a > 0.05f) ApplyLook(_pendSpr, _pendCol);
                else _lookLocked = true; // 连续资格判定失败，停止检测
            }
        }

        // 取克隆源的静息态图标色：第一个有 sprite 且不透明的"非根"图标子层颜色（拿不到返回 false）。
        private static bool TryVanillaIconColor(GameObject protoGo, out Color col)
        {
            // GetComponentsInChildren includes the root itself and returns hierarchy order, so the
            // first qualifying descendant wins and the root background is never chosen.
            col = default(Color);
            try
            {
                var imgs = protoGo.GetComponentsInChildren<Image>(true);
                for (int i = 0; i < imgs.Length; i++)
                {
                    var im = imgs[i];
                    if (im == null || im.transform == protoGo.transform) continue;
                    if (im.sprite == null || im.color.a < 0.3f) continue;
                    col = im.color;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The lock is set before anything else, so a missing button or an exception below still
        /// ends stabilisation until Reset.
        /// </summary>
        private static void ApplyLook(Sprite spr, Color col)
        {
            _lookLocked = true;
            try
            {
                if (_btn == null) return;
                var img = _btn.GetComponent<Image>();
                // The sprite is swapped only when the button already has one and the names differ;
                // a button without a sprite keeps none.
                if (img != null && spr != null && img.sprite != null && spr.name != img.sprite.name)
                    img.sprite = spr;
                // FdHover paints the background from Base, so Refresh is needed to show the new
                // colour immediately.
                if (_hover != null && ColorDistance(_hover.Base, col) > 0.01f)
                {
                    _hover.Base = col;
                    _hover.Refresh();
                }
                if (_icon != null && _restIconCol.HasValue
                    && _icon.color != _restIconCol.Value)
                {
                    _icon.color = _restIconCol.Value;
                }
                FdPlugin.Info("筛选按钮外观已锁定：面板=" + (spr != null ? spr.name : "无")
                    + " 颜色=" + col.ToString() + " 图标色="
                    + (_icon != null ? _icon.color.ToString() : "-"));
            }
            catch (Exception e)
            {
                WarnOnce("外观锁定失败：" + e);
            }
        }

        /// <summary>
        /// Only deactivates; the same object is reused when dismantle mode returns.
        /// </summary>
        private static void Hide()
        {
            if (_btn != null && _btn.activeSelf) _btn.SetActive(false);
        }

        // --- 创建 -------------------------------------------------------------

        private static bool Create(UIBuildMenu menu)
        {
            // After a failure at frame F, creation is refused until frame F+60.
            if (Time.frameCount - _createFailFrame < 60) return false; // 失败节流：~1s 内不重试
            try
            {
                Transform host = FindHost(menu);
                if (host == null)
                {
                    WarnOnce("找不到 uxGroup，筛选按钮未创建。");
                    return false;
                }

                // --- 首选：克隆静息态多数派按钮（含自身 Button/Image/多层样式）---
                GameObject proto = PickRestProto(menu);
                if (proto != null)
                {
                    GameObject clone = null;
                    try
                    {
                        // Instantiate copies the whole hierarchy, game scripts included; the clone
                        // is deactivated and then stripped of every behaviour except Image, Text,
                        // Outline and Shadow.
                        clone = UnityEngine.Object.Instantiate(proto, host);
                        clone.name = "FD_FilterButton";
                        clone.SetActive(false);
                        StripInteractive(clone);
                        _btn = clone;
                    }
                    catch (Exception e)
                    {
                        WarnOnce("克隆原版按钮失败，改用手工样式：" + e.Message);
                        // A partial clone is destroyed so that the hand-built path starts from
                        // nothing.
                        if (clone != null) UnityEngine.Object.Destroy(clone);
                        _btn = null;
                    }
                }

                if (_btn == null)
                {
                    // --- 兜底：手工深色圆角（克隆不可用时使用）---
                    RectTransform refRt = FindRefRect(menu);
                    // Fallback takes anchors and size from the chain, area or single button in
                    // that order, or 40×44 when none exists.
                    _btn = new GameObject("FD_FilterButton", typeof(RectTransform));
                    var rt = _btn.transform as RectTransform;
                    rt.SetParent(host, false);
                    CopyAnchors(rt, refRt);
                    rt.sizeDelta = refRt != null ? refRt.sizeDelta : new Vector2(40f, 44f);
                    var img = _btn.AddComponent<Image>();
                    CopyVisual(img, refRt);
                    // This child is named "icon", so ReplaceIconWithFunnel later finds it by name
                    // and resizes it to 55% of refH.
                    _icon = CreateFunnelIcon(rt, Mathf.Floor(rt.rect.height * 0.55f));
                }

                var ownRt = _btn.transform as RectTransform;
                var bimg = _btn.GetComponent<Image>();
                // The stripped clone or the fallback may lack a root Image; one is needed as the
                // Button's target and FdHover's background.
                if (bimg == null) bimg = _btn.AddComponent<Image>();
                ownRt.localScale = Vector3.one;
                ownRt.localRotation = Quaternion.identity;

                if (bimg.sprite == null)
                {
                    // 64×64 rounded texture with a 9 px radius, sliced with 14 px borders so the
                    // corners keep their shape at any size.
                    bimg.sprite = UguiKit.SpriteFrom(UguiKit.GenRounded(64, 64, 9f,
                        new Color(1, 1, 1, 1), new Color(0, 0, 0, 0)),
                        new Vector4(14, 14, 14, 14));
                    bimg.type = Image.Type.Sliced;
                    bimg.color = new Color(0.16f, 0.20f, 0.26f, 0.88f); // 深灰蓝底，白色漏斗
                }

                var selfLe = _btn.GetComponent<LayoutElement>();
                if (selfLe == null) selfLe = _btn.AddComponent<LayoutElement>();
                selfLe.ignoreLayout = true; // 浮动在拆除工具条左侧，不挤占原版布局
                // A height of 2 or less means layout has not run yet; 54 is used instead.
                float refH = ownRt.rect.height > 2f ? ownRt.rect.height : 54f;

                // Sets _icon, overriding any icon assigned above, and disables raycasts on every
                // child so that only the root receives clicks.
                ReplaceIconWithFunnel(_btn, refH);
                EnsureLabel(menu, _btn);
                DumpCloneStructure(_btn);

                // Button 组件（克隆可能已带 Button，其 targetGraphic 是静息态自己的 Image）
                var btn = _btn.GetComponent<Button>();
                // StripInteractive destroys a cloned Button immediately, since Button is a
                // MonoBehaviour outside the keep list, so on the clone path one is added here.
                if (btn == null) btn = _btn.AddComponent<Button>();
                btn.targetGraphic = bimg;
                btn.transition = Selectable.Transition.None; // 外观由 FdHover 独占驱动
                // Added once per created object; a later Create builds a new object, so listeners
                // do not stack on the same button.
                btn.onClick.AddListener(OnClick);

                var hover = _btn.GetComponent<FdHover>();
                if (hover == null) hover = _btn.AddComponent<FdHover>();
                hover.Bg = bimg;
                // Starts from the root Image colour and is replaced when the three vanilla buttons
                // already show a majority look.
                hover.Base = bimg.color;
                {
                    Color majorityColor;
                    if (MajorityRootColor(menu, out majorityColor)) hover.Base = majorityColor;
                }
                hover.Scale = 1f;
                _hover = hover;
                UguiKit.AttachBounce(btn);

                // Stays inactive until Tick has placed and verified it.
                _btn.SetActive(false);
                FdPlugin.Info("筛选按钮已创建（" + (proto != null ? "克隆原版样式" : "手工兜底样式") + "）。");
                return true;
            }
            catch (Exception e)
            {
                WarnOnce("筛选按钮创建失败：" + e);
                // A half-built button is destroyed and the frame recorded, which starts the
                // 60-frame throttle.
                if (_btn != null) { UnityEngine.Object.Destroy(_btn); _btn = null; }
                _createFailFrame = Time.frameCount;
                return false;
            }
        }

        // 从根层取样式原型：不取"前三个 active"——F1 静息就是激活态。
        // 静息图标在克隆源 Image.color（与 FdHover.Base 同一设计源）。
        private static GameObject PickRestProto(UIBuildMenu menu)
        {
            // Fallback chain: sprite-name plus colour majority, then colour-only votes from
            // PickVanillaProto, then the single button if visible, else null for the hand-built
            // style.
            try
            {
                var candidates = new Component[] { menu.uxSingleButton, menu.uxChainButton, menu.uxAreaButton };
                var protos = new GameObject[3];
                var sprs = new string[3];
                var cols = new Color[3];
                int n = 0;
                var sb = new StringBuilder();
                for (int i = 0; i < candidates.Length; i++)
                {
                    if (candidates[i] == null || !candidates[i].gameObject.activeInHierarchy) continue;
                    var img = candidates[i].gameObject.GetComponent<Image>();
                    if (img == null || img.sprite == null) continue;
                    protos[n] = candidates[i].gameObject;
                    // Sprites are compared by name here, while MajorityRootLook compares Sprite
                    // references.
                    sprs[n] = img.sprite.name;
                    cols[n] = img.color;
                    n++;
                    sb.Append("\n  ").Append(candidates[i].name).Append(" 根spr=").Append(img.sprite.name)
                      .Append(" 根col=").Append(img.color);
                    // 打印图标子层静息态颜色，供看图验证
                    var childImgs = candidates[i].gameObject.GetComponentsInChildren<Image>(true);
                    for (int k = 0; k < childImgs.Length; k++)
                    {
                        if (childImgs[k] == null || childImgs[k].transform == candidates[i].transform) continue;
                        if (childImgs[k].sprite == null) continue;
                        sb.Append(" 图标spr=").Append(childImgs[k].sprite.name).Append(" col=").Append(childImgs[k].color);
                        break;
                    }
                }
                // _geoLogged is set on Place's first run, so this log appears only for creations
                // before the first placement.
                if (!_geoLogged) FdPlugin.Info("原版三按钮外观（静息态克隆用）：" + sb);
                // 多数派（同克隆）
                int bestI = -1, bestVotes = 0;
                // Example: looks A, A, B with close colours give votes 2, 2, 1; the strict
                // greater-than keeps the earliest of tied leaders, index 0.
                for (int i = 0; i < n; i++)
                {
                    int v = 0;
                    for (int j = 0; j < n; j++)
                        if (sprs[j] == sprs[i] && ColorDistance(cols[j], cols[i]) < 0.02f) v++;
                    if (v > bestVotes) { bestVotes = v; bestI = i; }
                }
                // 仅当至少两个候选外观一致（多数派）才选取，避免基于任意默认样式误克隆
                if (bestI >= 0 && bestVotes >= 2) return protos[bestI];
                // 退而取颜色投票最多的原版按钮
                var vanillaProto = PickVanillaProto(menu);
                if (vanillaProto != null) return vanillaProto;
                // 最后退回 F1；F1 不可见时返回 null 走 FD 兜底
                return menu.uxSingleButton != null && menu.uxSingleButton.gameObject.activeInHierarchy
                    ? menu.uxSingleButton.gameObject : null;
            }
            catch { return null; }
        }

        // 根多数派外观（锁定用）：返回静息 Sprite 与颜色；无法判定返回 false
        private static bool MajorityRootLook(UIBuildMenu menu, out Sprite restSprite, out Color restColor, out GameObject restGo)
        {
            // Returns the first visible candidate whose sprite and colour are shared by at least
            // one other; with a single visible candidate it always fails.
            restSprite = null; restColor = default(Color); restGo = null;
            try
            {
                var candidates = new Component[] { menu.uxSingleButton, menu.uxChainButton, menu.uxAreaButton };
                var sprs = new Sprite[3]; var cols = new Color[3]; var gos = new GameObject[3];
                int n = 0;
                for (int i = 0; i < candidates.Length; i++)
                {
                    if (candidates[i] == null || !candidates[i].gameObject.activeInHierarchy) continue;
                    var img = candidates[i].gameObject.GetComponent<Image>();
                    if (img == null || img.sprite == null) continue;
                    sprs[n] = img.sprite; cols[n] = img.color; gos[n] = candidates[i].gameObject; n++;
                }
                // 选"多数派"而非"任意互距<0.02"——防偶然相近
                for (int i = 0; i < n; i++)
                {
                    int votes = 0;
                    for (int j = 0; j < n; j++)
                        if (sprs[j] == sprs[i] && ColorDistance(cols[j], cols[i]) < 0.02f) votes++;
                    if (votes >= 2)
                    {
                        restSprite = sprs[i]; restColor = cols[i]; restGo = gos[i];
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // 根多数派外观选择（选静息态而非最后激活态）。
        // 返回 true 且 rest 有效时才可信替换 Hover.Base；否则维持现有颜色。
        private static bool MajorityRootColor(UIBuildMenu menu, out Color rest)
        {
            // The sprite and prototype outputs are discarded; the colour is meaningful only when
            // this returns true.
            return MajorityRootLook(menu, out _, out rest, out _);
        }

        // 返回颜色最具代表性的游戏按钮（克隆替代 FD 兜底）。
        // 候选语义：在拆除根层参与静息态多数派（即固定可见的快捷键/工具按钮），
        // 不含 Choose 等局部内容按钮。
        private static GameObject PickVanillaProto(UIBuildMenu menu)
        {
            // Votes by colour alone, ignoring sprites; each visible candidate starts with its own
            // vote, so a lone visible button is still returned with 1 vote.
            try
            {
                var candidates = new Component[]
                {
                    menu.uxSingleButton,
                    menu.uxChainButton,
                    menu.uxAreaButton
                };
                GameObject best = null;
                Color bestCol = default(Color);
                int bestVotes = 0;
                for (int i = 0; i < candidates.Length; i++)
                {
                    if (candidates[i] == null) continue;
                    var go = candidates[i].gameObject;
                    if (!go.activeInHierarchy) continue;
                    var img = go.GetComponent<Image>();
                    if (img == null || img.sprite == null) continue;
                    // 投票：其余可见按钮中颜色相近的各计一票
                    int votes = 1;
                    for (int j = 0; j < candidates.Length; j++)
                    {
                        if (j == i || candidates[j] == null) continue;
                        if (!candidates[j].gameObject.activeInHierarchy) continue;
                        var ti = candidates[j].gameObject.GetComponent<Image>();
                        // An invisible or spriteless candidate cannot win, but a visible one with
                        // any Image still adds a vote to others.
                        if (ti != null && ColorDistance(ti.color, img.color) < 0.02f) votes++;
                    }
                    if (votes > bestVotes)
                    {
                        bestVotes = votes;
                        best = go;
                        bestCol = img.color;
                    }
                }
                // 达到多数投票（≥2）时统一颜色；否则原样返回票数最高者
                if (best != null && bestVotes >= 2)
                {
                    // 统一一致颜色（避免克隆源本身是激活态色）
                    var bimg = best.GetComponent<Image>();
                    bimg.color = bestCol;
                    return best;
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Euclidean distance over RGBA in 0–1 units; colours differing only by 0.01 in alpha give
        /// 0.01, which sits under the 0.02 match threshold but not under the strict 0.01 lock
        /// check.
        /// </summary>
        private static float ColorDistance(Color a, Color b)
        {
            float dr = a.r - b.r, dg = a.g - b.g, db = a.b - b.b, da = a.a - b.a;
            return Mathf.Sqrt(dr * dr + dg * dg + db * db + da * da);
        }

        // 原版克隆体固化：
        // 断开所有游戏脚本引用（动态获取，编译器校验，无反射）
        //    只移除 MonoBehaviour（游戏组件/FD Button 都继承自 MonoBehaviour），
        //    保留 UI 原基础件（Image/Text/Outline/Shadow）
        private static void StripInteractive(GameObject go)
        {
            // Includes inactive children; Image and Text are MonoBehaviours too, hence the
            // explicit keep list, while every other behaviour is removed at once so later
            // GetComponent calls no longer see it.
            var monos = go.GetComponentsInChildren<MonoBehaviour>(true);
            var toRemove = new System.Collections.Generic.List<MonoBehaviour>();
            for (int i = 0; i < monos.Length; i++)
            {
                var m = monos[i];
                if (m == null) continue;
                if (m is Image || m is Text || m is Outline || m is Shadow) continue;
                toRemove.Add(m);
            }
            for (int i = 0; i < toRemove.Count; i++)
                UnityEngine.Object.DestroyImmediate(toRemove[i]);
        }

        // 克隆体漏斗替换状态：换成 FD 静态漏斗 Sprite；子层一律关闭 raycastTarget
        private static void ReplaceIconWithFunnel(GameObject go, float refH)
        {
            // 找克隆体的图标 Image：优先名字含 icon 的，否则取面积最大的非根 Image
            Image iconImg = null;
            // A child whose name contains "icon" wins at once, even over a larger image found
            // earlier; otherwise the largest sprite-bearing child by rect area wins.
            float bestArea = -1f;
            var imgs = go.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < imgs.Length; i++)
            {
                var im = imgs[i];
                if (im == null || im.transform == go.transform) continue;
                // Runs before the sprite check, so even spriteless child layers stop catching
                // raycasts.
                im.raycastTarget = false;
                if (im.sprite == null) continue;
                // 按名字优先
                if (im.gameObject.name.ToLowerInvariant().Contains("icon"))
                {
                    iconImg = im;
                    break;
                }
                // 按面积取最大
                float area = im.rectTransform.rect.width * im.rectTransform.rect.height;
                if (area > bestArea)
                {
                    bestArea = area;
                    iconImg = im;
                }
            }

            var funnel = SpriteGen.FunnelSprite();
            // Example: refH 54 gives floor(29.7) = 29; sizes below 8 fall back to 24.
            float s = Mathf.Floor(refH * 0.55f);
            if (s < 8f) s = 24f;

            if (iconImg != null)
            {
                // 复用图标 Image（它的父是根）
                iconImg.sprite = funnel;
                iconImg.type = Image.Type.Simple;
                iconImg.preserveAspect = true;

                if (iconImg.color.a < 0.3f) iconImg.color = IdleTint; // 克隆透明则补浅色
                var t = iconImg.rectTransform;
                // 统一锚点到 (0.5,0.5) 然后定位
                t.anchorMin = new Vector2(0.5f, 0.5f);
                t.anchorMax = new Vector2(0.5f, 0.5f);
                t.pivot = new Vector2(0.5f, 0.5f);
                t.sizeDelta = new Vector2(s, s);
                t.anchoredPosition = Vector2.zero;
                // The reused image is re-anchored to the centre so the funnel stays centred
                // whatever the clone's original anchoring.
                _icon = iconImg;
                return;
            }

            // 克隆体确实无图标子层（罕见）→ 手工加
            _icon = CreateFunnelIcon((RectTransform)go.transform, s);
        }

        // 结构：一次性打印克隆体的 Image 子层清单（类型/sprite/颜色/尺寸）
        private static bool _dumpLogged;
        /// <summary>
        /// The flag is set before the walk so that an exception still prevents any later dump.
        /// </summary>
        private static void DumpCloneStructure(GameObject go)
        {
            if (_dumpLogged) return;
            try
            {
                _dumpLogged = true;
                var sb = new StringBuilder();
                var all = go.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    var t = all[i];
                    sb.Append("\n  [").Append(t.name).Append("]");
                    var comps = t.GetComponents<Component>();
                    for (int j = 0; j < comps.Length; j++)
                    {
                        var c = comps[j];
                        if (c == null) { sb.Append("<已销毁>"); continue; }
                        sb.Append(c.GetType().Name);
                        var img = c as Image;
                        if (img != null)
                        {
                            var rt = img.transform as RectTransform;
                            sb.Append("(spr=").Append(img.sprite != null ? img.sprite.name : "null")
                              .Append(" col=").Append(img.color)
                              .Append(" size=").Append(rt != null ? rt.rect.size.ToString() : "?")
                              .Append(")");
                        }
                    }
                }
                FdPlugin.Info("克隆体结构：" + sb);
            }
            catch { }
        }

        private static void EnsureLabel(UIBuildMenu menu, GameObject go)
        {
            try
            {
                // Every Text under the button is deactivated, leaving an icon-only button whatever
                // labels the clone carried.
                var texts = go.GetComponentsInChildren<Text>(true);
                for (int i = 0; i < texts.Length; i++) texts[i].gameObject.SetActive(false);
                // 文字标签已按规范隐藏；置空避免持有失效引用
                _label = null;
            }
            catch { }
        }

        /// <summary>
        /// Failures are logged as errors on every click, not through WarnOnce.
        /// </summary>
        private static void OnClick()
        {
            try
            {
                FilterWindow.ToggleOpen();
            }
            catch (Exception e)
            {
                FdPlugin.Error("打开筛选窗口失败：" + e);
            }
        }

        // --- 落位 -------------------------------------------------------------
        // F1(Single) = uxSingleButton。按钮复制 F1 的 anchorMin/Max、pivot、sizeDelta，
        // anchoredPosition = F1.an + (-Pitch,0)；F1 几何不变时不重复写入。
        // 左一格的占位检测只打日志，不移动按钮。
        private static void Place(UIBuildMenu menu)
        {
            // Example: F1 anchoredPosition (120, -30) gives the button (68, -30), with identical
            // anchors, pivot and size so that the offset is in F1's own frame.
            var rt = _btn.transform as RectTransform;
            var refRect = SafeRt(menu.uxSingleButton);
            // A missing or hidden F1 also invalidates the cache, so the next successful call
            // rewrites the geometry.
            if (rt == null || refRect == null) { _placed = false; _f1Cached = false; return; }

            // F1 布局只读缓存（locked 期间不再每帧读 RectTransform 的几何属性）
            var anchorMin = refRect.anchorMin;
            var anchorMax = refRect.anchorMax;
            var pivot = refRect.pivot;
            var sizeDelta = refRect.sizeDelta;
            var pos = refRect.anchoredPosition + new Vector2(-Pitch, 0f);

            if (!_f1Cached
                || anchorMin != _f1AnchorMin || anchorMax != _f1AnchorMax
                || pivot != _f1Pivot || sizeDelta != _f1SizeDelta || pos != _f1Pos)
            {
                _f1AnchorMin = anchorMin; _f1AnchorMax = anchorMax;
                _f1Pivot = pivot; _f1SizeDelta = sizeDelta; _f1Pos = pos;
                _f1Cached = true;

                rt.anchorMin = anchorMin;
                rt.anchorMax = anchorMax;
                rt.pivot = pivot;
                rt.sizeDelta = sizeDelta;
                rt.anchoredPosition = pos;
            }
            // Set even when nothing was written, because matching cached values mean the button
            // already sits in place.
            _placed = true;

            // 占位检测（0.5s 一次，UI 存在时才执行，有控件才打日志）
            float now = Time.unscaledTime;
            if (now - _lastOccAt >= 0.5f)
            {
                _lastOccAt = now;
                string occ;
                // Probe centre is F1's world centre shifted left by Pitch × world scale; at scale
                // 0.5 that is a 26-unit shift with an 11.7-unit radius.
                SlotOccupied(CenterWorld(refRect) + Vector3.left * (Pitch * refRect.lossyScale.x), Pitch * refRect.lossyScale.x, out occ);
                // 占位去重：去掉距离后缀再比较，距离漂移时不刷日志
                string occB = occ;
                // Cuts from "(" onward so that only the occupant's name is compared.
                if (occB != null) { int pi = occB.IndexOf('('); if (pi >= 0) occB = occB.Substring(0, pi); }
                if (occB != _lastOcc)
                {
                    _lastOcc = occB;
                    // Logs only when something occupies the slot; a change back to empty updates
                    // the key silently.
                    if (occ != null) FdPlugin.Info("槽位信息：F1 左一格有可见控件 " + occ + "（按钮原地不动）");
                }
            }

            // On the first placement, dumps F1's siblings with their active state, position,
            // anchors and size.
            if (!_geoLogged)
            {
                _geoLogged = true;
                FdPlugin.Info(string.Format(
                    "落点(首次)：写入anchored={0} | F1.an={1} F1锚={2}/{3} size={4} pivot={5}",
                    rt.anchoredPosition, refRect.anchoredPosition,
                    refRect.anchorMin, refRect.anchorMax, refRect.sizeDelta, refRect.pivot));
                try
                {
                    Transform f1 = refRect;
                    if (f1 != null)
                    {
                        var parent = f1.parent;
                        if (parent != null)
                        {
                            var bSb = new StringBuilder();
                            bSb.Append("整行地图 父=").Append(parent.name)
                              .Append(" 尺度=").Append(refRect.lossyScale.x.ToString("F3"));
                            for (int i = 0; i < parent.childCount; i++)
                            {
                                var c = parent.GetChild(i) as RectTransform;
                                if (c == null) continue;
                                bSb.Append("\n  [").Append(c.name).Append("]")
                                   .Append(c.gameObject.activeSelf ? " 开" : " 关")
                                   .Append(" an=").Append(c.anchoredPosition)
                                   .Append(" 锚=").Append(c.anchorMin).Append("/").Append(c.anchorMax)
                                   .Append(" size=").Append(c.sizeDelta);
                            }
                            FdPlugin.Info(bSb.ToString());
                        }
                    }
                }
                catch { }
            }
        }

        private static bool SameAnchors(RectTransform a, RectTransform b)
        {
            return a != null && b != null && a.anchorMin == b.anchorMin && a.anchorMax == b.anchorMax;
        }

        // 检测左一槽是否有游戏控件（只读）
        private static bool SlotOccupied(Vector3 slotW, float pitchW, out string occupier)
        {
            // Scans the button's own parent, the host, and skips the button itself and hidden
            // children; the first visible child within the radius is reported.
            occupier = null;
            var parent = _btn.transform.parent;
            if (parent == null) return false;
            float radius = pitchW * 0.45f; // 槽宽 52 的 0.45（软约束，短粗）

            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (child == _btn.transform) continue;
                if (!child.gameObject.activeInHierarchy) continue; // 隐藏模式下控件都是关的
                var rt = child as RectTransform;
                if (rt == null) continue;
                // 宽度 < 10 的细条不算占位
                if (rt.rect.width < 10f) continue;
                if (!HasVisibleGraphic(rt)) continue; // 透明占位不算
                float d = Vector3.Distance(CenterWorld(rt), slotW);
                if (d < radius) { occupier = child.name + "(d=" + d.ToString("F3") + ")"; return true; }
            }
            return false;
        }

        // 可见图形：UI Image(有 sprite 且 alpha>0.05) 或 Text(有文本且 alpha>0.05)，
        // 自身或一级子层
        private static bool HasVisibleGraphic(RectTransform rt)
        {
            // Looks only at the child itself and its direct children, not deeper.
            if (VisibleSelf(rt)) return true;
            for (int i = 0; i < rt.childCount; i++)
                if (VisibleSelf(rt.GetChild(i) as RectTransform)) return true;
            return false;
        }

        private static bool VisibleSelf(RectTransform rt)
        {
            if (rt == null) return false;
            var img = rt.GetComponent<Image>();
            if (img != null && img.sprite != null && img.color.a > 0.05f) return true;
            var txt = rt.GetComponent<Text>();
            if (txt != null && !string.IsNullOrEmpty(txt.text) && txt.color.a > 0.05f) return true;
            return false;
        }

        /// <summary>
        /// Treats an inactive reference as missing, so Place fails while F1 is hidden.
        /// </summary>
        private static RectTransform SafeRt(Component c)
        {
            if (c == null) return null;
            var t = c.transform as RectTransform;
            return t != null && t.gameObject.activeInHierarchy ? t : null;
        }

        // 视觉中心（4 角坐标算术平均，不用 rect.center）
        private static Vector3 CenterWorld(RectTransform t)
        {
            // The mean of the four world corners matches the rectangle's visual centre even when
            // pivots or anchors are off-centre.
            t.GetWorldCorners(_worldCorners);
            return (_worldCorners[0] + _worldCorners[1] + _worldCorners[2] + _worldCorners[3]) * 0.25f;
        }

        // 按钮与同行原版按钮的平面距离须 ≤ 400（按 Canvas 缩放）。
        private static bool VerifyNearRow(UIBuildMenu menu)
        {
            try
            {
                // Prefers the chain button. The check passes whenever no reference is measurable,
                // when it is inactive, or when anything throws; only a real measured distance can
                // fail it.
                var rowAny = menu.uxChainButton ?? menu.uxAreaButton ?? menu.uxSingleButton;
                if (rowAny == null || _btn == null) return true;
                var rowRt = rowAny.transform as RectTransform;
                if (rowRt == null || !rowRt.gameObject.activeInHierarchy) return true;
                float sc = 1f;
                var cv = rowRt.GetComponentInParent<Canvas>();
                // The limit scales with the canvas: scaleFactor 1.5 allows 600 units; the factor
                // is clamped to at least 0.01.
                if (cv != null) sc = Mathf.Max(0.01f, cv.scaleFactor);
                var pb = _btn.transform.position;
                var pr = rowRt.transform.position;
                return Vector2.Distance(new Vector2(pb.x, pb.y), new Vector2(pr.x, pr.y)) <= 400f * sc;
            }
            catch { return true; }
        }

        // --- 宿主与样式 -------------------------------------------------------

        private static Transform FindHost(UIBuildMenu menu)
        {
            // 优先 uxGroup（工具条实际横排容器）；否则落在 UIBuildMenu 自身下
            if (menu.uxGroup != null) return menu.uxGroup.transform;
            // Returns the menu itself when uxGroup is absent, so this never yields null for a live
            // menu.
            return menu.transform;
        }

        // 给新按钮借鉴原版按钮的尺寸/锚点
        private static RectTransform FindRefRect(UIBuildMenu menu)
        {
            // 依次取链路/区域/单体模式按钮
            if (menu.uxChainButton != null) return menu.uxChainButton.transform as RectTransform;
            if (menu.uxAreaButton != null) return menu.uxAreaButton.transform as RectTransform;
            if (menu.uxSingleButton != null) return menu.uxSingleButton.transform as RectTransform;
            return null;
        }

        private static void CopyAnchors(RectTransform rt, RectTransform refRt)
        {
            if (refRt == null) return;
            rt.anchorMin = refRt.anchorMin;
            rt.anchorMax = refRt.anchorMax;
            // Copies the reference position as-is; Place later overwrites it with the F1-relative
            // slot.
            rt.anchoredPosition = refRt.anchoredPosition;
            rt.pivot = refRt.pivot;
            rt.localScale = Vector3.one;
        }

        /// <summary>
        /// With a sprited reference, its sprite, type and pixels-per-unit are copied with a white
        /// 85% tint; otherwise a generated rounded shape is used (8 px radius, 10 px slice
        /// borders).
        /// </summary>
        private static void CopyVisual(Image img, RectTransform refRt)
        {
            Image src = null;
            if (refRt != null) src = refRt.GetComponent<Image>();

            if (src != null && src.sprite != null)
            {
                img.sprite = src.sprite;
                img.type = src.type;
                img.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier;
                img.color = new Color(1f, 1f, 1f, 0.85f);
                return;
            }

            img.sprite = UguiKit.SpriteFrom(UguiKit.GenRounded(64, 64, 8f,
                new Color(1, 1, 1, 1), new Color(0, 0, 0, 0)),
                new Vector4(10, 10, 10, 10));
            img.type = Image.Type.Sliced;
            img.color = new Color(0.22f, 0.26f, 0.31f, 0.9f);
        }

        // 浅色漏斗图标（居中）
        private static Image CreateFunnelIcon(RectTransform parent, float size)
        {
            // Centred child with preserved aspect, so a non-square funnel sprite is not stretched.
            var sprite = SpriteGen.FunnelSprite();
            var img = UguiKit.NewImage(parent, "icon", 0f, 0f, size, size, sprite, IdleTint, Image.Type.Simple, false);
            img.preserveAspect = true;
            var iconRt = img.transform as RectTransform;
            iconRt.anchorMin = new Vector2(0.5f, 0.5f);
            iconRt.anchorMax = new Vector2(0.5f, 0.5f);
            iconRt.pivot = new Vector2(0.5f, 0.5f);
            iconRt.anchoredPosition = Vector2.zero;
            return img;
        }

        /// <summary>
        /// One flag for the whole class that Reset never clears: only the first warning of any kind
        /// is ever logged.
        /// </summary>
        private static void WarnOnce(string msg)
        {
            if (_warned) return;
            _warned = true;
            FdPlugin.Warn(msg);
        }
    }
}
