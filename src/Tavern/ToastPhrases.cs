using System.Collections.Generic;
using System.Linq;
using ValdeTra.Altar;
using UnityEngine;

namespace ValdeTra.Tavern
{
    /// <summary>
    /// What the room cheers at a toast: a little table of voice lines in Russian and English, shown as a
    /// talk bubble over the player and a line in chat at once. The server picks the line as
    /// (kind, index, god); each client words it in its own language.
    ///
    /// A "to the god" line (kind 1) names the god; kinds 0 and 2 name nothing.
    /// Nothing is shown under Headless.
    /// </summary>
    internal static class ToastPhrases
    {
        internal const int General = 0;
        internal const int ToTheGod = 1;
        internal const int Victory = 2;

        private const float BubbleHeight = 2.3f;     // above the cheering player's head
        private const float BubbleCull = 30f;        // further away than this, the bubble isn't there — and isn't cost
        private const float BubbleSeconds = 5f;

        /// <summary>
        /// Static, so every Pick call compares against the last line picked.
        /// </summary>
        private static int _lastKind = -1, _lastIndex = -1;

        /// <summary>The server's pick: a general line most of the time; around half the time, when the
        /// realm is celebrating, a victory line; otherwise, when any god blessing is active,
        /// a line to one of those gods. The same line is never said twice running.
        /// (kind, index, god) — god is "" for the two kinds that name none.</summary>
        internal static (int kind, int index, string god) Pick()
        {
            int kind = General;
            string god = "";
            // Only gods with a blessing still running can be toasted.
            var gods = AltarCatalog.Current.Gods.Where(g => Blessings.SecondsLeft(g.Id) > 0).ToList();
            // While celebrating, a failed victory roll still allows a god roll. With gods blessed
            // this gives victory 0.5, god 0.25 and general 0.25.
            if (Tavern.CelebrationActive && UnityEngine.Random.value < 0.5f) kind = Victory;
            else if (gods.Count > 0 && UnityEngine.Random.value < 0.5f)
            {
                kind = ToTheGod;
                god = gods[UnityEngine.Random.Range(0, gods.Count)].Id;
            }
            int size = Lines(kind, "").Count;   // every line slot lines up between Russian and English, so the index travels
            int index = UnityEngine.Random.Range(0, size);
            // Shifting by 1 to size-1 modulo size always lands on a different slot. Example: size
            // 4 and index 2 can become 3, 0 or 1.
            if (kind == _lastKind && index == _lastIndex && size > 1) index = (index + 1 + UnityEngine.Random.Range(0, size - 1)) % size;
            _lastKind = kind; _lastIndex = index;
            return (kind, index, god);
        }

        /// <summary>The line to show, in this client's language; null when the index doesn't resolve here.</summary>
        internal static string Text(int kind, int index, string god)
        {
            // A god id with no entry in the catalog is shown as the raw id. A null god becomes an
            // empty name.
            var lines = Lines(kind, AltarCatalog.Current.Find(god)?.LocalName ?? god ?? "");
            return index >= 0 && index < lines.Count ? lines[index] : null;
        }

        /// <summary>The visible half: the bubble over the player's head (when there's an avatar to hang
        /// it over) and the same line in chat.</summary>
        internal static void Show(long playerId, string name, string text)
        {
            // Headless or without chat, nothing is shown at all.
            if (string.IsNullOrEmpty(text) || Chat.instance == null || UiState.Headless) return;
            var player = Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetPlayerID() == playerId);
            // The bubble needs the player's avatar loaded on this client; the chat line goes out
            // either way.
            if (player != null)
                Chat.instance.SetNpcText(player.gameObject, Vector3.up * BubbleHeight, BubbleCull, BubbleSeconds, name, text, false);
            Chat.instance.AddString(SagaNet.WithTitle(playerId, name), text, Talker.Type.Normal, false);
        }

        /// <summary>
        /// The lists are rebuilt on each call because the god's name is written into the lines.
        /// Pick passes "" only to count them.
        /// </summary>
        private static List<string> Lines(int kind, string god)
        {
            switch (kind)
            {
                case ToTheGod:
                    return new List<string>
                    {
                        Loc.T($"{god}, этот кубок — тебе! Не оставь нас завтра.", $"{god}, this cup is yours! Don't forsake us tomorrow."),
                        Loc.T($"Слава тебе, {god}! Пусть твоё имя гремит над нами!", $"Hail, {god}! May your name thunder above us!"),
                        Loc.T($"Эй, {god}, глянь вниз: мы пьём за тебя. Вспомни об этом в драке!", $"Oi, {god}, look down here: we drink to you. Remember that when the fighting starts!"),
                        Loc.T($"Первый глоток — богам. {god}, это тебе. Второй — мне!", $"First sip's for the gods — {god}, that one's yours. The second's mine!"),
                    };
                case Victory:
                    return new List<string>
                    {
                        Loc.T("За победу! Пусть враги икают в Хельхейме!", "To victory! May our foes hiccup all the way to Helheim!"),
                        Loc.T("Мы выстояли! Наливай, пока не пришли новые!", "We held the line! Pour before the next lot shows up!"),
                        Loc.T("За тех, кто бился, — и за тех, кто вовремя спрятался!", "To those who fought — and to those who hid just in time!"),
                        Loc.T("Сегодня скальды поют о нас! Пьём, чтоб не охрипли!", "Tonight the skalds sing of us! Drink so they don't go hoarse!"),
                    };
                // Any kind not listed falls back to the general lines, so an unknown kind still
                // resolves here.
                default:
                    return new List<string>
                    {
                        Loc.T("Скол! До дна — и в бой!", "Skål! Bottoms up, then into battle!"),
                        Loc.T("За тех, кто не дошёл до стола!", "To those who never made it to the table!"),
                        Loc.T("Пусть топор будет острым, а кружка — полной!", "May your axe stay sharp and your mug stay full!"),
                        Loc.T("За Вальхаллу! Но не сегодня.", "To Valhalla! Just not tonight."),
                        Loc.T("Пьём, пока тролли не постучали!", "Drink up before the trolls come knocking!"),
                        Loc.T("За мёд, за мясо и за драку после!", "To mead, to meat, and to the brawl after!"),
                        Loc.T("Пусть наши враги пьют воду!", "May our enemies drink water!"),
                        Loc.T("Кто допьёт последним — тот моет кружки!", "Last one to finish washes the mugs!"),
                        Loc.T("Чтоб скальды пели о наших подвигах, а не о нашей глупости!", "May the skalds sing of our deeds, not our blunders!"),
                        Loc.T("Один глаз — на кружку, другой — на дверь!", "One eye on the mug, the other on the door!"),
                        Loc.T("За ворона, который опять пришёл учить нас жить!", "To the raven who keeps dropping by to tell us how to live!"),
                        Loc.T("Пусть ладья не течёт, а мёд — течёт!", "May the longship never leak — and the mead never stop!"),
                        Loc.T("Сегодня пируем, а завтра — хоть Фенриру в пасть!", "Tonight we feast; tomorrow, Fenrir's jaws for all I care!"),
                        Loc.T("За Сигрун — и за счёт, которого я ещё не видел!", "To Sigrun — and to the tab I haven't seen yet!"),
                    };
            }
        }
    }
}
