// Stand-in for Unity UI, UnityEvents and TextMeshPro: components hold their values; a button's onClick runs its listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction a) => listeners.Add(a);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation { public enum Mode { None, Horizontal, Vertical, Automatic, Explicit } public Mode mode; }
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
    }
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Navigation navigation;
    }
    /// <summary>
    /// A press here checks only this button's interactable flag and whether it is active and
    /// enabled; a Unity Button also ignores clicks while a parent CanvasGroup blocks interaction.
    /// </summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new();
        /// <summary>A click, as the player makes it.</summary>
        public void Press() { if (interactable && isActiveAndEnabled) onClick.Invoke(); }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, Right }
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public float fontSize = 20, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
    }
    public class TextMeshProUGUI : TMP_Text { }
}
