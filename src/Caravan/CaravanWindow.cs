/*
 * Shows the caravan trade window as one reused instance for the local player. Open first checks
 * that the client's caravan state is trading and matches the requested key. It then creates the
 * window if needed, asks CaravanNet for the offer, and shows it with Buy and Sell tabs. Every half
 * second Update compares the offer revision and the player's coin count with the values the last
 * Fill recorded, and rebuilds when either differs. Fill draws a header with coins and departure
 * time, then the Buy or Sell list. Each trade button calls CaravanNet.Trade and rebuilds.
 */
using System;
using System.Linq;
using ValdeTra.Storage;
using ValdeTra.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeTra.Caravan
{
    /// <summary>The trader's window: what he has, what he wants, what he pays.
    /// Polls every half a second so a restock or a change in the player's coins is shown
    /// without delay.</summary>
    internal sealed class CaravanWindow : UiWindow
    {
        private static CaravanWindow _instance;
        private enum Tab { Buy, Sell }
        private Tab _tab = Tab.Buy;
        /// <summary>
        /// Minus one differs from any real revision or coin count, so the first poll before any
        /// Fill forces a rebuild.
        /// </summary>
        private int _seenRevision = -1;
        private int _seenCoins = -1;
        /// <summary>
        /// The caravan this window was opened for; Fill shows the placeholder instead of the list
        /// while the client state names a different caravan.
        /// </summary>
        private string _key;
        private float _nextPoll;

        internal static bool IsOpen { get { return _instance != null && _instance.Visible; } }

        protected override string Title { get { return Loc.T("Караван торговца", "Merchant caravan"); } }
        protected override Vector2 Size { get { return new Vector2(980f, 760f); } }

        internal static void Open(string key)
        { 
            var state = CaravanNet.ClientState;
            // A null or empty key accepts whichever caravan is trading; a non-empty key must match
            // the current one.
            if (state == null || !state.Trading || (!String.IsNullOrEmpty(key) && state.Key != key))
            { 
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("Торговец собирается в путь", "The merchant is packing up"));
                return;
            }
            if (_instance == null)
            { 
                var go = new GameObject("ValdeTra_CaravanWindow");
                // The window object is created once, kept across scene loads and reused by later
                // Opens.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<CaravanWindow>();
            }
            _instance._key = state.Key;
            // Until the requested offer arrives, Fill shows the placeholder text; its revision
            // change then triggers a rebuild from Update.
            CaravanNet.RequestOffer(state.Key);
            _instance.Show();
            _instance.BuildTabs();
        }

        internal static void CloseIfOpen() { if (_instance != null) _instance.Close(); }

        private void BuildTabs()
        { 
            SetTabs(new[] {
                (Loc.T("Купить", "Buy"), _tab == Tab.Buy, new Action(delegate { Switch(Tab.Buy); })),
                (Loc.T("Продать", "Sell"), _tab == Tab.Sell, new Action(delegate { Switch(Tab.Sell); })) });
        }
        private void Switch(Tab tab) { _tab = tab; BuildTabs(); Rebuild(true); }

        protected override void Update()
        { 
            base.Update();
            if (!Visible || Time.time < _nextPoll) return;
            _nextPoll = Time.time + 0.5f;
            var coins = Count("Coins");
            // Rebuild happens only when the offer or the player's coins changed since the last
            // Fill, not on every poll.
            if (CaravanNet.OfferRevision != _seenRevision || coins != _seenCoins) Rebuild(false);
        }

        private static int Count(string prefab)
        { 
            var player = Player.m_localPlayer;
            var item = CaravanNet.ItemName(prefab);
            // Items are counted by the name CaravanNet maps the prefab to; with no player or no
            // known name the count is zero.
            return player == null || item == null ? 0 : player.GetInventory().CountItems(item);
        }

        protected override void Fill()
        { 
            // Recording these before drawing makes the next poll see no change and skip a
            // redundant rebuild.
            _seenRevision = CaravanNet.OfferRevision;
            _seenCoins = Count("Coins");
            var state = CaravanNet.ClientState;
            var offer = CaravanNet.ClientOffer;

            var head = Ui.Row(Content, 8f, TextAnchor.MiddleLeft);
            Ui.Icon(head.transform, StorageWindow.ItemIcon("Coins"), 28f);
            Ui.Label(head.transform, Loc.T("Ваши монеты: " + _seenCoins, "Your coins: " + _seenCoins), 18, Color.white);
            Ui.Spacer(head.transform);
            if (state != null)
                Ui.Label(head.transform, Loc.T("Уедет через " + CaravanNet.Minutes(state.SecondsNow),
                    "Leaves in " + CaravanNet.Minutes(state.SecondsNow)), 16, Ui.Muted, TextAnchor.MiddleRight);

            if (offer == null || state == null || state.Key != _key)
            { 
                Ui.Label(Content, Loc.T("Торговец раскладывает товар…", "The merchant is laying out his wares…"), 18, Ui.Muted);
                return;
            }
            if (_tab == Tab.Buy) FillBuy(offer); else FillSell(offer);
        }

        private void FillBuy(CaravanOffer offer)
        { 
            Ui.Label(Content, Loc.T("Партии товара. «Новое» — то, чего вы ещё ни разу не находили.",
                "Packs of goods. \"New\" marks what you have never found yet."), 15, Ui.Muted);
            var player = Player.m_localPlayer;
            // Ordering puts enchanted lines (Magic zero or more) first, then lines the player has
            // not found before known ones, since false sorts before true, then by tier.
            var goods = offer.Goods.OrderByDescending(l => l.Magic >= 0)
                .ThenBy(l => player != null && CaravanNet.Knows(player, l.Prefab))
                .ThenBy(l => l.Tier).ToList();
            if (goods.Any(l => l.Magic >= 0))
                Ui.Label(Content, Loc.T("Зачарованное снаряжение — свойства выпадают при покупке:",
                    "Enchanted gear — its properties are rolled when you buy it:"), 17, Ui.Orange);
            foreach (var line in goods)
            { 
                // Only plain goods can be marked new; enchanted lines never are.
                var fresh = player != null && line.Magic < 0 && !CaravanNet.Knows(player, line.Prefab);
                var box = Ui.Box(Content);
                var row = Ui.Row(box.transform, 8f, TextAnchor.MiddleLeft);
                Ui.Icon(row.transform, StorageWindow.ItemIcon(line.Prefab), 34f);
                var name = line.Magic >= 0
                    ? "<color=" + OfferLine.RarityColor[Mathf.Min(line.Magic, 5)] + ">" + line.RarityName + "</color> "
                      + ItemNames.Get(line.Prefab)
                    : ItemNames.Get(line.Prefab) + " ×" + line.Pack + (fresh ? Loc.T("  <color=#8fd96f>новое</color>", "  <color=#8fd96f>new</color>") : "");
                Ui.Layout(Ui.Label(row.transform, name, 17).gameObject, -1f, -1f, 1f);
                Ui.Layout(Ui.Label(row.transform, Loc.T("осталось " + line.Left, line.Left + " left"),
                    15, Ui.Muted, TextAnchor.MiddleRight).gameObject, 120f);
                Ui.Layout(Ui.Label(row.transform, Loc.T(line.Price + " мон.", line.Price + " coins"),
                    16, _seenCoins >= line.Price ? Color.white : Ui.Bad, TextAnchor.MiddleRight).gameObject, 110f);
                var l = line;
                Ui.Button(row.transform, Loc.T("Купить", "Buy"), 120f, new UnityEngine.Events.UnityAction(delegate { Trade(true, l, 1); }),
                    34f, line.Left > 0 && _seenCoins >= line.Price);
                // For example, with 8 left, a price of 30 and 100 coins, more is min(5, 8, 3) = 3,
                // so the ×5 button is enabled and buys 3 packs. A price of 0 gives 0 here, which
                // disables the button.
                var more = Mathf.Min(new[] { 5, line.Left, line.Price > 0 ? _seenCoins / line.Price : 0 });
                Ui.Button(row.transform, "×5", 64f, new UnityEngine.Events.UnityAction(delegate
                { Trade(true, l, Mathf.Min(new[] { 5, l.Left, _seenCoins / Mathf.Max(1, l.Price) })); }), 34f, more > 1);
            }
            if (goods.Count == 0) Ui.Label(Content, Loc.T("Товар раскупили.", "Sold out."), 17, Ui.Muted);
        }

        private void FillSell(CaravanOffer offer)
        { 
            Ui.Label(Content, Loc.T("Торговец берёт партиями из вашего инвентаря. " +
                "Лимит партий и кошелёк торговца — на всю группу за приезд.",
                "The merchant buys in packs from your inventory. The pack limits and his purse " +
                "are for the whole group per visit."), 15, Ui.Muted);
            // A negative purse hides the purse row entirely.
            if (offer.Purse >= 0)
            { 
                var purse = Ui.Row(Content, 8f, TextAnchor.MiddleLeft);
                Ui.Icon(purse.transform, StorageWindow.ItemIcon("Coins"), 26f);
                Ui.Label(purse.transform, Loc.T("У торговца осталось " + offer.Purse + " монет",
                    "The merchant has " + offer.Purse + " coins left"), 17, offer.Purse > 0 ? Ui.Orange : Ui.Bad);
            }
            // Ordering puts lines the player can sell now first, meaning at least one full pack
            // held and at least one pack the merchant can afford, then by tier.
            var wants = offer.Wants.Select(l => new { Line = l, Have = Count(l.Prefab) })
                .OrderByDescending(w => w.Have >= w.Line.Pack && offer.Affordable(w.Line) > 0)
                .ThenBy(w => w.Line.Tier).ToList();
            foreach (var w in wants)
            { 
                var line = w.Line;
                // For example, holding 25 with packs of 10 gives 2. If the merchant can afford
                // only 1, can is 1: Sell is enabled and All is disabled.
                var can = Mathf.Min(w.Have / line.Pack, offer.Affordable(line));
                // Rows the player cannot sell from get a dark tint instead of the default box
                // colour.
                var box = Ui.Box(Content, can > 0 ? (Color?)null : new Color(0f, 0f, 0f, 0.18f));
                var row = Ui.Row(box.transform, 8f, TextAnchor.MiddleLeft);
                Ui.Icon(row.transform, StorageWindow.ItemIcon(line.Prefab), 34f);
                Ui.Layout(Ui.Label(row.transform, ItemNames.Get(line.Prefab) + " ×" + line.Pack, 17,
                    can > 0 ? Ui.Beige : Ui.Muted).gameObject, -1f, -1f, 1f);
                Ui.Layout(Ui.Label(row.transform, Loc.T("у вас " + w.Have, "you have " + w.Have),
                    15, Ui.Muted, TextAnchor.MiddleRight).gameObject, 110f);
                Ui.Layout(Ui.Label(row.transform, Loc.T("возьмёт " + line.Left, "takes " + line.Left),
                    15, Ui.Muted, TextAnchor.MiddleRight).gameObject, 110f);
                Ui.Layout(Ui.Label(row.transform, Loc.T(line.Price + " мон.", line.Price + " coins"),
                    16, Ui.Good, TextAnchor.MiddleRight).gameObject, 100f);
                var l = line;
                Ui.Button(row.transform, Loc.T("Продать", "Sell"), 120f, new UnityEngine.Events.UnityAction(delegate { Trade(false, l, 1); }), 34f, can > 0);
                Ui.Button(row.transform, Loc.T("Все", "All"), 64f, new UnityEngine.Events.UnityAction(delegate
                { Trade(false, l, Mathf.Min(Count(l.Prefab) / l.Pack, offer.Affordable(l))); }), 34f, can > 1);
            }
            if (wants.Count == 0) Ui.Label(Content, Loc.T("Торговцу ничего не нужно.", "The merchant needs nothing."), 17, Ui.Muted);
        }

        private void Trade(bool buy, OfferLine line, int packs)
        { 
            // A failed trade shows a buy or sell shortfall message; the window rebuilds in either
            // case to show the new counts.
            if (!CaravanNet.Trade(buy, line, packs))
            { 
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        buy ? Loc.T("Не хватает монет", "Not enough coins") : Loc.T("Не хватает товара", "Not enough to sell"));
            }
            Rebuild(false);
        }
    }
}
