// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events): the
// components that the scripts in src/ and the scenes use, holding their state for the Player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>
    /// Listeners added in code, and calls set in a scene or prefab: a method of a component with an
    /// optional argument.
    /// </summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        internal readonly List<(Component target, MethodInfo method, object arg)> calls = new List<(Component, MethodInfo, object)>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (var (target, method, arg) in calls.ToList())
                method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { arg });
            foreach (UnityAction l in listeners.ToList()) l();
        }

        internal UnityEvent Remapped(Dictionary<object, object> map)
        {
            var copy = (UnityEvent)Activator.CreateInstance(GetType());
            copy.listeners.AddRange(listeners);
            foreach (var (target, method, arg) in calls)
                copy.calls.Add(((Component)(map.TryGetValue(target, out object t) ? t : target), method,
                    arg != null && map.TryGetValue(arg, out object a) ? a : arg));
            return copy;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is ignored, unlike Unity, which keeps it in the event data.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class EventSystem : Behaviour
    {
        private static EventSystem _current;
        public static EventSystem current => _current != null ? _current : null;
        public int pixelDragThreshold = 10;
        public GameObject currentSelectedGameObject { get; private set; }

        private void Awake() { _current = this; }

        /// <summary>
        /// This only stores the selection, unlike Unity, which also sends deselect and select
        /// events to the old and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) { currentSelectedGameObject = selected; }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;
    using UnityEngine.Events;

    public class Graphic : Behaviour
    {
        public Color32 color = new Color32(255, 255, 255, 255);
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public float fillAmount = 1f;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        internal override void Remap(Dictionary<object, object> map) { onClick = (ButtonClickedEvent)onClick.Remapped(map); }
    }

    public class InputField : Behaviour
    {
        public string text = "";
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

        public void OnPointerClick(PointerEventData eventData) => EventSystem.current?.SetSelectedGameObject(gameObject, eventData);
    }

    public class Canvas : Behaviour
    {
        public float scaleFactor = 1f;
    }
}
