/*
 * Picks the tavern keeper's spoken lines from the current game state. Each builder method gathers
 * candidate lines from one source: weather, time of day, the local player's condition, inventory
 * and profile stats, server-driven events or saga records. A builder returns an empty list when
 * nothing applies. Greeting tries a few of these sources in a fixed order, each with its own
 * chance, while Talk draws one source by weight; both hand the chosen list to Pick. Two pieces of
 * static state are shared: Pick remembers the last line it returned so the same text is not said
 * twice running, and Drink fills the line-to-gesture table that GestureOf reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Tavern
{
    /// <summary>The gesture the keeper makes with a line.</summary>
    internal enum KeeperGesture { None, Laugh, No }

    /// Что Хозяйка сама заговаривает с игроком.
    ///
    /// Не коробка фраз: каждую реплику выбирает мир в этот момент. Погода, время
    /// суток, здоровье и груз игрока, его же характер по статам персонажа, бой
    /// и набег рядом, идёт ли Кровавая луна. Один и тот же мёд, выпитый в дождь
    /// у очага и под ясным небом в Туманных землях, — разные разговоры.
    internal static class KeeperLines
    {
        /// <summary>
        /// Maps the exact text of a line, as returned by Loc.T, to its gesture. Entries are only
        /// ever added, by With, and never removed. If two gesture groups produced the same text,
        /// the later call to With would overwrite the earlier gesture.
        /// </summary>
        private static readonly Dictionary<string, KeeperGesture> Gestures =
            new Dictionary<string, KeeperGesture>();

        /// <summary>
        /// Returns the gesture registered for a line. It returns None for null, for any line never
        /// passed through With, and so for every line from builders other than Drink. The sober
        /// line in Drink, for instance, is returned as a plain list and yields None.
        /// </summary>
        internal static KeeperGesture GestureOf(string line)
        {
            KeeperGesture g;
            return line != null && Gestures.TryGetValue(line, out g) ? g : KeeperGesture.None;
        }

        /// <summary>
        /// Registers every given line under one gesture and returns them as a new list, so a
        /// builder can tag and return its candidates in one expression. Registration happens each
        /// time the builder runs, whether or not a line is then picked; re-adding the same text
        /// just rewrites the same entry.
        /// </summary>
        private static List<string> With(KeeperGesture gesture, params string[] lines)
        {
            foreach (var line in lines) Gestures[line] = gesture;
            return lines.ToList();
        }

        /// <summary>
        /// The local player's display name, or an empty string when there is no local player, so
        /// lines that embed the name still build.
        /// </summary>
        private static string Name =>
            Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";

        /// <summary>
        /// Text of the last line Pick returned. It is shared by every caller of Pick (Greeting,
        /// SoloToast and Talk), so the no-repeat rule works across different kinds of speech.
        /// </summary>
        private static string _last;

        /// <summary>
        /// Prefab names compared exactly against inventory items' drop prefabs in State; an item
        /// counts as a boss trophy only if its prefab name equals one of these.
        /// </summary>
        private static readonly string[] BossTrophies =
        {
            "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass",
            "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader"
        };

        // --------------------------------------------------------------- реплики

        /// Реплика приветствия.
        internal static string Greeting()
        {
            // Sources are tried in a fixed order, each with its own independent roll, and the
            // first one that is non-empty and passes its roll wins. With news present, a news line
            // comes out 40% of the time; only if that roll fails does the drunk check get its 50%
            // chance, and so on down.
            var news = News();
            if (news.Count > 0 && UnityEngine.Random.value < 0.4f) return Pick(news);

            // Drink is consulted here only at the heaviest tier (5 or more), which builds and
            // registers the No and Laugh lines so GestureOf can report them.
            if (Tavern.LocalDrunkenness >= 5 && UnityEngine.Random.value < 0.5f) return Pick(Drink());

            // State is built only after the earlier sources have failed, so its inventory scan is
            // skipped whenever news or drink wins.
            var state = State();
            if (state.Count > 0 && UnityEngine.Random.value < 0.25f) return Pick(state);

            // Greetings always holds three lines, so Greeting never returns null even when every
            // earlier source is empty.
            return Pick(Greetings());
        }

        /// Тост за пустым столом.
        internal static string SoloToast()
        {
            // Six fixed toasts; Pick still applies its no-repeat rule, so two toasts in a row
            // differ. Name is read on each call, so the first toast names the current local
            // player, or leaves a blank if there is none.
            return Pick(new List<string>
            {
                Loc.T("Одна не пью, а с гостем — святое дело. Твоё здоровье, " + Name + "!", "I never drink alone, but with a guest it's sacred. Your health, " + Name + "!"),
                Loc.T("Пир на одного? Нет уж, я с тобой. Скол!", "A feast for one? Not on my watch. Skål!"),
                Loc.T("Пусть стол и пустоват, зато кубки полные. До дна!", "The benches may be empty, but the cups are full. Bottoms up!"),
                Loc.T("За тех, кто в пути, и за тех, кто вернулся. То есть за тебя.", "To those on the road and those who came back. That's you."),
                Loc.T("Друзья не пришли? Их доля достанется нам. Скол!", "Your friends didn't come? More for us. Skål!"),
                Loc.T("Хозяйка таверны пьёт с гостем — примета к удаче. Ну, будем!", "The innkeeper drinking with a guest brings luck. Cheers!"),
            });
        }

        /// <summary>
        /// Picks one line by weighted choice over topic groups. Every group's list is built up
        /// front, including Drink, which re-registers its gestures, and State, which scans the
        /// inventory. Drink's weight rises with drunkenness: 0.4 when sober, 1.5 from level 1 and 3
        /// from level 5. During a celebration Invitations is replaced by an empty list. MeadAdvice
        /// gets weight zero below MeadsLevel. The RemoveAll below drops both of these cases.
        /// </summary>
        internal static string Talk(int level)
        {
            // Вес — не честный, а тёплый: Сигрун любит вспоминать свои байки и саги
            // чаще, чем констатировать погоду.
            var groups = new List<(float w, List<string> lines)>
            {
                (3f, News()),
                (Tavern.LocalDrunkenness >= 5 ? 3f :
                 Tavern.LocalDrunkenness >= 1 ? 1.5f : 0.4f, Drink()),
                (1f,    Weather()),
                (1f,    Tavern.CelebrationActive ? new List<string>() : Invitations(level)),
                (1.2f,  Chatter()),
                (2f,    State()),
                (1.2f,  Stats()),
                (1.5f,  Saga()),
                (level >= Tavern.MeadsLevel ? 0.8f : 0f, MeadAdvice()),
                (0.8f,  Herself()),
            };
            // Без кандидатов группа улетает, чтобы не разбавлять прочие веса.
            groups.RemoveAll(g => g.lines.Count == 0 || g.w <= 0f);

            // Sum of the surviving weights. Drink, Chatter and Herself are never empty, and
            // Invitations is empty only during a celebration. On a quiet day with nothing else to
            // say, the survivors are Drink 0.4, Invitations 1, Chatter 1.2 and Herself 0.8, so the
            // total is 3.4.
            var total = 0f;
            foreach (var g in groups) total += g.w;
            // Random.value lies in [0, 1], so roll lies in [0, total].
            var roll = UnityEngine.Random.value * total;
            // Walks the groups in list order, subtracting each weight; the first group that takes
            // roll to zero or below is chosen. Tracing the 3.4 example with roll 1.0: after Drink
            // it is 0.6, after Invitations it is -0.4, so Invitations is picked. A roll of exactly
            // 0 picks the first surviving group.
            foreach (var g in groups)
            {
                roll -= g.w;
                if (roll <= 0f) return Pick(g.lines);
            }
            // Reached only if float rounding leaves roll slightly above zero after the last group,
            // as can happen when roll equals total. Chatter is never empty, so a line is still
            // returned.
            return Pick(Chatter());
        }

        /// <summary>
        /// Returns a random line from the list, or null for an empty list. When the draw equals the
        /// previous line and there is another choice, it shifts forward by 1 to Count-1 places and
        /// wraps around. Random.Range with int bounds excludes its upper bound, so every other
        /// index is equally likely. With three lines and the repeat at index 1, the shift is 1 or
        /// 2, giving index 2 or 0.
        /// </summary>
        private static string Pick(List<string> lines)
        {
            if (lines.Count == 0) return null;
            var pick = lines[UnityEngine.Random.Range(0, lines.Count)];
            // A one-line list cannot avoid the repeat, so the same line is allowed again.
            if (pick == _last && lines.Count > 1)
                pick = lines[(lines.IndexOf(pick) + 1 + UnityEngine.Random.Range(0, lines.Count - 1)) % lines.Count];
            // Recorded after the repeat check, so the next call compares against what was actually
            // returned.
            _last = pick;
            return pick;
        }

        // ------------------------------------------------------------- источники

        private static int Hour()
        {
            // Buckets the time of day: 0 is night, 1 morning, 2 daytime and 3 evening. Without an
            // environment manager it falls back to daytime.
            if (EnvMan.instance == null) return 2;
            var d = EnvMan.instance.GetDayFraction();
            // The game's own night flag takes priority over the fraction, so night can begin
            // before 0.85 or last past 0.15. Otherwise the fraction decides: d = 0.5 gives 2 and d
            // = 0.7 gives 3.
            if (d < 0.15f || d >= 0.85f || EnvMan.IsNight()) return 0;
            if (d < 0.35f) return 1;
            if (d < 0.65f) return 2;
            return 3;
        }

        // ----------------- время суток -----------------

        private static List<string> Greetings()
        {
            // Name is read once and reused, so every line in the list embeds the same value.
            var name = Name;
            // This greeting is present at every hour; each bucket adds two more, so the list
            // always ends with three entries.
            var l = new List<string>
            {
                Loc.T("Ну здравствуй, " + name + ". Опять с пустым кошелём и полной головой планов?", "Well, hello, " + name + ". Empty purse and a head full of plans again?"),
            };
            switch (Hour())
            {
                case 1:
                    l.Add(Loc.T("С утра пораньше, " + name + "? Эль ещё спит, а я уже нет.", "Up with the gulls, " + name + "? The ale's still asleep. I'm not."));
                    l.Add(Loc.T("Доброе утро, " + name + ". Каша, кружка или сплетни — с чего начнём?", "Morning, " + name + ". Porridge, a pint or gossip — pick your poison."));
                    break;
                case 2:
                    l.Add(Loc.T("А, " + name + "! Заходи, пока на лавке есть место.", "Ah, " + name + "! Come in while there's still room on the bench."));
                    l.Add(Loc.T(name + ", ты как раз вовремя. Или как раз некстати — я ещё не решила.", name + ", right on time. Or right in the way — I haven't decided."));
                    break;
                case 3:
                    l.Add(Loc.T("Добрый вечер, " + name + ". Лучшие истории рассказывают после заката. И после третьей кружки.", "Evening, " + name + ". The best stories come after sundown. And after the third mug."));
                    l.Add(Loc.T("Вечер, " + name + ". Садись ближе к огню, сапоги потом высушишь.", "Evening, " + name + ". Sit by the fire — your boots can dry later."));
                    break;
                // Reached for bucket 0, night.
                default:
                    l.Add(Loc.T(name + "? В такой час? Ну заходи, раз уж живой.", name + "? At this hour? Well, come in, since you're still breathing."));
                    l.Add(Loc.T("Ночью сюда ходят двое, " + name + ": пьяницы и герои. Ты из каких?", "Only two kinds walk in at night, " + name + ": drunks and heroes. Which are you?"));
                    break;
            }
            return l;
        }

        // ------------------------------ погода / окружение -

        private static List<string> Weather()
        {
            // Collects weather remarks from the environment's name and the game's wet, cold and
            // freezing flags. The list can be empty in dry, mild daytime weather with no matching
            // name, and then Talk drops the group.
            var l = new List<string>();
            // Empty string when there is no environment manager or no current environment, so the
            // name tests below simply fail.
            var env = EnvMan.instance?.GetCurrentEnvironment()?.m_name ?? "";

            // Case-insensitive substring match on the environment name. WeatherDetail runs the
            // same thunder test, so thunder adds two lines, one from each method.
            if (env.IndexOf("Thunder", StringComparison.OrdinalIgnoreCase) >= 0)
                l.Add(Loc.T("Тор опять катает бочки по небу. Пусть катает — мои в погребе.", "Thor's rolling barrels across the sky again. Let him — mine are safe in the cellar."));

            if (EnvMan.IsWet())
            {
                l.Add(Loc.T("Мокрый, как утопленник. Встань к огню, только не капай мне на стойку.", "Soaked like a drowned rat. Stand by the fire — just don't drip on my counter."));
                l.Add(Loc.T("Дождь — лучший зазывала. Все дороги ведут под мою крышу.", "Rain's my best crier. Every road leads under my roof."));
            }
            // A name containing Snow, which includes SnowStorm, adds these lines even when the
            // cold flags are off.
            if (EnvMan.IsCold() || EnvMan.IsFreezing() || env.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                l.Add(Loc.T("Холод такой, что у тролля нос отвалится. Горячий глёг сам себя не выпьет.", "Cold enough to freeze a troll's nose off. Hot mead won't drink itself."));
                l.Add(Loc.T("Снег за шиворот набился? Одна горячая кружка — и забудешь.", "Snow down your collar? One hot mug and you'll forget it."));
            }
            // Night lines come from Hour(), so the game's night flag alone is enough to add them.
            if (Hour() == 0)
            {
                l.Add(Loc.T("Ночью в лесу шуршит всякое. А здесь шуршат только кошельки.", "At night all sorts of things rustle in the woods. In here, only purses rustle."));
                l.Add(Loc.T("Луна высоко, а ты всё на ногах. Смело это или глупо — ещё посмотрим.", "Moon's high and you're still on your feet. Brave or foolish — we'll see."));
            }

            // Adds name-specific lines to the same list after the generic ones.
            WeatherDetail(env, l);

            return l;
        }

        /// <summary>
        /// Appends lines keyed to parts of the environment name, matched case-insensitively as in
        /// Weather.
        /// </summary>
        private static void WeatherDetail(string env, List<string> l)
        {
            bool Has(string part) => env.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

            if (Has("Thunder"))
                l.Add(Loc.T("Слышишь гром? Это Тор опять проиграл в кости и злится.", "Hear that thunder? Thor's lost at dice again and he's sulking."));

            // SnowStorm is tested before plain Snow because every name containing SnowStorm also
            // contains Snow; a storm gets only the storm lines.
            if (Has("SnowStorm"))
            {
                l.Add(Loc.T("Метель такая, что своих сапог не видно. Никуда не пойдёшь, пока не утихнет. Я сказала.", "A blizzard so thick you can't see your own boots. You're going nowhere till it dies down. I said so."));
                l.Add(Loc.T("В такую пургу даже волки просятся под крышу. Не пущу — им нечем платить.", "In a storm like this even the wolves beg to come in. I won't have them — they can't pay."));
            }
            else if (Has("Snow"))
            {
                l.Add(Loc.T("Снег падает тихо, как монеты в мой кошель. Люблю оба звука.", "Snow falls as softly as coins into my purse. I love both sounds."));
            }

            // Ash takes precedence over Rain: a name containing both gets only the ash line.
            if (Has("Ash"))
                l.Add(Loc.T("Пепел с неба? Где тебя носило — в самом Муспельхейме?", "Ash falling from the sky? Where've you been — Muspelheim itself?"));
            else if (Has("Rain"))
            {
                l.Add(Loc.T("Дождь стучит по крыше — самая уютная музыка. После звона монет, конечно.", "Rain drumming on the roof — the coziest music there is. After the clink of coins, of course."));
                l.Add(Loc.T("В дождь все вдруг вспоминают, где таверна. А в вёдро — ни души.", "When it rains, everyone suddenly remembers where the tavern is. Clear skies — not a soul."));
            }

            // Mist and Fog are independent of the snow and ash/rain checks, so one name can add
            // lines from several branches.
            if (Has("Mist") || Has("Fog"))
            {
                l.Add(Loc.T("Туман такой, что заблудиться можно между стойкой и дверью. Некоторые и блуждают — часами.", "Fog so thick you could get lost between the counter and the door. Some do — for hours."));
                l.Add(Loc.T("В тумане кто-то ходит. То ли грейдварф, то ли мой старый ухажёр. Пахнут одинаково.", "Something's walking about in the mist. A greydwarf, or one of my old suitors. They smell the same."));
            }

            // Clear-sky lines need both a Clear name and Hour() reporting night.
            if (Has("Clear") && Hour() == 0)
            {
                l.Add(Loc.T("Ночь ясная, звёзд — больше, чем гвоздей в моей стойке. Загадай желание. Только не бесплатную выпивку.", "Clear night — more stars than nails in my counter. Make a wish. Just not for free drinks."));
                l.Add(Loc.T("Глянь на небо. Говорят, звёзды — искры из кузни Одина. По-моему, дыры в его плаще.", "Look at that sky. They say the stars are sparks from Odin's forge. I say they're holes in his cloak."));
            }
        }

        // ------------- праздник / Кровавая луна / гости -------------

        private static List<string> News()
        {
            // Gathers lines about server-wide happenings: a celebration, a blood moon, an
            // invasion, a roaming legend and the caravan. Each check is independent, so several
            // can add lines at once. The list is empty when none applies.
            var l = new List<string>();

            // During a celebration these six lines are always candidates; Talk also swaps
            // invitation lines for an empty list then.
            if (Tavern.CelebrationActive)
            {
                l.Add(Loc.T("Праздник! Сегодня наливаю щедро, а считаю потом.", "A celebration! I pour generously tonight and count later."));
                l.Add(Loc.T("Вот это победа! Пейте, пойте, только стол не ломайте — он мне дорог.", "Now that's a victory! Drink, sing — just don't break the table, I'm fond of it."));
                l.Add(Loc.T("Слышишь? Весь Мидгард пьёт за вас. Ну, по крайней мере, моя таверна.", "Hear that? All of Midgard drinks to you. Well — my tavern does, at least."));
                l.Add(Loc.T("Сегодня за победу пьют даже мыши в погребе. Сама видела.", "Tonight even the mice in the cellar drink to the victory. I saw them myself."));
                l.Add(Loc.T("В праздник пир длится вдвое дольше. Не теряй времени — за стол!", "In a celebration a feast lasts twice as long. Don't waste it — to the table!"));
                l.Add(Loc.T("Праздник — значит, вчерашний пир не в счёт. Садись ещё раз, я разрешаю.", "It's a celebration, so yesterday's feast doesn't count. Sit down for another — I allow it."));
            }

            // Blood moon lines need the pack setting as well as the phase this client knows; any
            // other phase adds nothing.
            if (PackConfig.BloodMoonEnabled.Value)
            {
                var phase = BloodMoon.BloodMoonNet.ClientPhase;
                if (phase == BloodMoon.MoonPhase.Announced)
                {
                    l.Add(Loc.T("Говорят, к ночи луна нальётся кровью. Допивай засветло, герой.", "They say the moon turns red tonight. Drink up while it's light, hero."));
                    l.Add(Loc.T("Кровавая луна на подходе. Я прячу хорошие кружки, а ты спрячь голову.", "Blood moon's coming. I'm hiding the good tankards — you hide your head."));
                }
                else if (phase == BloodMoon.MoonPhase.Risen)
                {
                    l.Add(Loc.T("Слышишь, как воют? Луна красная. Дверь держи закрытой, а топор — под рукой.", "Hear them howl? The moon's red. Keep the door shut and your axe close."));
                    l.Add(Loc.T("В такую ночь даже мой эль трезвеет. Иди покажи им, чья это земля.", "On a night like this even my ale sobers up. Go show them whose land this is."));
                }
            }

            var inv = Invasions.InvasionNet.Client;
            // An invasion is mentioned only while less than 30 seconds of Time.time have passed
            // since inv.SeenAt on this client.
            if (inv != null && Time.time - inv.SeenAt < 30f)
            {
                var name = inv.Name;
                // Any phase not named in these cases adds nothing.
                switch (inv.Phase)
                {
                    case Invasions.InvasionPhase.Announced:
                        l.Add(Loc.T("К нам идёт отряд — " + name + ". Первая кружка тому, кто вернётся с трофеем.", "A warband's on its way — " + name + ". First round's on me for whoever brings back a trophy."));
                        break;
                    case Invasions.InvasionPhase.Marching:
                    case Invasions.InvasionPhase.Halfway:
                    case Invasions.InvasionPhase.AtBase:
                        l.Add(Loc.T(name + " уже у порога. Пиво подождёт — бочки я заперла.", name + " at the door. The beer can wait — I've locked the barrels."));
                        break;
                    case Invasions.InvasionPhase.Fighting:
                        l.Add(Loc.T("Ты что тут забыл? Там бой! Кружку получишь, когда вернёшься.", "What are you doing in here? There's a fight out there! You'll get your mug when you come back."));
                        break;
                }
            }

            string legend = Legends.LegendNet.CurrentLegendName;
            // A null name means there is no current legend to mention.
            if (legend != null)
            {
                l.Add(Loc.T("Говорят, в округе бродит " + legend + ". Убьёшь — неделю пьёшь бесплатно. Может, две.", "Word is " + legend + " is roaming about. Kill it and you drink free for a week. Maybe two."));
                l.Add(Loc.T("Скальды уже поют о звере по имени " + legend + ". Пока — о том, скольких ваших он съел.", "The skalds are already singing about " + legend + ". So far, about how many of you it's eaten."));
            }

            var cs = Caravan.CaravanNet.ClientState;
            // Trading is checked first. The announcement line is used only when the caravan is not
            // trading and its phase is Announced.
            if (cs != null && cs.Trading)
            {
                l.Add(Loc.T("Караван у ворот! Торговцы пьют много, а платят ещё больше. Обожаю караваны.", "The caravan's at the gate! Merchants drink a lot and pay even more. I love caravans."));
                l.Add(Loc.T("Пока караван здесь, держи кошель поближе. Я про торговцев, не про себя. Почти.", "While the caravan's here, keep your purse close. I mean the merchants, not me. Mostly."));
            }
            else if (cs != null && cs.Phase == Caravan.CaravanPhase.Announced)
            {
                l.Add(Loc.T("Скоро будет караван. Пойду натру кружки — торговцы любят, когда блестит.", "The caravan's due soon. I'll polish the mugs — merchants like things shiny."));
            }

            return l;
        }

        /// <summary>
        /// Lines drawn from saga records: the latest slain legend, the raid tally, days since the
        /// last blood moon, and the local player's worn title and own raid count.
        /// </summary>
        private static List<string> Saga()
        {
            var l = new List<string>();
            var name = Name;

            // Only the first entry of SlainLegends(1) is used, and only when at least one person
            // is recorded for it, since both lines name those people.
            var fresh = SagaNet.SlainLegends(1).FirstOrDefault();
            if (fresh != null && fresh.People.Count > 0)
            {
                // SagaText supplies the display text for the legend's name and its list of people.
                var who = SagaText.Name(fresh);
                var people = SagaText.People(fresh);
                l.Add(Loc.T("Знаешь новость? " + who + " больше не бродит — " + people + " постарались. Скальды уже подбирают рифму.", "Heard the news? " + who + " roams no more — thanks to " + people + ". The skalds are already hunting for a rhyme."));
                l.Add(Loc.T("Трофей легенды «" + who + "» висит на стене саги. Кто снял? " + people + ". Пусть и кружку снимут — за мой счёт.", "The trophy of " + who + " hangs on the saga wall. Who took it? " + people + ". They can take a mug too — on me."));
            }

            int raids = SagaNet.RaidsRepelled;
            // No raid lines until at least one raid has been repelled.
            if (raids > 0)
            {
                l.Add(Loc.T($"Набегов отбито — {raids}. Я каждый раз наливаю за счёт заведения. Разоряюсь на вашей храбрости.",
                            $"Raids repelled: {raids}. I pour on the house every time. Your courage is ruining me."));
                l.Add(Loc.T($"Уже {raids} раз враги уходили отсюда с пустыми руками. Даже без кружки. Невежливо, но заслуженно.",
                            $"{raids} times the enemy has left here empty-handed. Not even a mug. Rude, but deserved."));
            }

            // Day falls back to 0 without an environment manager. The next test needs day to be
            // greater than a non-negative LastBloodMoonDay, so that fallback never produces the
            // line.
            int day = EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0;
            // A negative LastBloodMoonDay means no blood moon is recorded. Example: day 42 with
            // the last on day 37 gives since = 5.
            if (SagaNet.LastBloodMoonDay >= 0 && day > SagaNet.LastBloodMoonDay)
            {
                int since = day - SagaNet.LastBloodMoonDay;
                l.Add(Loc.T($"Кровавой луны не было уже {since} дн. Не нравится мне такая тишина. Луна копит злобу.",
                            $"No blood moon for {since} days now. I don't like this quiet. The moon is saving up its spite."));
            }

            // Null when the saga holds no entry for this player; every use below guards for it.
            var me = SagaNet.Me;
            // Null when there is no entry, no worn title, or Name() returns null; the
            // null-conditional chain covers all three.
            var worn = me?.Worn?.Name();
            if (worn != null)
            {
                l.Add(Loc.T("«" + worn + "» — звучит! Теперь тебе полагается кружка побольше. Платить, правда, тоже больше.", "\"" + worn + "\" — that has a ring to it! You've earned a bigger mug. You'll pay more for it, too."));
                l.Add(Loc.T("Видела твоё имя на стене саги, " + name + ". «" + worn + "». Не зазнавайся — пол здесь моешь всё равно ты.", "Saw your name on the saga wall, " + name + ". \"" + worn + "\". Don't let it go to your head — you're still mopping the floor."));
            }

            // Switch on the worn title's id; a null id or an id with no case adds no
            // title-specific line.
            switch (me?.Worn?.Id)
            {
                case "hungover":
                    l.Add(Loc.T("«Похмельный»? И ты этим гордишься, " + name + "? Ладно, рассолу налью. Но первая кружка — всё равно за деньги.", "\"Hungover\"? And you're proud of it, " + name + "? Fine, I'll pour you some brine. The first mug still costs, though."));
                    l.Add(Loc.T("Десять раз проснуться с больной головой — это не титул, это образ жизни. Тише, не хлопай дверью.", "Waking with a sore head ten times isn't a title, it's a way of life. Quiet now, don't slam the door."));
                    break;
                case "deathless":
                    l.Add(Loc.T("«Бессмертный… почти». Полсотни раз, " + name + "! Валькирии тебя уже по имени зовут и чай ставят.", "\"Almost Immortal\". Fifty times, " + name + "! The valkyries call you by name and put the kettle on."));
                    l.Add(Loc.T("Ты бы надел броню хоть раз. Я устала собирать твои вещи по всему лесу — скальды тоже.", "You could try wearing armour for once. I'm tired of fetching your things from all over the forest — so are the skalds."));
                    break;
                case "board2":
                    l.Add(Loc.T("Гордость доски! Сотня контрактов, " + name + ". Ярлы за такими людьми гонцов шлют, а ты пьёшь у меня. Мне приятно.", "Pride of the Board! A hundred contracts, " + name + ". Jarls send runners after folk like you, and you drink at my counter. I'm flattered."));
                    l.Add(Loc.T("Доска без тебя пустеет быстрее, чем бочка на пиру. Эта кружка за счёт заведения — заслуженно.", "The board empties faster without you than a barrel at a feast. This one's on the house — well earned."));
                    break;
                case "connoisseur":
                    l.Add(Loc.T("Ценитель хмеля! Все восемь медовух перепробованы. Ну и какая лучше? Только честно — я обижусь, но честно.", "A Connoisseur of Ale! All eight tasted. So which is best? Be honest — I'll be offended, but be honest."));
                    break;
                case "builder2":
                    l.Add(Loc.T("Зодчий за моей стойкой! " + name + ", глянь потом на крышу — течёт. Шучу. Почти.", "A Master Builder at my counter! " + name + ", have a look at the roof later — it leaks. Joking. Mostly."));
                    break;
            }

            // Teases the player only when raids have been repelled overall but this player's own
            // Raids count is zero.
            if (raids > 0 && me != null && SagaTitles.Count(me.Counts, SagaStat.Raids) == 0)
            {
                l.Add(Loc.T("Набеги отбивают, а тебя в летописи всё нет, " + name + ". В погребе прятался? Я там всё пересчитала.", "Raids get repelled, yet you're nowhere in the chronicle, " + name + ". Hiding in the cellar? I've counted everything down there."));
                l.Add(Loc.T("Ты хоть раз стоял на стене, когда шёл набег? Скальды о тебе пока поют только застольные.", "Have you ever once stood on the wall when a raid came? So far the skalds only sing drinking songs about you."));
            }

            return l;
        }

        // --------------------------- опьянение

        private static List<string> Drink()
        {
            // Three tiers by drunkenness, and only the first matching one is returned. At 5 and
            // above: two No-gesture refusals plus one Laugh line. At 3–4 and at 1–2: two Laugh
            // lines each. At 0 or below: a single plain line with no gesture.
            int d = Tavern.LocalDrunkenness;

            if (d >= 5)
            {
                var lines = With(KeeperGesture.No,
                    Loc.T("Тебе хватит.", "You've had enough."),
                    Loc.T("Нет, не ещё одну. Воды. И сядь, пока пол не обиделся.", "No, not another. Water. And sit down before the floor takes offence."));
                // Appending the second With result keeps each line's own gesture in the table
                // while returning one mixed list.
                lines.AddRange(With(KeeperGesture.Laugh,
                    Loc.T("Если видишь двух Сигрун — настоящая справа. Наверное.", "If you see two of me, the real one's on the right. Probably.")));
                return lines;
            }

            if (d >= 3)
                return With(KeeperGesture.Laugh,
                    Loc.T("Ты здороваешься со мной уже третий раз. Я польщена.", "That's the third time you've said hello. I'm flattered."),
                    Loc.T("Осторожней с лавкой: она тут стоит дольше, чем ты сегодня простоишь.", "Careful with that bench. It's been standing longer than you will tonight."));

            if (d >= 1)
                return With(KeeperGesture.Laugh,
                    Loc.T("Щёки порозовели — значит, эль хороший. Ещё одну?", "Rosy cheeks — the ale's doing its job. Another?"),
                    Loc.T("Вот теперь похож на викинга, а не на мокрую курицу.", "Now you look like a Viking, not a wet hen."));

            // Not passed through With, so GestureOf reports None for this line.
            return new List<string> { Loc.T("Трезвый в таверне? Подозрительно.", "Sober in a tavern? Suspicious.") };
        }

        // --------------------------- приглашения / состояние игрока

        private static List<string> Invitations(int level)
        {
            // Показываем только ближайшую недостающую ступень: иначе сказка, а не совет.
            if (level < Tavern.MeadsLevel)
                return new List<string> { Loc.T("Одной стойкой сыт не будешь. Поставь рядом бочку — и я сварю что покрепче.", "A counter alone won't get you far. Set a barrel beside it and I'll brew something stronger.") };
            // Reaching this check means level is at least MeadsLevel. Below FeastLevel the single
            // hearth hint is returned; at or above it the feast tips follow.
            if (level < Tavern.FeastLevel)
                return new List<string> { Loc.T("Сложи очаг с вертелом — и тут будут пиры, о которых споют скальды.", "Build a spit hearth and there'll be feasts the skalds sing about.") };

            // Five feast tips once both thresholds are met. Talk gives this group weight 1, but
            // swaps it for an empty list during a celebration.
            return new List<string>
            {
                Loc.T("Накрой длинный стол, позови друзей и подними кубок — пир лечит лучше любой знахарки.", "Lay the long table, call your friends and raise a cup — a feast heals better than any herb-woman."),
                Loc.T("Три разных блюда, двое друзей и медовуха в руке — вот и весь рецепт пира.", "Three different dishes, two friends and a mead in hand — that's the whole recipe for a feast."),
                Loc.T("Пустой стол — грустный стол. Принеси что-нибудь, кроме оправданий.", "An empty table is a sad table. Bring something other than excuses."),
                Loc.T("Поднимай кубок, когда все сядут: за столом тосты слышнее, и сыр никто не уронит.", "Raise your cup once everyone's seated — toasts carry better at the table, and nobody drops the cheese."),
                Loc.T("Пир — раз в день, милый. Боги любят порядок. И я тоже.", "One feast a day, dear. The gods like order. So do I."),
            };
        }

        /// <summary>
        /// Remarks on the local player's condition, gear and inventory; returns an empty list when
        /// there is no local player or the player is dead.
        /// </summary>
        private static List<string> State()
        {
            var l = new List<string>();
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return l;

            // Wet, cold and freezing are read as active status effects on the player, not from the
            // environment flags Weather uses.
            var se = p.GetSEMan();

            if (se.HaveStatusEffect(SEMan.s_statusEffectWet))
            {
                l.Add(Loc.T("С тебя течёт, как с моржа. К огню — и не вздумай отряхиваться!", "You're dripping like a walrus. Over to the fire — and don't you dare shake yourself off!"));
                l.Add(Loc.T("Мокрый викинг — грустный викинг. Сушись, а я налью.", "A wet Viking is a sad Viking. Dry off, I'll pour."));
            }
            // Cold and freezing share one pair of lines, so having both still adds only two.
            if (se.HaveStatusEffect(SEMan.s_statusEffectCold) || se.HaveStatusEffect(SEMan.s_statusEffectFreezing))
            {
                l.Add(Loc.T("Губы синие, зубы стучат. Садись к очагу, пока не стал сосулькой.", "Blue lips, chattering teeth. Sit by the hearth before you turn into an icicle."));
                l.Add(Loc.T("Ты так замёрз, что даже мой взгляд теплее. А он, поверь, не самый тёплый.", "You're so frozen even my glare is warmer. And trust me, it isn't very warm."));
            }
            // Fires when health is below 30% of its maximum.
            if (p.GetHealthPercentage() < 0.3f)
            {
                l.Add(Loc.T("Ты едва стоишь. Сначала к знахарке, потом ко мне — именно в таком порядке.", "You're barely standing. The healer first, then me — in that order."));
                l.Add(Loc.T("Кто тебя так отделал? Сядь, поешь. Помрёшь на пороге — мне потом пол мыть.", "Who gave you that beating? Sit, eat. Die on my doorstep and I'm the one mopping."));
            }
            if (p.IsEncumbered())
            {
                l.Add(Loc.T("Ты что, весь лес на себе притащил? Сгружай, пока спина цела.", "Carrying the whole forest on your back? Put it down while your spine's still in one piece."));
                l.Add(Loc.T("Идёшь, как вьючный бык. Для этого, милый, сундуки придумали.", "You walk like a pack ox. That's what chests are for, dear."));
            }
            // Fires only when both chest and leg slots are empty; wearing either piece suppresses
            // it.
            if (p.m_chestItem == null && p.m_legItem == null)
            {
                l.Add(Loc.T("Без доспехов? Смело. Или ты их в кости проиграл?", "No armour? Bold. Or did you lose it at dice?"));
                l.Add(Loc.T("Полуголый викинг в моей таверне… Хоть рубаху надень, тут приличные люди пьют. Иногда.", "A half-naked Viking in my tavern… Put a shirt on, at least — decent folk drink here. Sometimes."));
            }

            // One item list feeds the mead, fish and trophy checks below.
            var items = p.GetInventory().GetAllItems();
            if (items.Any(Tavern.IsTavernMead))
                l.Add(Loc.T("Вижу, моя медовуха при тебе. Только не пей в одиночку — она для тостов.", "I see you've got my mead on you. Don't drink it alone — it's meant for toasts."));
            // Any fish triggers it, matched by item type rather than by name.
            if (items.Any(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish))
                l.Add(Loc.T("От тебя пахнет рыбой. Улов — на кухню, а тебе — кружку.", "You smell of fish. The catch goes to the kitchen, a mug goes to you."));

            // Трофей вожака: ищем по имени префаба.
            var trophy = items.FirstOrDefault(i =>
                i.m_dropPrefab != null && BossTrophies.Contains(i.m_dropPrefab.name));
            // FirstOrDefault takes only the first matching trophy, so carrying several still names
            // one. Items without a drop prefab are skipped before the name comparison.
            if (trophy != null)
            {
                // The shared item name is a localization token, so it is run through Localize to
                // get readable text for the line.
                string tn = Localization.instance.Localize(trophy.m_shared.m_name);
                l.Add(Loc.T("Это что, " + tn + "? Повесь над стойкой — будет чем хвастаться перед торговцами.", "Is that " + tn + "? Hang it over the counter — something to brag about to the merchants."));
                l.Add(Loc.T("Трофей с самого вожака! Сегодня ты пьёшь первым. И, так уж и быть, со скидкой.", "A trophy off the boss himself! You drink first tonight. And fine — at a discount."));
            }

            return l;
        }

        // ------------------------------------ статистика игрока

        private static int Stat(PlayerStatType type)
        {
            // Reads one stat from the first stats entry of the current player profile. It returns
            // 0 when the game, the profile, its stats array or that entry is missing.
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile?.m_playerStats == null || profile.m_playerStats.Length == 0
                || profile.m_playerStats[0] == null)
                return 0;

            float v;
            // A missing stat key also reads as 0.
            if (!profile.m_playerStats[0].m_stats.TryGetValue(type, out v)) return 0;
            // Stats are stored as floats and floored, so 7.9 reads as 7.
            return Mathf.FloorToInt(v);
        }

        /// <summary>
        /// Lines that quote the player's own totals; each stat has a fixed threshold and adds
        /// nothing below it. Because Stat returns 0 for missing data, a missing profile yields an
        /// empty list.
        /// </summary>
        private static List<string> Stats()
        {
            var l = new List<string>();

            int deaths = Stat(PlayerStatType.Deaths);
            if (deaths >= 5)
            {
                l.Add(Loc.T(
                    $"Опять пешком из Вальхаллы? {deaths}-й раз, я считаю.",
                    $"Walked back from Valhalla again? That's {deaths} times — I keep count."));
                l.Add(Loc.T(
                    $"Смертей на твоём счету — {deaths}, а всё туда же, геройствовать. Валькирии тебя уже по имени знают.",
                    $"{deaths} deaths and still playing the hero. The Valkyries know you by name by now."));
            }

            int kills = Stat(PlayerStatType.EnemyKillsLastHits);
            if (kills >= 100)
            {
                l.Add(Loc.T(
                    $"Убитых тварей на твоём счету — {kills}. Скальдам придётся петь до утра.",
                    $"{kills} beasts slain by your hand. The skalds will be singing till dawn."));
                l.Add(Loc.T(
                    $"Спорить с тобой опасно: пробовали уже {kills} врагов. Пробовали.",
                    $"Arguing with you looks risky. {kills} enemies tried. Past tense."));
            }

            int built = Stat(PlayerStatType.Builds);
            if (built >= 300)
            {
                l.Add(Loc.T(
                    $"Построено тобой — {built}. И ни одной таверны лучше моей. Не расстраивайся, никто не смог.",
                    $"{built} pieces built, and not one tavern better than mine. Don't fret — nobody's managed."));
                l.Add(Loc.T(
                    $"Брёвен да досок ты поставил — {built}. А дверь за собой закрывать так и не научился.",
                    $"You've put up {built} beams and boards. Still haven't learned to shut a door behind you, though."));
            }
            int chopped = Stat(PlayerStatType.Tree);
            if (chopped >= 50)
            {
                l.Add(Loc.T(
                    $"Деревьев повалено — {chopped}. Лес тебя боится больше, чем троллей.",
                    $"{chopped} trees felled. The forest fears you more than it fears trolls."));
                l.Add(Loc.T(
                    $"Уже {chopped}-е дерево срубил, а щепки всё ещё в бороде.",
                    $"That's tree number {chopped} you've felled, and still splinters in your beard."));
            }
            int crafted = Stat(PlayerStatType.Crafts);
            if (crafted >= 50)
            {
                l.Add(Loc.T(
                    $"Своими руками сделано — {crafted}. И ни одной кружки мне в подарок.",
                    $"{crafted} things made with your own hands, and not one mug for me."));
                l.Add(Loc.T(
                    $"Вещей ты смастерил — {crafted}. Может, и скамью мне починишь?",
                    $"You've made {crafted} things already. Fancy fixing my bench?"));
            }

            // Jumps need 2000 or more, far above the other thresholds of 2 to 300, and add a
            // single line.
            int jumps = Stat(PlayerStatType.Jumps);
            if (jumps >= 2000)
                l.Add(Loc.T(
                    $"Прыжков — {jumps}! Ты воин или кузнечик?",
                    $"{jumps} jumps! Are you a warrior or a grasshopper?"));

            // Deaths by falling and by drowning each need at least 2, so a single accident is not
            // mentioned.
            int falls = Stat(PlayerStatType.DeathByFall);
            if (falls >= 2)
                l.Add(Loc.T(
                    $"Разбивался насмерть уже {falls}-й раз? Лестницы, милый, не зря придумали.",
                    $"Fallen to your death {falls} times? Ladders were invented for a reason, dear."));

            int drowns = Stat(PlayerStatType.DeathByDrowning);
            if (drowns >= 2)
                l.Add(Loc.T(
                    $"Тонешь уже в {drowns}-й раз — зато всегда чистый.",
                    $"Drowned {drowns} times now — but always freshly washed."));

            return l;
        }

        // ------------- что взять в дорогу

        /// Совет, какой мёд взять под биом, где стоит игрок.
        private static List<string> MeadAdvice()
        {
            // Returns at most one line, and an empty list when there is no local player. Talk
            // gives this group a non-zero weight only from MeadsLevel up.
            Player p = Player.m_localPlayer;
            var l = new List<string>();
            if (p == null) return l;

            // Any biome without a case adds nothing.
            switch (p.GetCurrentBiome())
            {
                case Heightmap.Biome.Meadows:
                    l.Add(Loc.T("На лугах тихо, но дальше — Чёрный лес. Возьми лесную брагу: лишняя ноша спине не помешает.", "The Meadows are quiet, but the Black Forest comes next. Take a forest braggot — a bit more load never hurt a back."));
                    break;
                case Heightmap.Biome.BlackForest:
                    l.Add(Loc.T("Таскать руду из Чёрного леса — спину сорвать. Лесная брага — и спина скажет спасибо.", "Hauling ore out of the Black Forest breaks backs. A forest braggot — and yours will thank you."));
                    break;
                case Heightmap.Biome.Swamp:
                    l.Add(Loc.T("Болото кусает, режет и травит. Болотный грог — и раны затягиваются быстрее. Проверено на мне.", "The swamp bites, cuts and poisons. A bog grog closes wounds faster — tested on myself."));
                    break;
                case Heightmap.Biome.Mountain:
                    l.Add(Loc.T("Собрался в горы? Горный глёг — и холод не страшен. Мороз — страшен, не путай.", "Off to the mountains? A mountain glögg and the cold won't touch you. The freezing will — don't mix them up."));
                    break;
                case Heightmap.Biome.Plains:
                    l.Add(Loc.T("На равнинах фулинги бьют больно. Ячменное пиво — и ты ударишь больнее.", "Fulings hit hard on the Plains. A barley beer and you'll hit harder."));
                    break;
                case Heightmap.Biome.Mistlands:
                    l.Add(Loc.T("В Туманных землях без эйтра никуда. Туманный мёд — и колдуй себе на здоровье.", "No getting by in the Mistlands without eitr. A mist mead — and cast away to your heart's content."));
                    break;
                case Heightmap.Biome.AshLands:
                    l.Add(Loc.T("В Пепельных землях выносливость горит быстрее дерева. Пепельная настойка — и меч станет легче.", "In the Ashlands stamina burns faster than wood. An ash tincture — and your sword gets lighter."));
                    break;
                case Heightmap.Biome.DeepNorth:
                    l.Add(Loc.T("Далёкий Север не прощает усталости. Северный бреннивин — крепкий, как мой кулак.", "The Deep North never forgives a tired arm. A northern brennivin — as strong as my fist."));
                    break;
                // Ocean counts as a biome here, so a player at sea also gets advice.
                case Heightmap.Biome.Ocean:
                    l.Add(Loc.T("В море собрался? Медовый эль — выносливость быстрее вернётся, если придётся плыть. А придётся.", "Heading out to sea? A honey ale — your stamina comes back faster when you have to swim. And you will."));
                    break;
            }
            return l;
        }

        // ----------------------- Сигрун говорит о себе (ролевая речь)

        private static List<string> Herself()
        {
            // Nine fixed lines of backstory; never empty, so this group always survives Talk's
            // filter with weight 0.8.
            return new List<string>
            {
                Loc.T("Я приплыла сюда с мужем на ладье, что текла, как решето. Ладья утонула сразу, муж — позже. А я осталась.", "I came here with my husband on a longship that leaked like a sieve. The ship sank at once, he went later. I stayed."),
                Loc.T("Видишь топор над стойкой? Мужнин. Я им не дерусь — я им напоминаю о долгах.", "See the axe over the counter? My husband's. I don't fight with it — I use it to remind folk of their debts."),
                Loc.T("Мой Бьёрн был лучшим воином на побережье и худшим пивоваром. Теперь варю я — за двоих.", "My Björn was the best warrior on the coast and the worst brewer. Now I brew — for the both of us."),
                Loc.T("Халдор? Торгаш с мешком и улыбкой. Цены грабительские, а пива не продаёт вовсе. Никудышный из него соперник.", "Haldor? A peddler with a sack and a grin. Robber's prices, and he doesn't even sell beer. Useless as a rival."),
                Loc.T("Как я попала в Вальхейм? Умерла, наверное. Но если это загробный мир, почему я до сих пор плачу за мёд?", "How did I end up in Valheim? Died, I suppose. But if this is the afterlife, why am I still paying for honey?"),
                Loc.T("«Сигрун» значит «тайна победы». Тайна в том, как я вас всех терплю.", "\"Sigrun\" means \"secret of victory\". The secret is how I put up with the lot of you."),
                Loc.T("Не смотри так. Да, когда-то я была валькирией. Нет, не скажу, почему ушла. Ладно: платили плохо.", "Don't look at me like that. Yes, I was a Valkyrie once. No, I won't say why I left. Fine — the pay was rotten."),
                Loc.T("Один ворон всё садится мне на крышу и поучает. Я ему сказала: не берёшь кружку — не занимай место.", "There's a raven that keeps landing on my roof to lecture me. I told him: no mug, no seat."),
                Loc.T("Ни сына, ни дочери. Зато полсотни таких, как ты, — кормлю и отпаиваю. Считай, большая семья.", "No son, no daughter. Just half a hundred of your sort to feed and sober up. Call it a big family."),
            };
        }

        /// <summary>
        /// Six fixed lines; never empty, which is why Talk falls back to this group when its
        /// weighted walk ends without a choice.
        /// </summary>
        private static List<string> Chatter()
        {
            return new List<string>
            {
                Loc.T("Я слышу всё, что говорят у этой стойки. И помню. Особенно долги.", "I hear everything said at this counter. And I remember. Especially debts."),
                Loc.T("Эль я варю по бабкиному рецепту. Правда, бабка до ста не дожила.", "My ale's brewed to my grandmother's recipe. Granted, she didn't make it to a hundred."),
                Loc.T("Кто платит — тот пьёт. Кто не платит — моет кружки.", "Those who pay, drink. Those who don't, wash the mugs."),
                Loc.T("Хочешь совет? Не спорь с трактирщицей. Хочешь второй? Смотри первый.", "Want some advice? Never argue with the innkeeper. Want more? See the first."),
                Loc.T("Сломать в таверне можно всё, кроме моего терпения. Не проверяй.", "You can break anything in this tavern except my patience. Don't test it."),
                Loc.T("Один рыжий ярл обещал на мне жениться, если налью в долг. До сих пор жду — и ярла, и долг.", "A red-bearded jarl once swore he'd marry me if I poured on credit. I'm still waiting — for both."),
            };
        }
    }
}
