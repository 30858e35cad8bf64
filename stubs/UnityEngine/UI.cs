// Stand-in for the engine's UI (rect transforms, canvases, uGUI widgets, layout, events, pointer events): components keep their state, drawing is left out.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        internal Vector2 m_engineAnchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_engineAnchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_engineAnchoredPosition = Vector2.zero;
        internal Vector2 m_engineSizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_enginePivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin
        {
            get => m_engineAnchorMin;
            set => m_engineAnchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_engineAnchorMax;
            set => m_engineAnchorMax = value;
        }

        public Vector2 anchoredPosition
        {
            get => m_engineAnchoredPosition;
            set => m_engineAnchoredPosition = value;
        }

        public Vector2 sizeDelta
        {
            get => m_engineSizeDelta;
            set => m_engineSizeDelta = value;
        }

        public Vector2 pivot
        {
            get => m_enginePivot;
            set => m_enginePivot = value;
        }

        // Lower-left corner relative to the lower-left anchor.
        public Vector2 offsetMin
        {
            get => m_engineAnchoredPosition - Vector2.Scale(m_engineSizeDelta, m_enginePivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_engineSizeDelta -= offset;
                m_engineAnchoredPosition += Vector2.Scale(offset, Vector2.one - m_enginePivot);
            }
        }

        // Upper-right corner relative to the upper-right anchor.
        public Vector2 offsetMax
        {
            get => m_engineAnchoredPosition + Vector2.Scale(m_engineSizeDelta, Vector2.one - m_enginePivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_engineSizeDelta += offset;
                m_engineAnchoredPosition += Vector2.Scale(offset, m_enginePivot);
            }
        }

        // The rectangle in local space: anchors stretch it over the parent's rect (the screen at the top).
        public Rect rect
        {
            get
            {
                Vector2 parentSize = m_engineParent is RectTransform parentRect
                    ? parentRect.rect.size
                    : new Vector2(Screen.width, Screen.height);
                Vector2 size = m_engineSizeDelta + Vector2.Scale(m_engineAnchorMax - m_engineAnchorMin, parentSize);
                return new Rect(-m_enginePivot.x * size.x, -m_enginePivot.y * size.y, size.x, size.y);
            }
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public float scaleFactor = 1f;

        /// <summary>
        /// Does nothing here, while Unity rebuilds the layout and geometry of every canvas at once
        /// when this is called.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow,
    }

    public enum VerticalWrapMode
    {
        Truncate,
        Overflow,
    }

    public class Font : Object
    {
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in m_listeners.ToArray())
            {
                listener();
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in m_listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }

    public class PointerEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle,
        }

        public InputButton button;
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10;
        public int resizeTextMaxSize = 40;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float colorMultiplier;
        public float fadeDuration;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint,
        }

        public bool interactable = true;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors;
        public Graphic targetGraphic;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        // A click reaches the listeners only while the button is active and interactable.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // interactable is only this component's flag here; Unity also refuses the click when a
            // parent CanvasGroup has interactable set to false, which this stub never looks at.
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && interactable)
            {
                onClick.Invoke();
            }
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            IntegerNumber = 2,
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string m_Text = "";

        public ContentType contentType;
        public int characterLimit;
        public Text textComponent;
        public Graphic placeholder;
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        // No keyboard focus exists without an input device.
        public bool isFocused => false;

        // Setting the text clips it to characterLimit and reports a change to onValueChanged.
        public string text
        {
            get => m_Text;
            set => SetText(value);
        }

        private void SetText(string value)
        {
            value = value ?? "";
            // contentType is ignored here; Unity's InputField filters each character by content
            // type, so an IntegerNumber field would drop letters that this stub keeps.
            if (characterLimit > 0 && value.Length > characterLimit)
            {
                value = value.Substring(0, characterLimit);
            }
            if (m_Text == value)
            {
                return;
            }
            m_Text = value;
            if (textComponent != null)
            {
                textComponent.text = value;
            }
            onValueChanged.Invoke(value);
        }
    }

    public class Scrollbar : Selectable
    {
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        /// <summary>
        /// A plain field in this stub: setting it moves nothing, whereas in Unity it scrolls the
        /// content and reading it gives the current scroll position.
        /// </summary>
        public float verticalNormalizedPosition = 1f;
    }

    public class Outline : UIBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic = true;
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize = 1,
        }

        /// <summary>
        /// This stub never writes Canvas.scaleFactor, which stays 1 unless set by hand; Unity's
        /// CanvasScaler sets it from the screen size and referenceResolution.
        /// </summary>
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth = -1f;
        public float minHeight = -1f;
        public float preferredWidth = -1f;
        public float preferredHeight = -1f;
        public float flexibleWidth = -1f;
        public float flexibleHeight = -1f;
    }

    /// <summary>
    /// These layout components in this stub never size or place their children; Unity's layout
    /// groups set the children's RectTransforms on each layout rebuild.
    /// </summary>
    public class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment;
    }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
        public bool childControlWidth = true;
        public bool childControlHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner
        {
            UpperLeft,
        }

        public enum Axis
        {
            Horizontal,
        }

        public enum Constraint
        {
            Flexible,
        }

        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing;
        public Corner startCorner;
        public Axis startAxis;
        public Constraint constraint;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            PreferredSize = 2,
        }

        public FitMode horizontalFit;
        public FitMode verticalFit;
    }
}
