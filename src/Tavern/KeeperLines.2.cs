/*
 * Builds the tavern keeper's spoken lines from what the local client can see right now. Each topic
 * method (News, Drink, State, Weather, Stats, MeadAdvice and the fixed lists) builds a fresh list
 * of localized candidate lines on every call, and returns an empty list when nothing applies.
 * Greeting tries a fixed chain of chances before falling back to time-of-day greetings, and Talk
 * runs a weighted roulette over the topics that have lines. Both, like SoloToast, draw through
 * Pick, and Pick shares the static _last field across every entry point so that the same text is
 * not served twice in a row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeTra.BloodMoon;
using ValdeTra.Caravan;
using ValdeTra.Invasions;
using UnityEngine;

namespace ValdeTra.Tavern
{
    /// Sigrun's voice: greetings, toasts and small talk. A line is chosen by what's
    /// happening (a celebration, a blood moon, a raid, a roaming legend, a caravan),
    /// the player's state (wet, cold, hurt, half-naked), the weather, the player's
    /// stats or how drunk she thinks they are.
    internal static class KeeperLines
    {
        /// The last line served, so Pick never repeats it straight away.
        private static string _last;

        /// <summary>
        /// Yields an empty name when there is no local player, so the interpolated lines still
        /// format, just without a name.
        /// </summary>
        private static string Name =>
            Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";

        /// <summary>
        /// Checks run in a fixed order, and each draws its own Random.value. For example, with news
        /// present and drunkenness at 5 or more, a drink line comes out 0.6 × 0.5 = 0.3 of the
        /// time. Greetings is always non-empty, so this never returns null.
        /// </summary>
        internal static string Greeting()
        {
            // Count is tested before the random draw, and && short-circuits, so an empty topic
            // never consumes a roll or reaches Pick with an empty list.
            List<string> news = News();
            if (news.Count > 0 && UnityEngine.Random.value < 0.4f)
                return Pick(news);

            // The threshold matches Drink's top tier, so this branch always serves one of the
            // "you've had enough" lines rather than a milder tier.
            if (Tavern.LocalDrunkenness >= 5 && UnityEngine.Random.value < 0.5f)
                return Pick(Drink());

            // State is built only after both earlier chances fail, and its inventory and status
            // reads are skipped when an earlier branch returns.
            List<string> state = State();
            if (state.Count > 0 && UnityEngine.Random.value < 0.25f)
                return Pick(state);

            // Greetings always holds three lines: one general line plus two for the current hour.
            return Pick(Greetings());
        }

        /// The Keeper toasting the player whose party sits empty.
        internal static string SoloToast()
        {
            // All six lines go through Pick, so a toast never repeats the previous line of any
            // kind. The toast also becomes the new _last for the next greeting or talk.
            return Pick(new List<string>
            {
                Loc.T($"Одна не пью, а с гостем — святое дело. Твоё здоровье, {Name}!",
                    $"I never drink alone, but with a guest it's sacred. Your health, {Name}!"),
                Loc.T("Пир на одного? Нет уж, я с тобой. Скол!",
                    "A feast for one? Not on my watch. Skål!"),
                Loc.T("Пусть стол и пустоват, зато кубки полные. До дна!",
                    "The benches may be empty, but the cups are full. Bottoms up!"),
                Loc.T("За тех, кто в пути, и за тех, кто вернулся. То есть за тебя.",
                    "To those on the road and those who came back. That's you."),
                Loc.T("Друзья не пришли? Их доля достанется нам. Скол!",
                    "Your friends didn't come? More for us. Skål!"),
                Loc.T("Хозяйка таверны пьёт с гостем — примета к удаче. Ну, будем!",
                    "The innkeeper drinking with a guest brings luck. Cheers!"),
            });
        }

        /// What she says when the player taps her, unprompted. Weighted by topic.
        internal static string Talk(int level)
        {
            // Every topic list is built up front on each call, even though only one is used.
            // Drunkenness sets the Drink weight: 3 at 5 or more, 1.5 at 1 to 4, and 0.4 when
            // sober. The level gates both Invitations' tier and whether MeadAdvice gets any
            // weight.
            var groups = new List<(float weight, List<string> lines)>
            {
                // World events weigh the most whenever one is happening.
                (3f, News()),

                // What the player is doing to themselves.
                (Tavern.LocalDrunkenness >= 5 ? 3f : Tavern.LocalDrunkenness >= 1 ? 1.5f : 0.4f, Drink()),

                // The world around them.
                (1.0f, Weather()),

                // Goals. Skipped mid-celebration.
                (1.0f, Tavern.CelebrationActive ? new List<string>() : Invitations(level)),

                // Gossip and low-stakes fiction.
                (1.2f, Chatter()),

                // The player's body — interruption, not small talk.
                (2.0f, State()),

                // Real numbers from THEIR character: deaths, creatures, buildings.
                (1.2f, Stats()),

                // The mead taster: which of her meads suits where THEY are right now.
                (level >= 2 ? 0.8f : 0f, MeadAdvice()),

                (0.8f, Herself()),
            };
            // Empty groups are removed so the roulette can never land on a topic where Pick would
            // return null. Zero weights are removed too, which drops MeadAdvice below level 2.
            // Drink, Chatter and Herself always have lines, so at least three groups survive and
            // total stays positive.
            groups.RemoveAll(g => g.lines.Count == 0 || g.weight <= 0f);

            float total = 0;
            foreach (var g in groups) total += g.weight;

            // Roulette by subtraction. Say the surviving weights are Drink 0.4, Invitations 1.0,
            // Chatter 1.2 and Herself 0.8, for a total of 3.4. A roll of 0.5 gives 1.7.
            // Subtracting gives 1.3, then 0.3, then -0.9, so Chatter is chosen. List order decides
            // ties at the boundaries.
            float pick = UnityEngine.Random.value * total;
            foreach (var g in groups)
            {
                pick -= g.weight;
                if (pick <= 0f) return Pick(g.lines);
            }
            // Reached only if float rounding leaves pick a hair above zero after the last
            // subtraction. Chatter is never empty, so the result is still a line.
            return Pick(Chatter());
        }

        /// Never the same line twice running.
        private static string Pick(List<string> lines)
        {
            // Returns null only for an empty list; Greeting and Talk filter empty lists out before
            // calling.
            if (lines.Count == 0) return null;

            // The integer Random.Range excludes its upper bound, so the index falls in [0, Count).
            string line = lines[UnityEngine.Random.Range(0, lines.Count)];
            if (line == _last && lines.Count > 1)
                line = lines[(lines.IndexOf(line) + 1 + UnityEngine.Random.Range(0, lines.Count - 1)) % lines.Count];
            // The field is updated on every successful pick, whichever public method asked. Repeat
            // detection compares string contents, so it works across lists that are rebuilt each
            // call.
            _last = line;
            return line;
        }

        /// 0 night, 1 morning, 2 day, 3 evening. Valheim's day fraction is hard
        /// to read for humans, so map it once.
        private static int Hour()
        {
            // Without an environment manager there is no clock, so the code assumes daytime and
            // greetings get day variants.
            if (EnvMan.instance == null) return 2;
            float f = EnvMan.instance.GetDayFraction();
            // The night check runs first and also trusts EnvMan.IsNight(), so night wins even
            // inside the morning or evening fraction ranges. The bands are [0,0.15) and [0.85,1)
            // for night, [0.15,0.35) for morning, [0.35,0.65) for day, and [0.65,0.85) for
            // evening; for example, 0.5 maps to 2.
            if (f < 0.15f || f >= 0.85f || EnvMan.IsNight()) return 0;  // night
            if (f < 0.35f) return 1;   // morning
            if (f < 0.65f) return 2;   // day
            return 3;                  // evening
        }

        private static List<string> Greetings()
        {
            // The name is read once and reused by every interpolated line below.
            string name = Name;

            var lines = new List<string>
            {
                Loc.T($"Ну здравствуй, {name}. Опять с пустым кошелём и полной головой планов?",
                    $"Well, hello, {name}. Empty purse and a head full of plans again?"),
            };

            // Each branch adds exactly two lines, and night falls to default, so any value other
            // than 1 to 3 also gets night greetings.
            switch (Hour())
            {
                case 1:  // morning
                    lines.Add(Loc.T($"С утра пораньше, {name}? Эль ещё спит, а я уже нет.",
                        $"Up with the gulls, {name}? The ale's still asleep. I'm not."));
                    lines.Add(Loc.T($"Доброе утро, {name}. Каша, кружка или сплетни — с чего начнём?",
                        $"Morning, {name}. Porridge, a pint or gossip — pick your poison."));
                    break;
                case 2:  // day
                    lines.Add(Loc.T($"А, {name}! Заходи, пока на лавке есть место.",
                        $"Ah, {name}! Come in while there's still room on the bench."));
                    lines.Add(Loc.T($"{name}, ты как раз вовремя. Или как раз некстати — я ещё не решила.",
                        $"{name}, right on time. Or right in the way — I haven't decided."));
                    break;
                case 3:  // evening
                    lines.Add(Loc.T($"Добрый вечер, {name}. Лучшие истории рассказывают после заката. И после третьей кружки.",
                        $"Evening, {name}. The best stories come after sundown. And after the third mug."));
                    lines.Add(Loc.T($"Вечер, {name}. Садись ближе к огню, сапоги потом высушишь.",
                        $"Evening, {name}. Sit by the fire — your boots can dry later."));
                    break;
                default: // night
                    lines.Add(Loc.T($"{name}? В такой час? Ну заходи, раз уж живой.",
                        $"{name}? At this hour? Well, come in, since you're still breathing."));
                    lines.Add(Loc.T($"Ночью сюда ходят двое, {name}: пьяницы и герои. Ты из каких?",
                        $"Only two kinds walk in at night, {name}: drunks and heroes. Which are you?"));
                    break;
            }
            return lines;
        }

        private static List<string> Weather()
        {
            var lines = new List<string>();
            // Null-safe chain. When there is no manager or no environment, env is empty and none
            // of the substring checks below or in WeatherDetail match.
            string env = EnvMan.instance?.GetCurrentEnvironment()?.m_name ?? "";

            // WeatherDetail also tests for "Thunder", so a thunder environment contributes two
            // different thunder lines.
            if (env.IndexOf("Thunder", StringComparison.OrdinalIgnoreCase) >= 0)
                lines.Add(Loc.T("Тор опять катает бочки по небу. Пусть катает — мои в погребе.",
                    "Thor's rolling barrels across the sky again. Let him — mine are safe in the cellar."));

            // This reads the environment's wet flag, not the player's Wet status effect; State
            // checks the player's status separately.
            if (EnvMan.IsWet())
            {
                lines.Add(Loc.T("Мокрый, как утопленник. Встань к огню, только не капай мне на стойку.",
                    "Soaked like a drowned rat. Stand by the fire — just don't drip on my counter."));
                lines.Add(Loc.T("Дождь — лучший зазывала. Все дороги ведут под мою крышу.",
                    "Rain's my best crier. Every road leads under my roof."));
            }

            // Any of the three tests is enough. Because the name check is a substring match, a
            // "SnowStorm" environment also gets these lines.
            if (EnvMan.IsCold() || EnvMan.IsFreezing() || env.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                lines.Add(Loc.T("Холод такой, что у тролля нос отвалится. Горячий глёг сам себя не выпьет.",
                    "Cold enough to freeze a troll's nose off. Hot mead won't drink itself."));
                lines.Add(Loc.T("Снег за шиворот набился? Одна горячая кружка — и забудешь.",
                    "Snow down your collar? One hot mug and you'll forget it."));
            }

            // Night here uses the same Hour mapping as the greetings, including the IsNight
            // override.
            if (Hour() == 0)
            {
                lines.Add(Loc.T("Ночью в лесу шуршит всякое. А здесь шуршат только кошельки.",
                    "At night all sorts of things rustle in the woods. In here, only purses rustle."));
                lines.Add(Loc.T("Луна высоко, а ты всё на ногах. Смело это или глупо — ещё посмотрим.",
                    "Moon's high and you're still on your feet. Brave or foolish — we'll see."));
            }

            // Detail lines are appended to the same list. In dry, mild daytime weather with an
            // unmatched name, the list stays empty and Talk drops the Weather topic.
            WeatherDetail(env, lines);

            return lines;
        }

        /// Extra lines keyed on parts of the current environment's name.
        private static void WeatherDetail(string env, List<string> lines)
        {
            // Local function that captures env and does a case-insensitive substring search, so
            // "Snow" also matches "SnowStorm".
            bool Has(string part) => env.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

            if (Has("Thunder")) lines.Add(Loc.T(
                "Слышишь гром? Это Тор опять проиграл в кости и злится.",
                "Hear that thunder? Thor's lost at dice again and he's sulking."));

            // SnowStorm is tested before plain Snow because its name contains "Snow". The else-if
            // keeps the gentle snowfall line out of blizzards.
            if (Has("SnowStorm"))
            {
                lines.Add(Loc.T(
                    "Метель такая, что своих сапог не видно. Никуда не пойдёшь, пока не утихнет. Я сказала.",
                    "A blizzard so thick you can't see your own boots. You're going nowhere till it dies down. I said so."));
                lines.Add(Loc.T(
                    "В такую пургу даже волки просятся под крышу. Не пущу — им нечем платить.",
                    "In a storm like this even the wolves beg to come in. I won't have them — they can't pay."));
            }
            else if (Has("Snow"))
                lines.Add(Loc.T("Снег падает тихо, как монеты в мой кошель. Люблю оба звука.",
                    "Snow falls as softly as coins into my purse. I love both sounds."));

            // Ash takes precedence, so a name containing both "Ash" and "Rain" gets only the ash
            // line.
            if (Has("Ash"))
                lines.Add(Loc.T("Пепел с неба? Где тебя носило — в самом Муспельхейме?",
                    "Ash falling from the sky? Where've you been — Muspelheim itself?"));
            else if (Has("Rain"))
            {
                lines.Add(Loc.T("Дождь стучит по крыше — самая уютная музыка. После звона монет, конечно.",
                    "Rain drumming on the roof — the coziest music there is. After the clink of coins, of course."));
                lines.Add(Loc.T("В дождь все вдруг вспоминают, где таверна. А в вёдро — ни души.",
                    "When it rains, everyone suddenly remembers where the tavern is. Clear skies — not a soul."));
            }

            // Independent of the snow and rain checks, so a misty rainy environment collects lines
            // from both.
            if (Has("Mist") || Has("Fog"))
            {
                lines.Add(Loc.T("Туман такой, что заблудиться можно между стойкой и дверью. Некоторые и блуждают — часами.",
                    "Fog so thick you could get lost between the counter and the door. Some do — for hours."));
                lines.Add(Loc.T("В тумане кто-то ходит. То ли грейдварф, то ли мой старый ухажёр. Пахнут одинаково.",
                    "Something's walking about in the mist. A greydwarf, or one of my old suitors. They smell the same."));
            }

            // Clear-sky lines need both a name match and the night band from Hour.
            if (Has("Clear") && Hour() == 0)
            {
                lines.Add(Loc.T("Ночь ясная, звёзд — больше, чем гвоздей в моей стойке. Загадай желание. Только не бесплатную выпивку.",
                    "Clear night — more stars than nails in my counter. Make a wish. Just not for free drinks."));
                lines.Add(Loc.T("Глянь на небо. Говорят, звёзды — искры из кузни Одина. По-моему, дыры в его плаще.",
                    "Look at that sky. They say the stars are sparks from Odin's forge. I say they're holes in his cloak."));
            }
        }

        /// <summary>
        /// Each event source is checked on its own and appends its own lines. Several simultaneous
        /// events stack, which raises their share within the News topic but not its weight in Talk.
        /// </summary>
        private static List<string> News()
        {
            var lines = new List<string>();

            if (Tavern.CelebrationActive)
            {
                lines.Add(Loc.T("Праздник! Сегодня наливаю щедро, а считаю потом.",
                    "A celebration! I pour generously tonight and count later."));
                lines.Add(Loc.T("Вот это победа! Пейте, пойте, только стол не ломайте — он мне дорог.",
                    "Now that's a victory! Drink, sing — just don't break the table, I'm fond of it."));
                lines.Add(Loc.T("Слышишь? Весь Мидгард пьёт за вас. Ну, по крайней мере, моя таверна.",
                    "Hear that? All of Midgard drinks to you. Well — my tavern does, at least."));
                lines.Add(Loc.T("Сегодня за победу пьют даже мыши в погребе. Сама видела.",
                    "Tonight even the mice in the cellar drink to the victory. I saw them myself."));
                lines.Add(Loc.T("В праздник пир длится вдвое дольше. Не теряй времени — за стол!",
                    "In a celebration a feast lasts twice as long. Don't waste it — to the table!"));
                lines.Add(Loc.T("Праздник — значит, вчерашний пир не в счёт. Садись ещё раз, я разрешаю.",
                    "It's a celebration, so yesterday's feast doesn't count. Sit down for another — I allow it."));
            }

            // Moon lines appear only while the feature is enabled in the config. Phases other than
            // Announced and Risen add nothing.
            if (PackConfig.BloodMoonEnabled.Value)
            {
                MoonPhase phase = BloodMoonNet.ClientPhase;
                if (phase == MoonPhase.Announced)
                {
                    lines.Add(Loc.T("Говорят, к ночи луна нальётся кровью. Допивай засветло, герой.",
                        "They say the moon turns red tonight. Drink up while it's light, hero."));
                    lines.Add(Loc.T("Кровавая луна на подходе. Я прячу хорошие кружки, а ты спрячь голову.",
                        "Blood moon's coming. I'm hiding the good tankards — you hide your head."));
                }
                else if (phase == MoonPhase.Risen)
                {
                    lines.Add(Loc.T("Слышишь, как воют? Луна красная. Дверь держи закрытой, а топор — под рукой.",
                        "Hear them howl? The moon's red. Keep the door shut and your axe close."));
                    lines.Add(Loc.T("В такую ночь даже мой эль трезвеет. Иди покажи им, чья это земля.",
                        "On a night like this even my ale sobers up. Go show them whose land this is."));
                }
            }

            // A null client view means there is no raid to mention. Phases not named in the switch
            // fall through and add no line.
            InvasionNet.ClientView raid = InvasionNet.Client;
            if (raid != null)
            {
                string n = raid.Name;
                // Marching, Halfway and AtBase share a single "at the door" line; only Announced
                // and Fighting get their own wording.
                switch (raid.Phase)
                {
                    case InvasionPhase.Announced:
                        lines.Add(Loc.T($"К нам идёт отряд — {n}. Первая кружка тому, кто вернётся с трофеем.",
                            $"A warband's on its way — {n}. First round's on me for whoever brings back a trophy."));
                        break;
                    case InvasionPhase.Marching:
                    case InvasionPhase.Halfway:
                    case InvasionPhase.AtBase:
                        lines.Add(Loc.T($"{n} уже у порога. Пиво подождёт — бочки я заперла.",
                            $"{n} at the door. The beer can wait — I've locked the barrels."));
                        break;
                    case InvasionPhase.Fighting:
                        lines.Add(Loc.T("Ты что тут забыл? Там бой! Кружку получишь, когда вернёшься.",
                            "What are you doing in here? There's a fight out there! You'll get your mug when you come back."));
                        break;
                }
            }

            // The type pattern matches only a non-null string, so a missing minimap or no legend
            // pin adds nothing.
            if (RoamingLegend() is string legend)
            {
                lines.Add(Loc.T($"Говорят, в округе бродит {legend}. Убьёшь — неделю пьёшь бесплатно. Может, две.",
                    $"Word is {legend} is roaming about. Kill it and you drink free for a week. Maybe two."));
                lines.Add(Loc.T($"Скальды уже поют о звере по имени {legend}. Пока — о том, скольких ваших он съел.",
                    $"The skalds are already singing about {legend}. So far, about how many of you it's eaten."));
            }

            // An active trading caravan takes precedence. The "due soon" line appears only when
            // the caravan is not trading and its phase is Announced.
            CaravanNet.State caravan = CaravanNet.ClientState;
            if (caravan != null && caravan.Trading)
            {
                lines.Add(Loc.T("Караван у ворот! Торговцы пьют много, а платят ещё больше. Обожаю караваны.",
                    "The caravan's at the gate! Merchants drink a lot and pay even more. I love caravans."));
                lines.Add(Loc.T("Пока караван здесь, держи кошель поближе. Я про торговцев, не про себя. Почти.",
                    "While the caravan's here, keep your purse close. I mean the merchants, not me. Mostly."));
            }
            else if (caravan != null && caravan.Phase == CaravanPhase.Announced)
                lines.Add(Loc.T("Скоро будет караван. Пойду натру кружки — торговцы любят, когда блестит.",
                    "The caravan's due soon. I'll polish the mugs — merchants like things shiny."));

            return lines;
        }

        /// A roaming legend shows on the map as an event-area pin named "Legend: ...".
        private static string RoamingLegend()
        {
            // No map means no pins to scan, which is treated as no legend.
            if (Minimap.instance == null) return null;

            // The prefix is localized, so a pin only matches if its name uses the prefix for the
            // current language. The returned text is whatever follows the prefix.
            string needle = Loc.T("Легенда: ", "Legend: ");
            foreach (Minimap.PinData pin in Minimap.instance.m_pins)
            {
                // Only event-area pins with a name are considered; others are skipped without
                // failing.
                if (pin == null || pin.m_type != Minimap.PinType.EventArea || pin.m_name == null) continue;
                // The first matching pin in list order wins; later legend pins are ignored.
                if (pin.m_name.StartsWith(needle))
                    return pin.m_name.Substring(needle.Length);
            }
            return null;
        }

        /// <summary>
        /// Tiers by drunkenness: 5 or more, 3 to 4, 1 to 2, and everything below 1. Every tier
        /// returns at least one line, so the Drink topic is never dropped from Talk.
        /// </summary>
        private static List<string> Drink()
        {
            int d = Tavern.LocalDrunkenness;
            if (d >= 5)
                return new List<string>
                {
                    Loc.T("Тебе хватит.", "You've had enough."),
                    Loc.T("Нет, не ещё одну. Воды. И сядь, пока пол не обиделся.",
                        "No, not another. Water. And sit down before the floor takes offence."),
                    Loc.T("Если видишь двух Сигрун — настоящая справа. Наверное.",
                        "If you see two of me, the real one's on the right. Probably."),
                };
            // Reached only below 5, so this tier covers 3 and 4.
            if (d >= 3)
                return new List<string>
                {
                    Loc.T("Ты здороваешься со мной уже третий раз. Я польщена.",
                        "That's the third time you've said hello. I'm flattered."),
                    Loc.T("Осторожней с лавкой: она тут стоит дольше, чем ты сегодня простоишь.",
                        "Careful with that bench. It's been standing longer than you will tonight."),
                };
            // Covers 1 and 2. Zero or a negative value falls to the single sober line.
            if (d >= 1)
                return new List<string>
                {
                    Loc.T("Щёки порозовели — значит, эль хороший. Ещё одну?",
                        "Rosy cheeks — the ale's doing its job. Another?"),
                    Loc.T("Вот теперь похож на викинга, а не на мокрую курицу.",
                        "Now you look like a Viking, not a wet hen."),
                };
            return new List<string> { Loc.T("Трезвый в таверне? Подозрительно.", "Sober in a tavern? Suspicious.") };
        }

        /// <summary>
        /// The tier depends only on level: below 2 and exactly 2 each give one line, and 3 or more
        /// gives five feast hints. Talk passes an empty list instead while a celebration runs.
        /// </summary>
        private static List<string> Invitations(int level)
        {
            if (level < 2)
                return new List<string> { Loc.T("Одной стойкой сыт не будешь. Поставь рядом бочку — и я сварю что покрепче.",
                    "A counter alone won't get you far. Set a barrel beside it and I'll brew something stronger.") };
            if (level < 3)
                return new List<string> { Loc.T("Сложи очаг с вертелом — и тут будут пиры, о которых споют скальды.",
                    "Build a spit hearth and there'll be feasts the skalds sing about.") };

            return new List<string>
            {
                Loc.T("Накрой длинный стол, позови друзей и подними кубок — пир лечит лучше любой знахарки.",
                    "Lay the long table, call your friends and raise a cup — a feast heals better than any herb-woman."),
                Loc.T("Три разных блюда, двое друзей и медовуха в руке — вот и весь рецепт пира.",
                    "Three different dishes, two friends and a mead in hand — that's the whole recipe for a feast."),
                Loc.T("Пустой стол — грустный стол. Принеси что-нибудь, кроме оправданий.",
                    "An empty table is a sad table. Bring something other than excuses."),
                Loc.T("Поднимай кубок, когда все сядут: за столом тосты слышнее, и сыр никто не уронит.",
                    "Raise your cup once everyone's seated — toasts carry better at the table, and nobody drops the cheese."),
                Loc.T("Пир — раз в день, милый. Боги любят порядок. И я тоже.",
                    "One feast a day, dear. The gods like order. So do I."),
            };
        }

        /// Things she notices about HOW someone is, right now.
        private static List<string> State()
        {
            // No player, or a dead one, yields an empty list, so Greeting skips its state chance
            // and Talk drops the State topic.
            var lines = new List<string>();
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return lines;

            SEMan se = p.GetSEMan();

            // This is the player's own status effect, independent of the environment flags Weather
            // reads.
            if (se.HaveStatusEffect(SEMan.s_statusEffectWet))
            {
                lines.Add(Loc.T("С тебя течёт, как с моржа. К огню — и не вздумай отряхиваться!",
                    "You're dripping like a walrus. Over to the fire — and don't you dare shake yourself off!"));
                lines.Add(Loc.T("Мокрый викинг — грустный викинг. Сушись, а я налью.",
                    "A wet Viking is a sad Viking. Dry off, I'll pour."));
            }
            // Either cold or freezing triggers the same pair of lines, and they are added only
            // once even when both effects are present.
            if (se.HaveStatusEffect(SEMan.s_statusEffectCold) || se.HaveStatusEffect(SEMan.s_statusEffectFreezing))
            {
                lines.Add(Loc.T("Губы синие, зубы стучат. Садись к очагу, пока не стал сосулькой.",
                    "Blue lips, chattering teeth. Sit by the hearth before you turn into an icicle."));
                lines.Add(Loc.T("Ты так замёрз, что даже мой взгляд теплее. А он, поверь, не самый тёплый.",
                    "You're so frozen even my glare is warmer. And trust me, it isn't very warm."));
            }

            // A fraction of maximum health; for example, 25 of 100 gives 0.25 and triggers the
            // lines, while 30 of 100 does not.
            if (p.GetHealthPercentage() < 0.3f)
            {
                lines.Add(Loc.T("Ты едва стоишь. Сначала к знахарке, потом ко мне — именно в таком порядке.",
                    "You're barely standing. The healer first, then me — in that order."));
                lines.Add(Loc.T("Кто тебя так отделал? Сядь, поешь. Помрёшь на пороге — мне потом пол мыть.",
                    "Who gave you that beating? Sit, eat. Die on my doorstep and I'm the one mopping."));
            }
            // Encumbrance is whatever the player reports for its current carry weight.
            if (p.IsEncumbered())
            {
                lines.Add(Loc.T("Ты что, весь лес на себе притащил? Сгружай, пока спина цела.",
                    "Carrying the whole forest on your back? Put it down while your spine's still in one piece."));
                lines.Add(Loc.T("Идёшь, как вьючный бык. Для этого, милый, сундуки придумали.",
                    "You walk like a pack ox. That's what chests are for, dear."));
            }
            // Both the chest and leg slots must be empty; missing just one piece does not count.
            if (p.m_chestItem == null && p.m_legItem == null)
            {
                lines.Add(Loc.T("Без доспехов? Смело. Или ты их в кости проиграл?",
                    "No armour? Bold. Or did you lose it at dice?"));
                lines.Add(Loc.T("Полуголый викинг в моей таверне… Хоть рубаху надень, тут приличные люди пьют. Иногда.",
                    "A half-naked Viking in my tavern… Put a shirt on, at least — decent folk drink here. Sometimes."));
            }

            // The item list is fetched once and shared by the mead, fish and trophy checks below.
            var inv = p.GetInventory().GetAllItems();

            // The predicate is the tavern's own mead test passed as a method group; any single
            // matching item is enough.
            if (inv.Any(Tavern.IsTavernMead))
                lines.Add(Loc.T("Вижу, моя медовуха при тебе. Только не пей в одиночку — она для тостов.",
                    "I see you've got my mead on you. Don't drink it alone — it's meant for toasts."));

            // Matches on the shared item type, so any fish item counts regardless of its name.
            if (inv.Any(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish))
                lines.Add(Loc.T("От тебя пахнет рыбой. Улов — на кухню, а тебе — кружку.",
                    "You smell of fish. The catch goes to the kitchen, a mug goes to you."));

            // Brag about a boss trophy in the bag.
            ItemDrop.ItemData trophy = inv.FirstOrDefault(i =>
                i.m_dropPrefab != null && BossTrophies.Contains(i.m_dropPrefab.name));
            // Only the first boss trophy in inventory order is named. Items without a drop prefab
            // were skipped by the predicate.
            if (trophy != null)
            {
                // The shared name is a localization token, turned here into display text for the
                // current language.
                string tname = Localization.instance.Localize(trophy.m_shared.m_name);
                lines.Add(Loc.T($"Это что, {tname}? Повесь над стойкой — будет чем хвастаться перед торговцами.",
                    $"Is that {tname}? Hang it over the counter — something to brag about to the merchants."));
                lines.Add(Loc.T("Трофей с самого вожака! Сегодня ты пьёшь первым. И, так уж и быть, со скидкой.",
                    "A trophy off the boss himself! You drink first tonight. And fine — at a discount."));
            }

            return lines;
        }

        /// A lifetime stat of the local profile, rounded down; 0 when unavailable.
        private static int Stat(PlayerStatType type)
        {
            // Reads the first entry of the profile's stats array. With no game, no profile or no
            // stats entry, every stat reads as 0, which keeps the Stats topic empty.
            var prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (prof?.m_playerStats == null || prof.m_playerStats.Length == 0 || prof.m_playerStats[0] == null)
                return 0;
            // Stats are stored as floats and floored for speech, so 7.9 reads as 7. A missing key
            // also gives 0.
            return prof.m_playerStats[0].m_stats.TryGetValue(type, out float v) ? Mathf.FloorToInt(v) : 0;
        }

        /// <summary>
        /// Each stat has its own threshold, and only stats at or above it add lines. A new
        /// character usually gets an empty list, which Talk then drops.
        /// </summary>
        private static List<string> Stats()
        {
            var lines = new List<string>();

            int deaths = Stat(PlayerStatType.Deaths);
            // At 5 or more deaths the count is spoken as is; for example, 12 becomes "That's 12
            // times".
            if (deaths >= 5)
            {
                lines.Add(Loc.T($"Опять пешком из Вальхаллы? {deaths}-й раз, я считаю.",
                    $"Walked back from Valhalla again? That's {deaths} times — I keep count."));
                lines.Add(Loc.T($"Смертей на твоём счету — {deaths}, а всё туда же, геройствовать. Валькирии тебя уже по имени знают.",
                    $"{deaths} deaths and still playing the hero. The Valkyries know you by name by now."));
            }

            // Counts only last-hit kills, and needs at least 100 before it is mentioned.
            int kills = Stat(PlayerStatType.EnemyKillsLastHits);
            if (kills >= 100)
            {
                lines.Add(Loc.T($"Убитых тварей на твоём счету — {kills}. Скальдам придётся петь до утра.",
                    $"{kills} beasts slain by your hand. The skalds will be singing till dawn."));
                lines.Add(Loc.T($"Спорить с тобой опасно: пробовали уже {kills} врагов. Пробовали.",
                    $"Arguing with you looks risky. {kills} enemies tried. Past tense."));
            }

            // Build count threshold of 300 placed pieces.
            int builds = Stat(PlayerStatType.Builds);
            if (builds >= 300)
            {
                lines.Add(Loc.T($"Построено тобой — {builds}. И ни одной таверны лучше моей. Не расстраивайся, никто не смог.",
                    $"{builds} pieces built, and not one tavern better than mine. Don't fret — nobody's managed."));
                lines.Add(Loc.T($"Брёвен да досок ты поставил — {builds}. А дверь за собой закрывать так и не научился.",
                    $"You've put up {builds} beams and boards. Still haven't learned to shut a door behind you, though."));
            }

            // Tree threshold of 50 felled.
            int trees = Stat(PlayerStatType.Tree);
            if (trees >= 50)
            {
                lines.Add(Loc.T($"Деревьев повалено — {trees}. Лес тебя боится больше, чем троллей.",
                    $"{trees} trees felled. The forest fears you more than it fears trolls."));
                lines.Add(Loc.T($"Уже {trees}-е дерево срубил, а щепки всё ещё в бороде.",
                    $"That's tree number {trees} you've felled, and still splinters in your beard."));
            }

            // Crafting threshold of 50 items made.
            int crafted = Stat(PlayerStatType.Crafts);
            if (crafted >= 50)
            {
                lines.Add(Loc.T($"Своими руками сделано — {crafted}. И ни одной кружки мне в подарок.",
                    $"{crafted} things made with your own hands, and not one mug for me."));
                lines.Add(Loc.T($"Вещей ты смастерил — {crafted}. Может, и скамью мне починишь?",
                    $"You've made {crafted} things already. Fancy fixing my bench?"));
            }

            // Jumps need 2000 to be worth a remark, and add only one line.
            int jumps = Stat(PlayerStatType.Jumps);
            if (jumps >= 2000)
                lines.Add(Loc.T($"Прыжков — {jumps}! Ты воин или кузнечик?",
                    $"{jumps} jumps! Are you a warrior or a grasshopper?"));

            // Fall deaths need at least 2, so a single fatal fall stays unmentioned.
            int falls = Stat(PlayerStatType.DeathByFall);
            if (falls >= 2)
                lines.Add(Loc.T($"Разбивался насмерть уже {falls}-й раз? Лестницы, милый, не зря придумали.",
                    $"Fallen to your death {falls} times? Ladders were invented for a reason, dear."));

            // Drowning deaths likewise need at least 2 before the joke appears.
            int drowns = Stat(PlayerStatType.DeathByDrowning);
            if (drowns >= 2)
                lines.Add(Loc.T($"Тонешь уже в {drowns}-й раз — зато всегда чистый.",
                    $"Drowned {drowns} times now — but always freshly washed."));

            return lines;
        }

        /// Her meads matched to the biome the player is standing in right now.
        private static List<string> MeadAdvice()
        {
            // Without a local player there is no biome to read, so the list stays empty.
            Player p = Player.m_localPlayer;
            var lines = new List<string>();
            if (p == null) return lines;

            // One line per listed biome. Any biome value not matched by a case yields an empty
            // list, which Talk then drops.
            switch (p.GetCurrentBiome())
            {
                case Heightmap.Biome.Meadows:
                    lines.Add(Loc.T("На лугах тихо, но дальше — Чёрный лес. Возьми лесную брагу: лишняя ноша спине не помешает.",
                        "The Meadows are quiet, but the Black Forest comes next. Take a forest braggot — a bit more load never hurt a back."));
                    break;
                case Heightmap.Biome.BlackForest:
                    lines.Add(Loc.T("Таскать руду из Чёрного леса — спину сорвать. Лесная брага — и спина скажет спасибо.",
                        "Hauling ore out of the Black Forest breaks backs. A forest braggot — and yours will thank you."));
                    break;
                case Heightmap.Biome.Swamp:
                    lines.Add(Loc.T("Болото кусает, режет и травит. Болотный грог — и раны затягиваются быстрее. Проверено на мне.",
                        "The swamp bites, cuts and poisons. A bog grog closes wounds faster — tested on myself."));
                    break;
                case Heightmap.Biome.Mountain:
                    lines.Add(Loc.T("Собрался в горы? Горный глёг — и холод не страшен. Мороз — страшен, не путай.",
                        "Off to the mountains? A mountain glögg and the cold won't touch you. The freezing will — don't mix them up."));
                    break;
                case Heightmap.Biome.Plains:
                    lines.Add(Loc.T("На равнинах фулинги бьют больно. Ячменное пиво — и ты ударишь больнее.",
                        "Fulings hit hard on the Plains. A barley beer and you'll hit harder."));
                    break;
                case Heightmap.Biome.Mistlands:
                    lines.Add(Loc.T("В Туманных землях без эйтра никуда. Туманный мёд — и колдуй себе на здоровье.",
                        "No getting by in the Mistlands without eitr. A mist mead — and cast away to your heart's content."));
                    break;
                case Heightmap.Biome.AshLands:
                    lines.Add(Loc.T("В Пепельных землях выносливость горит быстрее дерева. Пепельная настойка — и меч станет легче.",
                        "In the Ashlands stamina burns faster than wood. An ash tincture — and your sword gets lighter."));
                    break;
                case Heightmap.Biome.DeepNorth:
                    lines.Add(Loc.T("Далёкий Север не прощает усталости. Северный бреннивин — крепкий, как мой кулак.",
                        "The Deep North never forgives a tired arm. A northern brennivin — as strong as my fist."));
                    break;
                case Heightmap.Biome.Ocean:
                    lines.Add(Loc.T("В море собрался? Медовый эль — выносливость быстрее вернётся, если придётся плыть. А придётся.",
                        "Heading out to sea? A honey ale — your stamina comes back faster when you have to swim. And you will."));
                    break;
            }
            return lines;
        }

        /// <summary>
        /// Nine fixed backstory lines, always available, so the Herself topic is never dropped from
        /// Talk.
        /// </summary>
        private static List<string> Herself()
        {
            return new List<string>
            {
                Loc.T("Я приплыла сюда с мужем на ладье, что текла, как решето. Ладья утонула сразу, муж — позже. А я осталась.",
                    "I came here with my husband on a longship that leaked like a sieve. The ship sank at once, he went later. I stayed."),
                Loc.T("Видишь топор над стойкой? Мужнин. Я им не дерусь — я им напоминаю о долгах.",
                    "See the axe over the counter? My husband's. I don't fight with it — I use it to remind folk of their debts."),
                Loc.T("Мой Бьёрн был лучшим воином на побережье и худшим пивоваром. Теперь варю я — за двоих.",
                    "My Björn was the best warrior on the coast and the worst brewer. Now I brew — for the both of us."),
                Loc.T("Халдор? Торгаш с мешком и улыбкой. Цены грабительские, а пива не продаёт вовсе. Никудышный из него соперник.",
                    "Haldor? A peddler with a sack and a grin. Robber's prices, and he doesn't even sell beer. Useless as a rival."),
                Loc.T("Как я попала в Вальхейм? Умерла, наверное. Но если это загробный мир, почему я до сих пор плачу за мёд?",
                    "How did I end up in Valheim? Died, I suppose. But if this is the afterlife, why am I still paying for honey?"),
                Loc.T("«Сигрун» значит «тайна победы». Тайна в том, как я вас всех терплю.",
                    "\"Sigrun\" means \"secret of victory\". The secret is how I put up with the lot of you."),
                Loc.T("Не смотри так. Да, когда-то я была валькирией. Нет, не скажу, почему ушла. Ладно: платили плохо.",
                    "Don't look at me like that. Yes, I was a Valkyrie once. No, I won't say why I left. Fine — the pay was rotten."),
                Loc.T("Один ворон всё садится мне на крышу и поучает. Я ему сказала: не берёшь кружку — не занимай место.",
                    "There's a raven that keeps landing on my roof to lecture me. I told him: no mug, no seat."),
                Loc.T("Ни сына, ни дочери. Зато полсотни таких, как ты, — кормлю и отпаиваю. Считай, большая семья.",
                    "No son, no daughter. Just half a hundred of your sort to feed and sober up. Call it a big family."),
            };
        }

        /// <summary>
        /// Six fixed lines in a new list per call. This is also Talk's fallback, which relies on it
        /// never being empty.
        /// </summary>
        private static List<string> Chatter() => new List<string>
        {
            Loc.T("Я слышу всё, что говорят у этой стойки. И помню. Особенно долги.",
                "I hear everything said at this counter. And I remember. Especially debts."),
            Loc.T("Эль я варю по бабкиному рецепту. Правда, бабка до ста не дожила.",
                "My ale's brewed to my grandmother's recipe. Granted, she didn't make it to a hundred."),
            Loc.T("Кто платит — тот пьёт. Кто не платит — моет кружки.",
                "Those who pay, drink. Those who don't, wash the mugs."),
            Loc.T("Хочешь совет? Не спорь с трактирщицей. Хочешь второй? Смотри первый.",
                "Want some advice? Never argue with the innkeeper. Want more? See the first."),
            Loc.T("Сломать в таверне можно всё, кроме моего терпения. Не проверяй.",
                "You can break anything in this tavern except my patience. Don't test it."),
            Loc.T("Один рыжий ярл обещал на мне жениться, если налью в долг. До сих пор жду — и ярла, и долг.",
                "A red-bearded jarl once swore he'd marry me if I poured on credit. I'm still waiting — for both."),
        };

        // Boss trophy prefab names.
        private static readonly string[] BossTrophies =
        {
            "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen",
            "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader",
        };
    }
}
