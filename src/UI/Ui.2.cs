/*
 * Small uGUI builders that share one set of colours, read once from Jotunn's GUIManager when the
 * class is first used. Node makes a parented RectTransform object, and the other builders start
 * from it. Label styles text through GUIManager. Row, Column and Box arrange children, and Layout
 * pins the sizes those groups read. Button and Input wrap GUIManager's own widgets and size them
 * through Layout. Clear empties a container so it can be rebuilt.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValdeTra.UI
{
    // Small factory methods over uGUI, in Valheim's own visual language (the
    // parchment/orange Norse look of the pack, not stock engine defaults).
    internal static class Ui
    {
        internal static readonly Color Beige = GUIManager.Instance.ValheimBeige;
        internal static readonly Color Orange = GUIManager.Instance.ValheimOrange;
        internal static readonly Color Muted = new Color(0.72f, 0.70f, 0.65f);
        internal static readonly Color Good = new Color(0.55f, 0.85f, 0.45f);
        internal static readonly Color Bad = new Color(0.90f, 0.40f, 0.35f);
        internal static readonly Color BoxColor = new Color(0f, 0f, 0f, 0.35f);

        internal static RectTransform Rect(GameObject go) => (RectTransform)go.transform;

        /// <summary>
        /// Insets are measured inward from each edge, so right and top are negated: Stretch(rt, 2,
        /// 2, 2, 2) gives offsetMin (2, 2) and offsetMax (-2, -2), a 2-pixel border all round.
        /// </summary>
        internal static void Stretch(RectTransform rt, float left, float top, float right, float bottom)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        internal static GameObject Node(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new node's local layout instead of preserving its world
            // position under a scaled canvas.
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// A negative argument leaves that property untouched. Width and height set both preferred
        /// and minimum, so a layout group cannot squeeze the element below that size.
        /// </summary>
        internal static LayoutElement Layout(GameObject go, float width = -1f, float height = -1f, float flexWidth = -1f)
        {
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            if (width >= 0)
            {
                le.preferredWidth = width;
                le.minWidth = width;
            }
            if (height >= 0)
            {
                le.preferredHeight = height;
                le.minHeight = height;
            }
            if (flexWidth >= 0)
            {
                le.flexibleWidth = flexWidth;
            }
            return le;
        }

        internal static Text Label(Transform parent, string text, int size = 18,
            Color? color = null, TextAnchor align = TextAnchor.MiddleLeft, bool bold = true)
        {
            var textComponent = Node("Text", parent).AddComponent<Text>();
            GUIManager.Instance.ApplyTextStyle(
                textComponent,
                bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif,
                color ?? Beige,
                size);
            // Rich text stays on so callers can colour part of a line with <color> tags.
            textComponent.supportRichText = true;
            textComponent.alignment = align;
            textComponent.horizontalOverflow = HorizontalWrapMode.Wrap;
            textComponent.verticalOverflow = VerticalWrapMode.Overflow;
            textComponent.text = text;
            return textComponent;
        }

        internal static GameObject Row(Transform parent, float spacing = 8f, TextAnchor align = TextAnchor.MiddleLeft)
        {
            var go = Node("Row", parent);
            var hlg = go.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = spacing;
            hlg.childAlignment = align;
            // The row sizes its children from their LayoutElement values but does not stretch
            // them. Only a child given a flexible width, such as a flexible Spacer, takes up the
            // leftover space.
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            return go;
        }

        internal static GameObject Column(Transform parent, float spacing = 4f, int padding = 0)
        {
            var go = Node("Column", parent);
            var vlg = go.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = spacing;
            vlg.padding = new RectOffset(padding, padding, padding, padding);
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            // Unlike Row, a column stretches every child to its full width, less the padding.
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            return go;
        }

        internal static GameObject Box(Transform parent, Color? tint = null)
        {
            // A padded column with a tinted backing. With no tint it uses the translucent
            // BoxColor.
            var go = Column(parent, padding: 10);
            var image = go.AddComponent<Image>();
            image.color = tint ?? BoxColor;
            return go;
        }

        internal static Button Button(Transform parent, string label, float width, UnityAction onClick,
            float height = 34f, bool interactable = true)
        {
            var go = GUIManager.Instance.CreateButton(label, parent, Vector2.zero, Vector2.zero, Vector2.zero, width, height);
            // Flexible width 0 keeps the button at its fixed width inside a row.
            Layout(go, width, height, 0f);
            var button = go.GetComponent<Button>();
            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }
            button.interactable = interactable;
            var tmp = go.GetComponentInChildren<Text>();
            if (tmp != null)
            {
                tmp.supportRichText = true;
            }
            return button;
        }

        internal static InputField Input(Transform parent, string placeholder, float width, string value,
            System.Action<string> onChange, InputField.ContentType type = InputField.ContentType.Standard, int maxLength = 0)
        {
            var go = GUIManager.Instance.CreateInputField(parent, Vector2.zero, Vector2.zero, Vector2.zero,
                type, placeholder, 16, width, 32f);
            // A width of 0 or less gives the field flexible width 1, so it fills whatever the row
            // has left. A positive width keeps it fixed.
            Layout(go, width, 32f, width <= 0f ? 1f : 0f);
            var field = go.GetComponent<InputField>();
            // For InputField a limit of 0 means no limit, which is the default here.
            field.characterLimit = maxLength;
            field.text = value ?? "";
            if (onChange != null)
            {
                // The lambda adapts the System.Action to the UnityAction<string> that
                // onValueChanged expects.
                field.onValueChanged.AddListener(v => onChange(v));
            }
            return field;
        }

        internal static Image Icon(Transform parent, Sprite sprite, float size = 32f)
        {
            var go = Node("Icon", parent);
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            // A null sprite is drawn fully transparent, so an empty icon still holds its square in
            // the layout without showing a white block.
            img.color = sprite != null ? Color.white : Color.clear;
            Layout(go, size, size, 0f);
            return img;
        }

        internal static void Spacer(Transform parent, float height = -1f, bool flexible = false)
        {
            // With the default height of -1 the spacer only reserves space when flexible is set.
            var le = Layout(Node("Spacer", parent), height: height);
            if (flexible)
            {
                le.flexibleWidth = 1f;
            }
        }

        internal static void ProgressBar(Transform parent, float fraction, string text, float height = 22f)
        {
            var bg = Node("Progress", parent);
            Layout(bg, height: height);
            var bgImage = bg.AddComponent<Image>();
            bgImage.color = new Color(0f, 0f, 0f, 0.55f);

            var fill = Node("Fill", bg.transform);
            var rt = Rect(fill);
            rt.anchorMin = Vector2.zero;
            // Only the fill's anchor is clamped, so 0.4 fills 40% of the bar and 1.7 fills it all.
            // The colour test below still sees the raw value, so anything at or above 1 turns
            // Good.
            rt.anchorMax = new Vector2(Mathf.Clamp01(fraction), 1f);
            rt.offsetMin = new Vector2(2, 2);
            rt.offsetMax = new Vector2(-2, -2);
            var fillImage = fill.AddComponent<Image>();
            fillImage.color = fraction >= 1f ? Good : Orange;

            var label = Label(bg.transform, text, 14, Color.white, TextAnchor.MiddleCenter);
            Stretch(Rect(label.gameObject), 0, 0, 0, 0);
        }

        internal static void Clear(Transform t)
        {
            // The loop counts down so that taking children away cannot shift the indices still to
            // be visited.
            for (var i = t.childCount - 1; i >= 0; i--)
            {
                var child = t.GetChild(i).gameObject;
                // Destroy only takes effect at the end of the frame. Deactivating first takes the
                // child out of layout and rendering at once, so a container rebuilt this frame
                // does not lay out the old children beside the new.
                child.SetActive(false);
                Object.Destroy(child);
            }
        }
    }
}
