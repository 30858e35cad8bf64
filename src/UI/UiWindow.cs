/*
 * Base class for modal windows shown on Jotunn's front GUI canvas. EnsurePanel builds the panel
 * once, on first Show: a wood panel with a title, a tab row, an optional header, a scrolling
 * Content list or an alternate Body row, and a close button. Subclasses supply Title, Size and
 * Fill. Show blocks game input and calls Rebuild, which clears the active container and calls Fill
 * again. Close and Escape hide the window, release the input block and call OnClosed. A static
 * registry lets ResetAll, which runs after Game.Start through a Harmony postfix, hide panels left
 * open and clear their blocking flags.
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
    internal abstract class UiWindow : MonoBehaviour
    {
        /// <summary>
        /// Every live window, registered in Awake and removed in OnDestroy; ResetAll also drops
        /// entries that Unity reports as destroyed. TitleHeight is the height of the title strip,
        /// measured from the panel's top edge.
        /// </summary>
        private static readonly List<UiWindow> All = new List<UiWindow>();        const float TitleHeight = 50f;
        /// <summary>
        /// The tab row sits directly under the title, so the header and scroll areas start
        /// TitleHeight + TabsHeight = 94 pixels below the top.
        /// </summary>
        const float TabsHeight = 44f;
        const float FooterHeight = 56f;

        protected abstract string Title { get; }
        protected abstract Vector2 Size { get; }
        protected abstract void Fill();

        protected Transform Content { get; private set; }
        protected Transform Header => _header;
        protected Transform Body => _body;
        /// <summary>
        /// Decides which container Rebuild clears and refills: Body when it is active, otherwise
        /// the scrolling Content.
        /// </summary>
        protected bool BodyMode => _body != null && _body.gameObject.activeSelf;
        internal bool Visible => _panel != null && _panel.activeSelf;

        GameObject _panel;
        Text _title;
        Text _close;
        Transform _tabs;
        RectTransform _header;
        RectTransform _scrollRoot;
        ScrollRect _scroll;
        float _headerHeight;
        /// <summary>
        /// True only while this window holds a GUIManager.BlockInput(true), so each block is
        /// released exactly once.
        /// </summary>
        bool _blocking;
        RectTransform _body;
        GameObject _popup;

        /// <summary>
        /// Returns false while the front canvas does not exist yet, so Show does nothing until it
        /// can build the panel.
        /// </summary>
        protected bool EnsurePanel()
        {
            if (_panel != null)
            {
                return true;
            }
            GameObject front = GUIManager.CustomGUIFront;
            if (front == null)
            {
                return false;
            }
            Vector2 size = Size;
            // The requested size is capped to the screen minus margins; for example, Size 900x700
            // on an 800x600 screen gives a 760x540 panel.
            _panel = GUIManager.Instance.CreateWoodpanel(front.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Mathf.Min(size.x, Screen.width - 40f), Mathf.Min(size.y, Screen.height - 60f));
            _panel.name = "ValdeTra_" + GetType().Name;

            _title = Ui.Label(_panel.transform, Title, 26, Ui.Orange, align: TextAnchor.MiddleCenter, bold: true);
            RectTransform titleRect = Ui.Rect(_title.gameObject);
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            // Top-anchored: the title spans from 10 to 50 pixels below the panel's top edge, inset
            // 20 pixels on each side.
            titleRect.offsetMin = new Vector2(20f, -TitleHeight);
            titleRect.offsetMax = new Vector2(-20f, -10f);

            GameObject tabsBox = Ui.Row(_panel.transform, 6f, TextAnchor.MiddleCenter);
            RectTransform tabsRect = Ui.Rect(tabsBox);
            tabsRect.anchorMin = new Vector2(0f, 1f);
            tabsRect.anchorMax = new Vector2(1f, 1f);
            tabsRect.pivot = new Vector2(0.5f, 1f);
            // The tab row fills the band from 50 to 94 pixels below the top.
            tabsRect.offsetMin = new Vector2(24f, -(TitleHeight + TabsHeight));
            tabsRect.offsetMax = new Vector2(-24f, -TitleHeight);
            _tabs = tabsBox.transform;

            GameObject headBox = Ui.Column(_panel.transform, 6f);
            _header = Ui.Rect(headBox);
            _header.anchorMin = new Vector2(0f, 1f);
            _header.anchorMax = new Vector2(1f, 1f);
            // The header's vertical offsets are set later by SetHeaderHeight.
            _header.pivot = new Vector2(0.5f, 1f);

            GameObject scrollView = GUIManager.Instance.CreateScrollView(_panel.transform, false, true, 8f, 5f, GUIManager.Instance.ValheimScrollbarHandleColorBlock, new Color(0f, 0f, 0f, 0.2f), 100f, 100f);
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
            // Width comes from the stretched anchors; height is left to the ContentSizeFitter
            // added below.
            content.sizeDelta = new Vector2(0f, content.sizeDelta.y);
            // Falls back to the content's parent when the ScrollRect has no viewport assigned.
            RectTransform viewport = _scroll.viewport != null ? _scroll.viewport : content.parent as RectTransform;
            Ui.Stretch(viewport, 0f, 0f, 14f);

            VerticalLayoutGroup layout = Content.GetComponent<VerticalLayoutGroup>() ?? Content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 8f;
            layout.padding = new RectOffset(8, 16, 8, 8);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            // Children take the full width but keep their preferred heights, stacked with 8 pixels
            // between them.
            layout.childForceExpandHeight = false;

            ContentSizeFitter sizeFitter = Content.GetComponent<ContentSizeFitter>() ?? Content.gameObject.AddComponent<ContentSizeFitter>();
            // Content grows to the preferred height of its rows, which is what makes the list
            // scroll once it exceeds the viewport.
            sizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            sizeFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            GameObject bodyBox = Ui.Row(_panel.transform, 10f);
            bodyBox.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;
            _body = Ui.Rect(bodyBox);
            // The body row stays hidden until a subclass calls UseBody(true).
            bodyBox.SetActive(false);

            GameObject close = GUIManager.Instance.CreateButton(Loc.T("Закрыть", "Close"), _panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 32f), 180f, 40f);
            close.GetComponent<Button>().onClick.AddListener(Close);
            _close = close.GetComponentInChildren<Text>();

            // Places the scroll area and body directly under the tabs and hides the empty header.
            SetHeaderHeight(0f);
            // Built hidden; Show activates the panel and takes the input block.
            _panel.SetActive(false);
            return true;
        }

        /// <summary>
        /// Positions the header and the two content areas beneath it. For example, with height 60
        /// the header spans 94 to 154 pixels from the top and the scroll area and body start at
        /// 160, leaving a 6-pixel gap; with height 0 they start at 94 and the header is hidden.
        /// Both areas end FooterHeight + 8 = 64 pixels above the bottom, clear of the close button.
        /// </summary>
        protected void SetHeaderHeight(float height)
        {
            _headerHeight = height;
            float top = TitleHeight + TabsHeight;
            _header.offsetMin = new Vector2(28f, -(top + height));
            _header.offsetMax = new Vector2(-28f, -top);
            _header.gameObject.SetActive(height > 0f);
            Ui.Stretch(_scrollRoot, 24f, top + height + (height > 0f ? 6f : 0f), 24f, FooterHeight + 8f);
            Ui.Stretch(_body, 24f, top + height + (height > 0f ? 6f : 0f), 24f, FooterHeight + 8f);
        }

        /// <summary>
        /// Swaps which of the two areas is visible; callers should Rebuild afterwards so Fill
        /// writes into the area now shown.
        /// </summary>
        protected void UseBody(bool on)
        {
            if (_body == null)
            {
                return;
            }
            _body.gameObject.SetActive(on);
            _scrollRoot.gameObject.SetActive(!on);
        }

        protected bool PopupOpen => _popup != null;

        /// <summary>
        /// Only one popup exists at a time, because any previous popup is closed first. Returns
        /// null if the panel was never built. Otherwise returns the dialog box, with its title
        /// already added, for the caller to fill.
        /// </summary>
        protected Transform OpenPopup(string title, float width)
        {
            ClosePopup();
            if (_panel == null)
            {
                return null;
            }
            _popup = Ui.Node("Popup", _panel.transform);
            Ui.Stretch(Ui.Rect(_popup));

            GameObject shade = Ui.Node("Shade", _popup.transform);
            Ui.Stretch(Ui.Rect(shade));
            shade.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            Button shadeButton = shade.AddComponent<Button>();
            shadeButton.transition = Selectable.Transition.None;
            // Clicking the dimmed backdrop anywhere outside the box dismisses the popup.
            shadeButton.onClick.AddListener(ClosePopup);

            GameObject box = Ui.Box(_popup.transform, new Color(0.13f, 0.1f, 0.07f, 0.98f));
            Outline edge = box.AddComponent<Outline>();
            edge.effectColor = new Color(Ui.Orange.r, Ui.Orange.g, Ui.Orange.b, 0.6f);
            edge.effectDistance = new Vector2(2f, -2f);
            RectTransform boxRect = Ui.Rect(box);
            boxRect.anchorMin = boxRect.anchorMax = new Vector2(0.5f, 0.5f);
            boxRect.pivot = new Vector2(0.5f, 0.5f);
            // The width is capped to 40 pixels less than the panel's width; the height of 100 is
            // only a start, because the fitter below resizes it to the box's content.
            boxRect.sizeDelta = new Vector2(Mathf.Min(width, Ui.Rect(_panel).rect.width - 40f), 100f);
            ContentSizeFitter fit = box.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            box.GetComponent<VerticalLayoutGroup>().spacing = 8f;

            Ui.Label(box.transform, title, 22, Ui.Orange, align: TextAnchor.MiddleCenter, bold: true);
            return box.transform;
        }

        protected void ClosePopup()
        {
            if (_popup == null)
            {
                return;
            }
            UITooltip.HideTooltip();
            // Destroy takes effect at the end of the frame, so the popup is deactivated first to
            // vanish at once; clearing the field makes PopupOpen report false.
            _popup.SetActive(false);
            UnityEngine.Object.Destroy(_popup);
            _popup = null;
        }

        /// <summary>
        /// Replaces every tab button. The selected tab's label is wrapped in a colour tag, and
        /// flexWidth 1 shares the row width evenly among the buttons.
        /// </summary>
        protected void SetTabs(IEnumerable<(string Label, bool Selected, Action OnClick)> tabs)
        {
            Ui.Clear(_tabs);
            foreach ((string label, bool selected, Action onClick) in tabs)
            {
                Component button = Ui.Button(_tabs, selected ? "<color=#ffcb4a>" + label + "</color>" : label, -1f, () => onClick(), 36f);
                Ui.Layout(button.gameObject, -1f, 36f, flexWidth: 1f);
            }
        }

        protected void Show()
        {
            if (!EnsurePanel())
            {
                return;
            }
            // Set on every Show, so a language picked since the panel was built shows here too.
            _title.text = Title;
            _close.text = Loc.T("Закрыть", "Close");
            // BlockInput is only called on the hidden-to-visible change and only if this window
            // does not already hold a block, so repeated Show calls only refresh the contents.
            if (!_panel.activeSelf)
            {
                _panel.SetActive(true);
                if (!_blocking)
                {
                    _blocking = true;
                    GUIManager.BlockInput(true);
                }
            }
            Rebuild(resetScroll: true);
        }

        internal void Close()
        {
            // Does nothing if the panel was never built or is already hidden. Otherwise it closes
            // the popup, hides the panel, releases the input block, then notifies UiState and the
            // subclass.
            if (_panel == null || !_panel.activeSelf)
            {
                return;
            }
            ClosePopup();
            UITooltip.HideTooltip();
            _panel.SetActive(false);
            Unblock();
            UiState.Closed();
            OnClosed();
        }

        /// <summary>
        /// Releases the input block only if this window took it.
        /// </summary>
        void Unblock()
        {
            if (!_blocking)
            {
                return;
            }
            _blocking = false;
            GUIManager.BlockInput(false);
        }

        /// <summary>
        /// If the panel was destroyed outside this class while blocking, the flag is dropped
        /// without calling BlockInput(false).
        /// </summary>
        void ForgetLostPanel()
        {
            if (_blocking && _panel == null)
            {
                _blocking = false;
            }
        }

        internal static void ResetAll()
        {
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                UiWindow window = All[i];
                if (window == null)
                {
                    All.RemoveAt(i);
                    continue;
                }
                window.ForgetLostPanel();
                if (window._panel != null && window._panel.activeSelf)
                {
                    window._panel.SetActive(false);
                    // The flag is cleared without calling BlockInput(false), and UiState.Closed is
                    // not called; UiState.Reset below follows instead.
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

        /// <summary>
        /// Callers name either flag: resetScroll true, or preserveScroll false, jumps to the top.
        /// </summary>
        protected void Rebuild(bool resetScroll = false, bool preserveScroll = true)
        {
            if (_panel == null)
            {
                return;
            }
            // Body mode is refilled with no scroll handling.
            if (BodyMode)
            {
                Ui.Clear(_body);
                Fill();
                return;
            }
            // Read before clearing; a normalized position of 1 is the top of the list.
            float scroll = _scroll.verticalNormalizedPosition;
            Ui.Clear(Content);
            Fill();
            // Cancels a restore still pending from an earlier Rebuild, so only the latest position
            // is applied.
            StopAllCoroutines();
            StartCoroutine(RestoreScroll(_scroll, resetScroll || !preserveScroll ? 1f : scroll));
        }

        /// <summary>
        /// Waits one frame and forces a canvas update so the refilled content has its new height
        /// before the position is applied; the null check covers a ScrollRect destroyed in the
        /// meantime.
        /// </summary>
        protected static IEnumerator RestoreScroll(ScrollRect scroll, float position)
        {
            yield return null;
            Canvas.ForceUpdateCanvases();
            if (scroll != null)
            {
                scroll.verticalNormalizedPosition = position;
            }
        }

        protected virtual void Update()
        {
            ForgetLostPanel();
            if (!Visible)
            {
                return;
            }
            // With no local player, for example after leaving a world, the window closes itself.
            if (Player.m_localPlayer == null)
            {
                Close();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape dismisses an open popup first, and only closes the window if no popup is
                // open.
                if (_popup != null)
                {
                    ClosePopup();
                }
                else
                {
                    Close();
                }
            }
        }

        protected virtual void OnDestroy()
        {
            All.Remove(this);
            ForgetLostPanel();
            // A visible window releases its block properly; a hidden one only clears a stale flag.
            if (Visible)
            {
                Unblock();
            }
            else
            {
                _blocking = false;
            }
            if (_panel != null)
            {
                // The panel is parented to the front canvas, not to this component, so it is
                // destroyed explicitly.
                UnityEngine.Object.Destroy(_panel);
            }
        }
    }

    [HarmonyPatch]
    internal static class UiWindowReset
    {
        /// <summary>
        /// Runs ResetAll after Game.Start, so windows left open from an earlier session are hidden
        /// and their blocking flags are cleared.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void OnGameStart()
        {
            UiWindow.ResetAll();
        }
    }
}
