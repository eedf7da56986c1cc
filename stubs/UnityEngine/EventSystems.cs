// Stand-in for the Unity engine's UnityEngine.EventSystems (event system, pointer data, handler interfaces, EventTrigger) (plain replacement, see README).
// No raycasting happens here: pointer events reach a component only when a test or the host calls its handler
// (for example EventTrigger.OnPointerDown), and IsPointerOverGameObject answers what the host set.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        /// <summary>True while the component is enabled and its GameObject is active in the hierarchy.</summary>
        public virtual bool IsActive() { return enabled && gameObject != null && gameObject.activeInHierarchy; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public abstract class AbstractEventData
    {
        protected bool m_Used;
        public virtual bool used { get { return m_Used; } }
        public virtual void Use() { m_Used = true; }
        public virtual void Reset() { m_Used = false; }
    }

    public class BaseEventData : AbstractEventData
    {
        private readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
        public BaseInputModule currentInputModule { get { return m_EventSystem != null ? m_EventSystem.currentInputModule : null; } }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingOrder;
        public int displayIndex;
        public void Clear() { this = default(RaycastResult); }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public enum FramePressState { Pressed, Released, PressedAndReleased, NotChanged }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public List<GameObject> hovered = new List<GameObject>();
        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public int clickCount { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool dragging { get; set; }
        public InputButton button { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        /// <summary>The event system UI code talks to; a plain static slot that anyone may set.</summary>
        public static EventSystem current { get; set; }

        /// <summary>Host hook: what IsPointerOverGameObject answers (no UI raycasting happens here).</summary>
        public bool StandInPointerOverGameObject;

        private GameObject m_Selected;
        private bool m_Selecting;

        public GameObject currentSelectedGameObject { get { return m_Selected; } }
        public bool alreadySelecting { get { return m_Selecting; } }
        /// <summary>
        /// Always true here, while Unity's EventSystem tracks application focus and reports false
        /// while the player window is unfocused.
        /// </summary>
        public bool isFocused { get { return true; } }

        /// <summary>The first enabled input module on this GameObject.</summary>
        public BaseInputModule currentInputModule
        {
            get
            {
                if (gameObject == null) return null;
                BaseInputModule[] modules = gameObject.transform.GetComponents<BaseInputModule>();
                for (int i = 0; i < modules.Length; i++)
                    if (modules[i] != null && modules[i].enabled) return modules[i];
                return null;
            }
        }

        private void OnEnable() { if (current == null) current = this; }
        /// <summary>
        /// Disabling the current system leaves current null even when another EventSystem is still
        /// enabled, while Unity keeps a list of enabled systems and falls back to the next one.
        /// </summary>
        private void OnDisable() { if (current == this) current = null; }

        public void SetSelectedGameObject(GameObject selected) { SetSelectedGameObject(selected, new BaseEventData(this)); }

        /// <summary>Sends OnDeselect to the old selection's handlers and OnSelect to the new one's.</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested call made while a selection change is running is dropped silently here,
            // whereas Unity logs an error before returning.
            if (m_Selecting || selected == m_Selected) return;
            m_Selecting = true;
            try
            {
                GameObject old = m_Selected;
                if (old != null)
                    foreach (IDeselectHandler h in Handlers<IDeselectHandler>(old)) h.OnDeselect(pointer);
                m_Selected = selected;
                if (selected != null)
                    foreach (ISelectHandler h in Handlers<ISelectHandler>(selected)) h.OnSelect(pointer);
            }
            finally { m_Selecting = false; }
        }

        private static List<T> Handlers<T>(GameObject go) where T : class
        {
            var list = new List<T>();
            if (go == null || go.transform == null) return list;
            // Every component implementing T gets the event, disabled ones included, while Unity's
            // ExecuteEvents only sends to behaviours that are active and enabled.
            Component[] comps = go.transform.GetComponents<Component>();
            for (int i = 0; i < comps.Length; i++)
            {
                T h = comps[i] as T;
                if (h != null) list.Add(h);
            }
            return list;
        }

        public bool IsPointerOverGameObject() { return StandInPointerOverGameObject; }
        public bool IsPointerOverGameObject(int pointerId) { return StandInPointerOverGameObject; }

        /// <summary>No UI raycasting in the stand-in: the result list is only cleared.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) { raycastResults.Clear(); }
    }

    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerDown = 2,
        PointerUp = 3,
        PointerClick = 4,
        Drag = 5,
        Drop = 6,
        Scroll = 7,
        UpdateSelected = 8,
        Select = 9,
        Deselect = 10,
        Move = 11,
        InitializePotentialDrag = 12,
        BeginDrag = 13,
        EndDrag = 14,
        Submit = 15,
        Cancel = 16,
    }

    /// <summary>Calls the callbacks of every entry whose eventID matches the event it receives.</summary>
    public class EventTrigger : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler,
        IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, IScrollHandler,
        IUpdateSelectedHandler, ISelectHandler, IDeselectHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        private List<Entry> m_Delegates;

        public List<Entry> triggers
        {
            get { if (m_Delegates == null) m_Delegates = new List<Entry>(); return m_Delegates; }
            set { m_Delegates = value; }
        }

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            // Copy, so a callback may change the list while it runs.
            Entry[] entries = triggers.ToArray();
            for (int i = 0; i < entries.Length; i++)
                if (entries[i] != null && entries[i].eventID == id && entries[i].callback != null)
                    entries[i].callback.Invoke(eventData);
        }

        /// <summary>
        /// There is no OnMove here, unlike Unity's EventTrigger, so entries whose eventID is Move
        /// never run.
        /// </summary>
        public virtual void OnPointerEnter(PointerEventData eventData) { Execute(EventTriggerType.PointerEnter, eventData); }
        public virtual void OnPointerExit(PointerEventData eventData) { Execute(EventTriggerType.PointerExit, eventData); }
        public virtual void OnPointerDown(PointerEventData eventData) { Execute(EventTriggerType.PointerDown, eventData); }
        public virtual void OnPointerUp(PointerEventData eventData) { Execute(EventTriggerType.PointerUp, eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { Execute(EventTriggerType.PointerClick, eventData); }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { Execute(EventTriggerType.InitializePotentialDrag, eventData); }
        public virtual void OnBeginDrag(PointerEventData eventData) { Execute(EventTriggerType.BeginDrag, eventData); }
        public virtual void OnDrag(PointerEventData eventData) { Execute(EventTriggerType.Drag, eventData); }
        public virtual void OnEndDrag(PointerEventData eventData) { Execute(EventTriggerType.EndDrag, eventData); }
        public virtual void OnDrop(PointerEventData eventData) { Execute(EventTriggerType.Drop, eventData); }
        public virtual void OnScroll(PointerEventData eventData) { Execute(EventTriggerType.Scroll, eventData); }
        public virtual void OnUpdateSelected(BaseEventData eventData) { Execute(EventTriggerType.UpdateSelected, eventData); }
        public virtual void OnSelect(BaseEventData eventData) { Execute(EventTriggerType.Select, eventData); }
        public virtual void OnDeselect(BaseEventData eventData) { Execute(EventTriggerType.Deselect, eventData); }
        public virtual void OnSubmit(BaseEventData eventData) { Execute(EventTriggerType.Submit, eventData); }
        public virtual void OnCancel(BaseEventData eventData) { Execute(EventTriggerType.Cancel, eventData); }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public virtual Camera eventCamera { get { return null; } }
        /// <summary>No UI raycasting in the stand-in.</summary>
        public virtual void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem { get { return gameObject != null ? gameObject.transform.GetComponent<EventSystem>() : null; } }
        /// <summary>
        /// Does nothing in this stub, so no input module reads the mouse, touch or keyboard or
        /// sends pointer events, while in Unity the StandaloneInputModule does this each frame.
        /// </summary>
        public virtual void Process() { }
        public virtual bool IsPointerOverGameObject(int pointerId) { return false; }
    }

    public abstract class PointerInputModule : BaseInputModule
    {
    }

    public class StandaloneInputModule : PointerInputModule
    {
    }
}
