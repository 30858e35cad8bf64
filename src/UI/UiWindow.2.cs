/*
 * Base class for windows built on first use on Jotunn's front GUI canvas. Each has a wood panel
 * with a title, a tab row, an optional header, a vertical scroll view and a close button, and
 * subclasses supply the title, the size and Fill, which fills the content. Show builds the panel
 * if needed, activates it, blocks game input once and rebuilds the content; Close hides it,
 * releases the block and notifies UiState and OnClosed. A static list of live windows lets
 * ResetAll hide them when a game starts. The _blocking flag makes each window call
 * BlockInput(false) only after its own BlockInput(true).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeTra.UI
{
    /// <summary>Base for the pack's wood-panel windows: title, tab row, optional header, scrolling content and a close button.</summary>
    internal abstract class UiWindow : MonoBehaviour
    {
        /// <summary>
        /// These must match the offsets in EnsurePanel, where the title spans 10 to 50 and the tabs
        /// 50 to 94 below the top edge.
        /// </summary>
        private const float TitleHeight = 50f;
        private const float TabsHeight = 44f;
        private const float FooterHeight = 56f;
        /// <summary>
        /// Filled in Awake and emptied in OnDestroy; ResetAll also prunes destroyed entries.
        /// </summary>
        private static readonly List<UiWindow> All = new List<UiWindow>();
        private GameObject _panel;
        private Text _title;
        private Transform _tabs;
        private RectTransform _header;
        private RectTransform _scrollRoot;
        private ScrollRect _scroll;
        private float _headerHeight;
        /// <summary>
        /// True while this window holds an input block that it must release.
        /// </summary>
        private bool _blocking;

        protected abstract string Title { get; }
        protected abstract Vector2 Size { get; }
        protected abstract void Fill();

        protected Transform Content { get; private set; }

        protected Transform Header => _header;

        internal bool Visible => _panel && _panel.activeSelf;

        /// <summary>
        /// Returns false while the front canvas does not exist, which makes Show do nothing.
        /// </summary>
        protected bool EnsurePanel()
        {
            if (_panel)
                return true;
            GameObject front = GUIManager.CustomGUIFront;
            if (!front)
                return false;
            Vector2 size = Size;
            // The size is clamped to the screen; a 900×700 window on an 800×600 screen becomes
            // 760×540.
            _panel = GUIManager.Instance.CreateWoodpanel(front.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                Mathf.Min(size.x, Screen.width - 40f), Mathf.Min(size.y, Screen.height - 60f), true);
            _panel.name = "ValdeTra_" + GetType().Name;

            _title = Ui.Label(_panel.transform, Title, 26, Ui.Orange, TextAnchor.MiddleCenter, true);
            RectTransform titleRect = Ui.Rect(_title.gameObject);
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.offsetMin = new Vector2(20f, -50f);
            titleRect.offsetMax = new Vector2(-20f, -10f);

            GameObject tabs = Ui.Row(_panel.transform, 6f, TextAnchor.MiddleCenter);
            RectTransform tabsRect = Ui.Rect(tabs);
            tabsRect.anchorMin = new Vector2(0f, 1f);
            tabsRect.anchorMax = new Vector2(1f, 1f);
            tabsRect.pivot = new Vector2(0.5f, 1f);
            tabsRect.offsetMin = new Vector2(24f, -94f);
            tabsRect.offsetMax = new Vector2(-24f, -50f);
            _tabs = tabs.transform;

            GameObject header = Ui.Column(_panel.transform, 6f, TextAnchor.UpperLeft);
            _header = Ui.Rect(header);
            _header.anchorMin = new Vector2(0f, 1f);
            _header.anchorMax = new Vector2(1f, 1f);
            _header.pivot = new Vector2(0.5f, 1f);

            GameObject scrollView = GUIManager.Instance.CreateScrollView(_panel.transform, false, true, 8f, 5f,
                GUIManager.Instance.ValheimScrollbarHandleColorBlock, new Color(0f, 0f, 0f, 0.2f), 100f, 100f);
            _scrollRoot = Ui.Rect(scrollView);
            _scroll = scrollView.GetComponentInChildren<ScrollRect>();
            _scroll.scrollSensitivity = 30f;
            Ui.Stretch((RectTransform)_scroll.transform, 0f, 0f, 0f, 0f);

            Content = _scroll.content;
            RectTransform content = (RectTransform)Content;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, content.sizeDelta.y);
            Ui.Stretch(_scroll.viewport ? _scroll.viewport : (RectTransform)Content.parent, 0f, 0f, 14f, 0f);

            // Layout components already on the content are reused instead of added twice.
            VerticalLayoutGroup layout = Content.GetComponent<VerticalLayoutGroup>() ?? Content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 8f;
            layout.padding = new RectOffset(8, 16, 8, 8);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            ContentSizeFitter fitter = Content.GetComponent<ContentSizeFitter>() ?? Content.gameObject.AddComponent<ContentSizeFitter>();
            // The content height follows its children's preferred heights, so the scroll range
            // grows with whatever Fill adds.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            GUIManager.Instance.CreateButton(Loc.T("Закрыть", "Close"), _panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 32f), 180f, 40f).GetComponent<Button>().onClick.AddListener(Close);

            // Windows start without a header and stay hidden until Show.
            SetHeaderHeight(0f);
            _panel.SetActive(false);
            return true;
        }

        /// <summary>
        /// The header sits below the title and tabs (94); with height 40 it spans 94 to 134, and
        /// the scroll area then starts at 140, leaving 64 at the bottom for the close button.
        /// </summary>
        protected void SetHeaderHeight(float height)
        {
            _headerHeight = height;
            float top = TitleHeight + TabsHeight;
            _header.offsetMin = new Vector2(28f, -(top + height));
            _header.offsetMax = new Vector2(-28f, -top);
            _header.gameObject.SetActive(height > 0f);
            Ui.Stretch(_scrollRoot, 24f, top + height + (height > 0f ? 6f : 0f), 24f, 64f);
        }

        /// <summary>
        /// Each tuple is a label, an active flag and a click action; the active tab gets a colour
        /// tag, and all buttons are rebuilt on every call.
        /// </summary>
        protected void SetTabs(IEnumerable<(string, bool, Action)> tabs)
        {
            Ui.Clear(_tabs);
            foreach ((string label, bool active, Action onClick) in tabs)
            {
                Ui.Layout(Ui.Button(_tabs, active ? "<color=#ffcb4a>" + label + "</color>" : label, -1f, () => onClick(), 36f, true).gameObject,
                    -1f, 36f, 1f);
            }
        }

        /// <summary>
        /// Input is blocked only when a hidden panel is shown, and Rebuild(true) scrolls back to
        /// the top even if the panel was already visible.
        /// </summary>
        protected void Show()
        {
            if (!EnsurePanel())
                return;
            if (!_panel.activeSelf)
            {
                _panel.SetActive(true);
                if (!_blocking)
                {
                    _blocking = true;
                    GUIManager.BlockInput(true);
                }
            }
            Rebuild(true);
        }

        internal void Close()
        {
            // A window that is not showing ignores the call, so the block is never released twice.
            if (!_panel || !_panel.activeSelf)
                return;
            _panel.SetActive(false);
            Unblock();
            UiState.Closed();
            OnClosed();
        }

        private void Unblock()
        {
            if (!_blocking)
                return;
            _blocking = false;
            GUIManager.BlockInput(false);
        }

        /// <summary>Drops the input block flag when the panel was destroyed with its scene.</summary>
        private void ForgetLostPanel()
        {
            if (_blocking && !_panel)
                _blocking = false;
        }

        /// <summary>Hides every window without touching input blocking; used when a game starts.</summary>
        internal static void ResetAll()
        {
            // Walking backwards keeps RemoveAt from skipping entries.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                UiWindow window = All[i];
                if (!window)
                {
                    All.RemoveAt(i);
                    continue;
                }
                window.ForgetLostPanel();
                if (window._panel && window._panel.activeSelf)
                {
                    window._panel.SetActive(false);
                    // The flag is cleared without calling BlockInput(false).
                    window._blocking = false;
                    window.OnClosed();
                }
            }
            UiState.Reset();
        }

        protected virtual void Awake()
        {
            All.Add(this);
        }

        protected virtual void OnClosed()
        {
        }

        protected void Rebuild(bool resetScroll = false)
        {
            if (!_panel)
                return;
            // The current position is kept unless a reset is asked for, and 1 means the top.
            float position = _scroll.verticalNormalizedPosition;
            Ui.Clear(Content);
            Fill();
            // Only the latest restore runs, even when Rebuild is called several times in one
            // frame.
            StopAllCoroutines();
            StartCoroutine(RestoreScroll(resetScroll ? 1f : position));
        }

        private IEnumerator RestoreScroll(float position)
        {
            // Waiting one frame and forcing a canvas update lets the new content's layout settle
            // before the position is set.
            yield return null;
            Canvas.ForceUpdateCanvases();
            _scroll.verticalNormalizedPosition = position;
        }

        protected virtual void Update()
        {
            ForgetLostPanel();
            // Escape, or the loss of the local player, closes a visible window.
            if (Visible && (!Player.m_localPlayer || Input.GetKeyDown(KeyCode.Escape)))
                Close();
        }

        protected virtual void OnDestroy()
        {
            All.Remove(this);
            ForgetLostPanel();
            // A visible window releases its block; otherwise only the flag is cleared.
            if (Visible)
                Unblock();
            else
                _blocking = false;
            if (_panel)
                Destroy(_panel);
        }
    }

    [HarmonyPatch]
    internal static class UiWindowReset
    {
        /// <summary>
        /// Runs after Game.Start, so windows left open from an earlier session are hidden.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void OnGameStart()
        {
            UiWindow.ResetAll();
        }
    }
}
