/*
 * Picks and shows the innkeeper's toast when a drink is poured. Pick rolls a kind, a line index
 * and, for a god toast, a god id, and keeps the last kind and index so the same line isn't picked
 * twice in a row. Text turns such a roll into the line, looking the god's name up in the catalog,
 * and Show floats it over the matching player and writes it to chat. Pick returns only numbers and
 * an id rather than text, so the roll stays valid as long as the lists in Lines keep the same
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeTra.Altar;
using UnityEngine;

namespace ValdeTra.Tavern
{
    /// <summary>
    /// What the innkeeper says when you're poured a drink. Never the same line
    /// twice in a row.
    /// </summary>
    internal static class ToastPhrases
    {
        /// <summary>
        /// Kind codes carried in a roll; Lines treats General and any unknown code as the general
        /// list.
        /// </summary>
        internal const int General = 0;
        internal const int ToTheGod = 1;
        internal const int Victory = 2;

        // The same float-bubble Chat.SetNpcText uses for trader speech.
        private const float BubbleHeight = 2.3f;
        /// <summary>
        /// Cull distance and lifetime passed to SetNpcText along with the bubble height.
        /// </summary>
        private const float BubbleCull = 30f;
        private const float BubbleSeconds = 5f;

        // Whoever shouted last: not the same line twice in a row.
        private static int _lastKind = -1;
        private static int _lastIndex = -1;

        /// <summary>
        /// Whom the landlord toasts this second, and with which line.
        /// 1 call = 1 roll, and everybody watching sees the same speech.
        /// </summary>
        internal static (int Kind, int Index, string God) Pick()
        {
            // During a celebration Victory has a 0.5 chance. Failing that, with any god blessed,
            // ToTheGod has 0.5, so with both active the odds are 0.5 Victory, 0.25 god and 0.25
            // general.
            int kind = General;
            string god = "";
            List<God> blessed = AltarCatalog.Current.Gods
                .Where(g => Blessings.SecondsLeft(g.Id) > 0).ToList();
            if (Tavern.CelebrationActive && UnityEngine.Random.value < 0.5f)
            {
                kind = Victory;
            }
            else if (blessed.Count > 0 && UnityEngine.Random.value < 0.5f)
            {
                kind = ToTheGod;
                // The god is chosen uniformly among those with blessing time left.
                god = blessed[UnityEngine.Random.Range(0, blessed.Count)].Id;
            }

            // Lines is called only for its length here: 4 for god and victory toasts, 14 for
            // general ones.
            int count = Lines(kind, "").Count;
            int index = UnityEngine.Random.Range(0, count);
            if (kind == _lastKind && index == _lastIndex && count > 1)
            {
                // On a repeat, adds an offset of 1 to count - 1, so the new index always differs.
                // With count 4 and a repeated 2, Range(0, 3) gives 0..2 and the index becomes 3, 0
                // or 1.
                index = (index + 1 + UnityEngine.Random.Range(0, count - 1)) % count;
            }
            _lastKind = kind;
            _lastIndex = index;
            return (kind, index, god);
        }

        /// <summary>Everyone's client builds the line from the roll itself.</summary>
        internal static string Text(int kind, int index, string god)
        {
            // Falls back to the raw id when the catalog has no such god, and to an empty string
            // when the id is null.
            string godName = AltarCatalog.Current.Find(god)?.LocalName ?? god ?? "";
            List<string> lines = Lines(kind, godName);
            // An index outside the list gives null, which Show ignores.
            return index >= 0 && index < lines.Count ? lines[index] : null;
        }

        /// <summary>The drink speaks: floats up over them and into the chat log.</summary>
        internal static void Show(long playerId, string name, string text)
        {
            if (string.IsNullOrEmpty(text) || Chat.instance == null || UiState.Headless) return;
            // The bubble appears only if that player is among the current players; the chat line
            // is added either way.
            Player player = Player.GetAllPlayers().FirstOrDefault(p => p != null && p.GetPlayerID() == playerId);
            if (player != null)
            {
                Chat.instance.SetNpcText(player.gameObject, Vector3.up * BubbleHeight,
                    BubbleCull, BubbleSeconds, name, text, false);
            }
            Chat.instance.AddString(name, text, Talker.Type.Normal, false);
        }

        /// <summary>
        /// The lists are rebuilt on each call and the god name is put into every god line; a roll's
        /// index refers to a position, so changing the order or count changes which line an index
        /// means.
        /// </summary>
        private static List<string> Lines(int kind, string god)
        {
            switch (kind)
            {
                case ToTheGod:
                    return new List<string>
                    {
                        Loc.T(god + ", этот кубок — тебе! Не оставь нас завтра.",
                              god + ", this cup is yours! Don't forsake us tomorrow."),
                        Loc.T("Слава тебе, " + god + "! Пусть твоё имя гремит над нами!",
                              "Hail, " + god + "! May your name thunder above us!"),
                        Loc.T("Эй, " + god + ", глянь вниз: мы пьём за тебя. Вспомни об этом в драке!",
                              "Oi, " + god + ", look down here: we drink to you. Remember that when the fighting starts!"),
                        Loc.T("Первый глоток — богам. " + god + ", это тебе. Второй — мне!",
                              "First sip's for the gods — " + god + ", that one's yours. The second's mine!")
                    };
                case Victory:
                    return new List<string>
                    {
                        Loc.T("За победу! Пусть враги икают в Хельхейме!",
                              "To victory! May our foes hiccup all the way to Helheim!"),
                        Loc.T("Мы выстояли! Наливай, пока не пришли новые!",
                              "We held the line! Pour before the next lot shows up!"),
                        Loc.T("За тех, кто бился, — и за тех, кто вовремя спрятался!",
                              "To those who fought — and to those who hid just in time!"),
                        Loc.T("Сегодня скальды поют о нас! Пьём, чтоб не охрипли!",
                              "Tonight the skalds sing of us! Drink so they don't go hoarse!")
                    };
                default:
                    return new List<string>
                    {
                        Loc.T("Скол! До дна — и в бой!", "Skål! Bottoms up, then into battle!"),
                        Loc.T("За тех, кто не дошёл до стола!", "To those who never made it to the table!"),
                        Loc.T("Пусть топор будет острым, а кружка — полной!",
                              "May your axe stay sharp and your mug stay full!"),
                        Loc.T("За Вальхаллу! Но не сегодня.", "To Valhalla! Just not tonight."),
                        Loc.T("Пьём, пока тролли не постучали!", "Drink up before the trolls come knocking!"),
                        Loc.T("За мёд, за мясо и за драку после!", "To mead, to meat, and to the brawl after!"),
                        Loc.T("Пусть наши враги пьют воду!", "May our enemies drink water!"),
                        Loc.T("Кто допьёт последним — тот моет кружки!", "Last one to finish washes the mugs!"),
                        Loc.T("Чтоб скальды пели о наших подвигах, а не о нашей глупости!",
                              "May the skalds sing of our deeds, not our blunders!"),
                        Loc.T("Один глаз — на кружку, другой — на дверь!",
                              "One eye on the mug, the other on the door!"),
                        Loc.T("За ворона, который опять пришёл учить нас жить!",
                              "To the raven who keeps dropping by to tell us how to live!"),
                        Loc.T("Пусть ладья не течёт, а мёд — течёт!",
                              "May the longship never leak — and the mead never stop!"),
                        Loc.T("Сегодня пируем, а завтра — хоть Фенриру в пасть!",
                              "Tonight we feast; tomorrow, Fenrir's jaws for all I care!"),
                        Loc.T("За Сигрун — и за счёт, которого я ещё не видел!",
                              "To Sigrun — and to the tab I haven't seen yet!")
                    };
            }
        }
    }
}
