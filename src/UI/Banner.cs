using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace ValdeTra.UI
{
    /// <summary>
    /// The banner: a large title over a dark shadow, crimson or gold by its
    /// style, and a smaller beige line beneath, on a soft dark band between two
    /// thin rules. It fades in, holds and fades out, one at a time from a short
    /// queue, and falls back to the game's centre message when it cannot be drawn.
    /// </summary>
    internal sealed class Banner : MonoBehaviour
    {
        /// <summary>
        /// The three phases run back to back on unscaled time, so a banner lasts 0.35 + 3 + 0.9 =
        /// 4.25 s even while the game is paused or slowed.
        /// </summary>
        private const float FadeIn = 0.35f;
        private const float Hold = 3f;
        private const float FadeOut = 0.9f;
        private const float CenterY = 190f;
        /// <summary>
        /// Together with the check for duplicates, this keeps a burst of the same events from
        /// stacking up banners that would run for minutes.
        /// </summary>
        private const int MaxQueued = 4;
        private const int SortingOrder = 2;

        internal static void Ensure()
        {
            // Without a screen there is nothing to draw on, so no object is made and Show returns
            // early for the same reason.
            if (_instance != null || UiState.Headless) return;
            var go = new GameObject("ValdeTra_Banner");
            // The banner must outlive scene loads, or _instance would point at a destroyed object
            // and the static checks would treat it as live.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<Banner>();
        }

        /// <summary>Queues a banner, unless the same one is showing or waiting,
        /// or the queue is full.</summary>
        internal static void Show(string title, string sub, BannerStyle style, BannerSound sound)
        {
            if (!PackConfig.Enabled.Value || !PackConfig.BannersEnabled.Value || UiState.Headless
                || Player.m_localPlayer == null)
                return;
            // Before Ensure runs, or once the renderer has faulted, the title alone goes to the
            // centre message and the subtitle is dropped.
            if (_instance == null || _broken)
            {
                Fallback(title);
                return;
            }
            var q = _instance._queue;
            // A repeat of the banner that is already on screen, or of one that is waiting, is
            // ignored; once the queue holds four entries, new ones are lost, not pushed in.
            var busy = _instance._showing && _instance._current.Title == title
                                          && _instance._current.Sub == sub;
            if (busy || q.Any(e => e.Title == title && e.Sub == sub) || q.Count >= MaxQueued) return;
            // A null subtitle is stored as an empty string so that the comparisons above and the
            // text set in Begin always get a string.
            q.Enqueue(new Entry { Title = title, Sub = sub ?? "", Style = style, Sound = sound });
        }

        private static void Fallback(string title)
        {
            try
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, title, 0, null, false);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Banner: centre message failed: {e.Message}");
            }
        }

        private void Update()
        {
            try { Tick(); }
            catch (System.Exception e)
            {
                // Fall back once to the game's centre message and keep the banners
                // switched off, rather than log the same error every frame.
                Plugin.Log.LogError($"Banner: switched to the plain centre message after an error: {e}");
                // This also sends every later Show straight to Fallback for the rest of the
                // session.
                _broken = true;
                if (_group != null) _group.alpha = 0f;
                foreach (var pending in _queue) Fallback(pending.Title);
                _queue.Clear();
                enabled = false;
            }
        }

        private void Tick()
        {
            if (!_showing)
            {
                if (_queue.Count == 0) return;
                // The canvas is built lazily, on the first banner that is actually shown, so a
                // session that never shows one never looks up a font.
                if (_panel == null) Build();
                Begin(_queue.Dequeue());
            }
            var age = Time.unscaledTime - _started;
            // This also ends the banner on the first frame it starts if the player is already
            // gone.
            if (age >= FadeIn + Hold + FadeOut || Player.m_localPlayer == null)
            {
                // The player dropped before the banner ran out: no stray text,
                // and the rest of the queue with it.
                _showing = false;
                _group.alpha = 0f;
                if (Player.m_localPlayer == null) _queue.Clear();
                return;
            }
            // The alpha climbs linearly from 0 to 1 over FadeIn, holds at 1, then falls to 0 over
            // FadeOut; for example at age 3.8 s it is 1 - 0.45/0.9 = 0.5 before smoothing.
            var alpha = age < FadeIn ? age / FadeIn
                : age < FadeIn + Hold ? 1f
                : 1f - (age - FadeIn - Hold) / FadeOut;
            alpha = Mathf.SmoothStep(0f, 1f, alpha);
            // Under the map, a hidden HUD or the game menu the banner is hidden.
            var screenBusy = (Hud.instance != null && (Hud.IsUserHidden() || !Hud.instance.IsVisible()))
                             || UiState.GameMenuOpen;
            // The clock keeps running while the banner is hidden, so a banner hidden for its whole
            // life is spent and not shown later.
            _group.alpha = screenBusy ? 0f : alpha;
            // A small scale-down on the way in, and the letters rising slightly as
            // they go out.
            var t = Mathf.Clamp01(age / FadeIn);
            // The banner starts at 1.12 times its size and eases to 1 over FadeIn; at half of
            // FadeIn it is 1 + 0.12 * 0.25 = 1.03.
            _panel.localScale = Vector3.one * (1f + 0.12f * (1f - t) * (1f - t));
            // The panel rises by up to 12 units, linearly over the fade-out.
            var rise = age > FadeIn + Hold ? (age - FadeIn - Hold) / FadeOut * 12f : 0f;
            _panel.anchoredPosition = new Vector2(0f, CenterY + rise);
        }

        private void Begin(Entry entry)
        {
            _current = entry;
            _showing = true;
            _started = Time.unscaledTime;
            // Only Triumph is gold; every other style is crimson.
            var gold = entry.Style == BannerStyle.Triumph;
            var color = gold ? Gold : Crimson;
            _title.text = entry.Title;
            _shadow.text = entry.Title;
            _title.color = color;
            _sub.text = entry.Sub;
            // The rules take the style's colour at 0.8 alpha, and the whole group alpha is applied
            // on top of that.
            _lineBottom.color = _lineTop.color = new Color(color.r, color.g, color.b, 0.8f);
            Play(entry.Sound);
        }

        /// <summary>
        /// The banner's own cue, played through SoundFx.
        /// </summary>
        private static void Play(BannerSound sound)
        {
            var player = Player.m_localPlayer;
            if (sound == BannerSound.None || player == null) return;
            // Any sound that is not matched here, apart from None, plays the triumph cue.
            SoundFx.Play(sound switch
            {
                BannerSound.Legend => "legend",
                BannerSound.Howl => "howl",
                BannerSound.Alarm => "alarm",
                _ => "triumph",
            });
        }

        private void Build()
        {
            var font = Font();
            // This exception is caught by Update, which switches the banners off for the session.
            if (font == null) throw new System.InvalidOperationException("no TextMeshPro font found");
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 0.5 weighs width and height equally, so the layout, sized for 1920x1080,
            // keeps its proportions on other aspect ratios.
            scaler.matchWidthOrHeight = 0.5f;
            _panel = Ui.Rect(Ui.Node("Banner", transform));
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0.5f, 0.5f);
            _panel.sizeDelta = new Vector2(1600f, 150f);
            _panel.anchoredPosition = new Vector2(0f, CenterY);
            _group = _panel.gameObject.AddComponent<CanvasGroup>();
            // The banner never takes clicks, so it cannot block the game's own interface under it.
            _group.blocksRaycasts = false;
            _group.interactable = false;
            _group.alpha = 0f;

            var band = Ui.Rect(Ui.Node("Band", _panel));
            Place(band, 0f, 1000f, 120f);
            var bandImage = band.gameObject.AddComponent<Image>();
            bandImage.sprite = SoftSprite();
            bandImage.color = new Color(0f, 0f, 0f, 0.45f);
            bandImage.raycastTarget = false;
            _lineTop = Rule(_panel, 46f);
            _lineBottom = Rule(_panel, -62f);

            // The shadow is made first so that it draws beneath the title, offset by 3 right and 3
            // down from the title at 12.
            _shadow = Words(_panel, font, 60f, new Color(0f, 0f, 0f, 0.75f), new Vector2(3f, 9f), 80f);
            _title = Words(_panel, font, 60f, Crimson, new Vector2(0f, 12f), 80f);
            _title.fontStyle = _shadow.fontStyle = FontStyles.Bold;
            _sub = Words(_panel, font, 26f, Ui.Beige, new Vector2(0f, -38f), 36f);
        }

        /// <summary>
        /// The font of the game's centre message; otherwise a norse face from the
        /// loaded fonts, then an averia one, and TMP's own last.
        /// </summary>
        private static TMP_FontAsset Font()
        {
            var hud = MessageHud.instance;
            var centre = hud != null && hud.m_messageCenterText != null ? hud.m_messageCenterText.font : null;
            if (centre != null) return centre;
            // Font names are matched without regard to case; when several match, the first that
            // FindObjectsOfTypeAll returns is used, so the order is not fixed.
            var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Where(f => f != null).ToList();
            return all.FirstOrDefault(f => f.name.IndexOf("norse", System.StringComparison.OrdinalIgnoreCase) >= 0)
                   ?? all.FirstOrDefault(f => f.name.IndexOf("averia", System.StringComparison.OrdinalIgnoreCase) >= 0)
                   ?? TMP_Settings.defaultFontAsset;
        }

        private static TextMeshProUGUI Words(RectTransform parent, TMP_FontAsset font, float size,
            Color color, Vector2 at, float height)
        {
            var rt = Ui.Rect(Ui.Node("Text", parent));
            Place(rt, at.y, 1600f, height);
            rt.anchoredPosition = at;
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            t.font = font;
            t.fontSize = size;
            t.color = color;
            t.alignment = TextAlignmentOptions.Center;
            t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.richText = true;
            t.raycastTarget = false;
            return t;
        }

        private static Image Rule(RectTransform parent, float y)
        {
            var rt = Ui.Rect(Ui.Node("Rule", parent));
            Place(rt, y, 640f, 2f);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = SoftSprite();
            img.raycastTarget = false;
            return img;
        }

        private static void Place(RectTransform rt, float y, float width, float height)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(0f, y);
            rt.sizeDelta = new Vector2(width, height);
        }

        private static Sprite SoftSprite()
        {
            // One texture and sprite is shared by the band and both rules, and built only once.
            if (_soft != null) return _soft;
            const int w = 64, h = 16;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, name = "LC_BannerSoft" };
            for (var x = 0; x < w; x++)
            {
                // The alpha along x is sin² across the width, 0 near both ends and 1 in the
                // middle; the pixel centres are sampled at x + 0.5.
                float fade = Mathf.Sin(Mathf.PI * (x + 0.5f) / w);
                fade = fade * fade;
                for (var y = 0; y < h; y++)
                {
                    // Fades out towards both ends, and softly towards top and bottom.
                    var vertical = Mathf.Lerp(0.55f, 1f, Mathf.Sin(Mathf.PI * (y + 0.5f) / h));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, fade * vertical));
                }
            }
            tex.Apply();
            _soft = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
            return _soft;
        }

        private readonly Queue<Entry> _queue = new();

        private static readonly Color Crimson = new(0.86f, 0.16f, 0.12f);
        private static readonly Color Gold = new(0.91f, 0.75f, 0.33f);

        private static Banner _instance;
        /// <summary>Set the first time the renderer faults: banners are switched off
        /// for the rest of the session, and Show falls back to the plain message.</summary>
        private static bool _broken;

        private struct Entry
        {
            public string Title;
            public string Sub;
            public BannerStyle Style;
            public BannerSound Sound;
        }

        private Entry _current;
        private bool _showing;
        private float _started;

        private RectTransform _panel;
        private CanvasGroup _group;
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _shadow;
        private TextMeshProUGUI _sub;
        private Image _lineTop;
        private Image _lineBottom;

        private static Sprite _soft;
    }
}
