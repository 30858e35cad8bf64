// Stand-in for the modding library's GUI helpers: the game's UI palette and fonts, widget
// factories returning plain engine UI objects, the front canvas and input blocking.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        private static int _inputBlocks;

        /// <summary>The canvas custom windows go on; null until the host calls CreateCustomGUI.</summary>
        public static GameObject CustomGUIFront { get; private set; }

        /// <summary>For the host: true while any window holds BlockInput(true).</summary>
        public static bool InputBlocked => _inputBlocks > 0;

        public Color ValheimBeige { get; } = new Color(0.96f, 0.84f, 0.62f, 1f);

        public Color ValheimOrange { get; } = new Color(1f, 0.63f, 0.24f, 1f);

        /// <summary>
        /// Both fonts here are fresh Font objects that carry only a name, unlike Jotunn, which
        /// hands out the game's own loaded fonts.
        /// </summary>
        public Font AveriaSerif { get; } = new Font { name = "AveriaSerif" };

        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifBold" };

        public ColorBlock ValheimScrollbarHandleColorBlock { get; } = new ColorBlock
        {
            normalColor = new Color(0.8f, 0.6f, 0.4f, 1f),
            highlightedColor = new Color(1f, 0.75f, 0.45f, 1f),
            pressedColor = new Color(0.6f, 0.45f, 0.3f, 1f),
            selectedColor = new Color(0.8f, 0.6f, 0.4f, 1f),
            disabledColor = new Color(0.4f, 0.4f, 0.4f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };

        /// <summary>For the host, once the game's GUI exists: creates the front canvas.</summary>
        public static void CreateCustomGUI()
        {
            if (CustomGUIFront != null) return;
            var front = new GameObject("CustomGUIFront", typeof(RectTransform));
            var canvas = front.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1;
            front.AddComponent<GraphicRaycaster>();
            UnityEngine.Object.DontDestroyOnLoad(front);
            CustomGUIFront = front;
        }

        /// <summary>Counts the windows that want the game's input held back.</summary>
        public static void BlockInput(bool block)
        {
            _inputBlocks = Math.Max(0, _inputBlocks + (block ? 1 : -1));
        }

        public void ApplyTextStyle(Text text, Font font, Color color, int fontSize)
        {
            text.font = font;
            text.color = color;
            text.fontSize = fontSize;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width, float height)
        {
            // Widgets in this stub are bare engine UI components with plain or tinted Images and
            // no sprites, unlike Jotunn, which builds them from the game's styled assets.
            GameObject go = Node("Button", parent, anchorMin, anchorMax, position, width, height);
            var image = go.AddComponent<Image>();
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;

            GameObject label = Node("Text", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            var labelText = label.AddComponent<Text>();
            ApplyTextStyle(labelText, AveriaSerifBold, ValheimOrange, 16);
            labelText.alignment = TextAnchor.MiddleCenter;
            labelText.text = text;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            GameObject go = Node("InputField", parent, anchorMin, anchorMax, position, width, height);
            var image = go.AddComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.5f);

            GameObject placeholder = Node("Placeholder", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            var placeholderLabel = placeholder.AddComponent<Text>();
            ApplyTextStyle(placeholderLabel, AveriaSerif, Color.grey, fontSize);
            placeholderLabel.text = placeholderText;

            GameObject textNode = Node("Text", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            var textLabel = textNode.AddComponent<Text>();
            ApplyTextStyle(textLabel, AveriaSerif, Color.white, fontSize);

            var input = go.AddComponent<InputField>();
            input.targetGraphic = image;
            input.contentType = contentType;
            input.placeholder = placeholderLabel;
            input.textComponent = textLabel;
            return go;
        }

        /// <summary>
        /// A frame holding a ScrollRect with a viewport and a content rect, plus a vertical
        /// scrollbar when asked for.
        /// </summary>
        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar,
            float handleSize, float handleDistanceToBorder, ColorBlock handleColors, Color slidingAreaBackgroundColor,
            float width, float height)
        {
            GameObject frame = Node("ScrollView", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, width, height);

            GameObject view = Node("Scroll View", frame.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            var scroll = view.AddComponent<ScrollRect>();
            scroll.horizontal = showHorizontalScrollbar;
            scroll.vertical = showVerticalScrollbar;

            GameObject viewport = Node("Viewport", view.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            viewport.AddComponent<Image>();
            viewport.AddComponent<Mask>().showMaskGraphic = false;

            GameObject content = Node("Content", viewport.transform, new Vector2(0f, 1f), Vector2.one,
                Vector2.zero, 0f, 0f);
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = (RectTransform)content.transform;

            if (showVerticalScrollbar)
            {
                GameObject bar = Node("Scrollbar Vertical", view.transform, new Vector2(1f, 0f), Vector2.one,
                    new Vector2(-handleDistanceToBorder, 0f), handleSize, 0f);
                bar.AddComponent<Image>().color = slidingAreaBackgroundColor;
                var scrollbar = bar.AddComponent<Scrollbar>();
                scrollbar.colors = handleColors;
                scroll.verticalScrollbar = scrollbar;
            }
            return frame;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height)
        {
            GameObject go = Node("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>().color = new Color(0.3f, 0.22f, 0.15f, 0.95f);
            return go;
        }

        private static GameObject Node(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
