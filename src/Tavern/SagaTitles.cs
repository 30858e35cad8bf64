/*
 * Holds the fixed catalogue of titles and the rules for which ones a player has earned and which
 * one they show. A player's progress is an int array indexed by SagaStat, and a title is earned
 * once the slot for its stat reaches its Need. Count reads a slot, Has compares it with Need, and
 * Earned filters All through Has. Worn builds on these to turn a stored choice into the title
 * actually shown, falling back to the highest Rarity earned. StatName supplies the label for each
 * counter.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValdeTra.Tavern
{
    /// <summary>
    /// Titles you earn by what the crew does, and what you do with them. The title you
    /// wear is a choice; many carry a small passive perk, which is what makes wearing
    /// one of them a decision rather than decoration.
    ///
    /// Every title has a rarity, and each one counts against a single shared stat.
    /// </summary>
    internal static class SagaTitles
    {
        /// <summary>Distinct shared counters the titles count against. Enough room to grow.</summary>
        internal const int StatCount = 16;

        /// <summary>Show the rarest title earned. The default.</summary>
        internal const string Auto = "";

        /// <summary>Show no title.</summary>
        internal const string None = "-";

        /// <summary>
        /// Searches All in order with exact string equality, so the first entry with a matching Id
        /// wins. An unknown id gives null, and so does a null or empty one, which never reaches the
        /// search.
        /// </summary>
        internal static SagaTitle Get(string id)
        {
            return string.IsNullOrEmpty(id) ? null : All.FirstOrDefault(t => t.Id == id);
        }

        internal static int Count(int[] counts, SagaStat stat)
        {
            // Reads a missing counter as zero instead of failing. A null array, or one too short
            // to reach the stat's index, reports 0, so every title on that stat stays unearned.
            return counts == null || (int)stat >= counts.Length ? 0 : counts[(int)stat];
        }

        internal static bool Has(int[] counts, SagaTitle title)
        {
            // A count equal to Need already earns the title. For example, a Legends count of 3
            // earns legend_hunter (Need 1) and legend_slayer (Need 3), but not legend_bane (Need
            // 10).
            return Count(counts, title.Stat) >= title.Need;
        }

        /// <summary>
        /// Every title the counts support, in the order they are listed.
        /// </summary>
        internal static IEnumerable<SagaTitle> Earned(int[] counts)
        {
            // The result is a deferred LINQ query, so each enumeration reads the array again and
            // reflects its current values. Titles come out in the order of All, not sorted by
            // rarity.
            return All.Where(t => Has(counts, t));
        }

        /// <summary>
        /// The title actually worn: the chosen one if the count still supports it,
        /// otherwise the rarest one that does.
        /// </summary>
        internal static SagaTitle Worn(string choice, int[] counts)
        {
            // None hides any title whatever the counts hold, and is checked before the choice is
            // looked up.
            if (choice == None) return null;
            SagaTitle chosen = Get(choice);
            // A chosen title is kept only while its count still reaches Need. An unknown id, or a
            // choice the counts no longer support, is passed over without being cleared, so it
            // comes back into use if the count rises again.
            if (chosen != null && Has(counts, chosen)) return chosen;
            // Fallback to the rarest earned title. With Legends at 3 and Feasts at 20, the earned
            // titles are legend_hunter 30, legend_slayer 65, feast_soul 20 and feast_lord 70, so
            // feast_lord is shown. OrderByDescending is stable, so on equal Rarity the entry
            // listed earlier in All wins; legend_hunter beats firstcup at 30. With nothing earned
            // the result is null.
            return Earned(counts).OrderByDescending(t => t.Rarity).FirstOrDefault();
        }

        internal static string StatName(SagaStat stat)
        {
            switch (stat)
            {
                case SagaStat.Legends: return Loc.T("Легенд одолено", "Legends slain");
                case SagaStat.Raids: return Loc.T("Набегов отбито", "Raids repelled");
                case SagaStat.Bosses: return Loc.T("Боссов повержено", "Bosses felled");
                case SagaStat.Feasts: return Loc.T("Пиров", "Feasts");
                case SagaStat.Meads: return Loc.T("Медовух таверны выпито", "Tavern meads drunk");
                case SagaStat.BloodMoons: return Loc.T("Кровавых лун пережито", "Blood moons survived");
                case SagaStat.Contracts: return Loc.T("Контрактов выполнено", "Contracts completed");
                case SagaStat.Blessings: return Loc.T("Благословений получено", "Blessings received");
                case SagaStat.Trades: return Loc.T("Сделок с караваном", "Caravan trades");
                case SagaStat.NightKills: return Loc.T("Убито под кровавой луной", "Kills under the blood moon");
                case SagaStat.Toasts: return Loc.T("Тостов начато", "Toasts started");
                case SagaStat.MeadKinds: return Loc.T("Медовух перепробовано", "Meads tasted");
                case SagaStat.Hangovers: return Loc.T("Похмелий", "Hangovers");
                case SagaStat.Builds: return Loc.T("Деталей построено", "Pieces built");
                case SagaStat.Trees: return Loc.T("Деревьев срублено", "Trees felled");
                // The default branch labels Deaths, and it also labels any SagaStat value not
                // named in the cases above.
                default: return Loc.T("Смертей", "Deaths");
            }
        }

        /// <summary>
        /// The order of this array is the order Earned returns, and it breaks rarity ties in Worn.
        /// Ids must stay unique, because Get returns only the first match. Tiered titles share one
        /// stat, with Need and Rarity both rising: the Legends tiers are 1, 3 and 10 at rarities
        /// 30, 65 and 100. Name, How and Perk are lambdas, so their text is produced on every call
        /// instead of being fixed at startup. Six entries set no Perk at all: board1, firstcup,
        /// connoisseur, hungover, builder1 and deathless. Code that reads Perk must therefore allow
        /// for it being unset.
        /// </summary>
        internal static readonly SagaTitle[] All =
        {
            new SagaTitle { Id = "legend_hunter", Stat = SagaStat.Legends, Need = 1, Rarity = 30,
                Name = () => Loc.T("Охотник на легенды", "Legend Hunter"),
                How = () => Loc.T("Быть среди победителей легенды", "Be among the victors over a legend"),
                Perk = () => Loc.T("Носящему: +3% урона по легендам", "When worn: +3% damage to legends") },
            new SagaTitle { Id = "legend_slayer", Stat = SagaStat.Legends, Need = 3, Rarity = 65,
                Name = () => Loc.T("Убийца легенд", "Legendslayer"),
                How = () => Loc.T("Одолеть 3 легенды", "Slay 3 legends"),
                Perk = () => Loc.T("Носящему: +5% урона по легендам", "When worn: +5% damage to legends") },
            new SagaTitle { Id = "legend_bane", Stat = SagaStat.Legends, Need = 10, Rarity = 100,
                Name = () => Loc.T("Гроза легенд", "Bane of Legends"),
                How = () => Loc.T("Одолеть 10 легенд", "Slay 10 legends"),
                Perk = () => Loc.T("Носящему: +8% урона по легендам", "When worn: +8% damage to legends") },
            new SagaTitle { Id = "hearth_defender", Stat = SagaStat.Raids, Need = 3, Rarity = 40,
                Name = () => Loc.T("Защитник очага", "Hearth Defender"),
                How = () => Loc.T("Отбить 3 набега (биться или стоять рядом)", "Repel 3 raids (fight or stand by)"),
                Perk = () => Loc.T("Носящему: +3% урона по налётчикам", "When worn: +3% damage to raiders") },
            new SagaTitle { Id = "shield_wall", Stat = SagaStat.Raids, Need = 10, Rarity = 85,
                Name = () => Loc.T("Стена щитов", "Shield Wall"),
                How = () => Loc.T("Отбить 10 набегов", "Repel 10 raids"),
                Perk = () => Loc.T("Носящему: +6% урона по налётчикам", "When worn: +6% damage to raiders") },
            new SagaTitle { Id = "godbreaker", Stat = SagaStat.Bosses, Need = 5, Rarity = 90,
                Name = () => Loc.T("Сокрушитель богов", "Godbreaker"),
                How = () => Loc.T("Быть рядом при победе над 5 боссами", "Be there when 5 bosses fall"),
                Perk = () => Loc.T("Носящему: +3% урона по боссам", "When worn: +3% damage to bosses") },
            new SagaTitle { Id = "feast_soul", Stat = SagaStat.Feasts, Need = 5, Rarity = 20,
                Name = () => Loc.T("Душа пира", "Soul of the Feast"),
                How = () => Loc.T("Побывать на 5 пирах", "Join 5 feasts"),
                Perk = () => Loc.T("Носящему: пир длится на 5% дольше", "When worn: feasts last 5% longer") },
            new SagaTitle { Id = "feast_lord", Stat = SagaStat.Feasts, Need = 20, Rarity = 70,
                Name = () => Loc.T("Хозяин пиров", "Lord of Feasts"),
                How = () => Loc.T("Побывать на 20 пирах", "Join 20 feasts"),
                Perk = () => Loc.T("Носящему: пир длится на 10% дольше", "When worn: feasts last 10% longer") },
            new SagaTitle { Id = "bottomless", Stat = SagaStat.Meads, Need = 30, Rarity = 45,
                Name = () => Loc.T("Бездонная глотка", "Bottomless Gullet"),
                How = () => Loc.T("Выпить 30 медовух таверны", "Drink 30 tavern meads"),
                Perk = () => Loc.T("Носящему: хмель спадает в 1,5 раза быстрее, похмелье вдвое короче",
                    "When worn: drunkenness wears off 1.5× faster, hangovers last half as long") },
            new SagaTitle { Id = "blood_moon", Stat = SagaStat.BloodMoons, Need = 3, Rarity = 55,
                Name = () => Loc.T("Дитя кровавой луны", "Child of the Blood Moon"),
                How = () => Loc.T("Встретить рассвет после 3 кровавых лун, будучи в игре", "Be in the game at dawn after 3 blood moons"),
                Perk = () => Loc.T("Носящему: 5% шанс лишней добычи с убитых под кровавой луной",
                    "When worn: 5% chance of an extra drop from kills under the blood moon") },
            new SagaTitle { Id = "board1", Stat = SagaStat.Contracts, Need = 25, Rarity = 35,
                Name = () => Loc.T("Наёмник доски", "Board Hireling"),
                How = () => Loc.T("Выполнить 25 контрактов (общие считаются каждому участнику)", "Complete 25 contracts (shared ones count for every contributor)") },
            new SagaTitle { Id = "board2", Stat = SagaStat.Contracts, Need = 100, Rarity = 80,
                Name = () => Loc.T("Гордость доски", "Pride of the Board"),
                How = () => Loc.T("Выполнить 100 контрактов", "Complete 100 contracts"),
                Perk = () => Loc.T("Носящему: +5% монет в наградах за контракты", "When worn: +5% coins from contract rewards") },
            new SagaTitle { Id = "godsfavour", Stat = SagaStat.Blessings, Need = 10, Rarity = 60,
                Name = () => Loc.T("Любимец богов", "Favoured of the Gods"),
                How = () => Loc.T("Получить 10 благословений алтаря, будучи в игре", "Be in the game for 10 blessings of the altar"),
                Perk = () => Loc.T("Носящему: благословения длятся на 8% дольше", "When worn: blessings last 8% longer") },
            new SagaTitle { Id = "caravanfriend", Stat = SagaStat.Trades, Need = 20, Rarity = 50,
                Name = () => Loc.T("Друг каравана", "Friend of the Caravan"),
                How = () => Loc.T("Совершить 20 сделок с караваном", "Make 20 trades with the caravan"),
                Perk = () => Loc.T("Носящему: цены каравана на 5% выгоднее (часть монет возвращается при покупке, надбавка при продаже)",
                    "When worn: caravan prices 5% better (some coins back when buying, extra when selling)") },
            new SagaTitle { Id = "nighthunter", Stat = SagaStat.NightKills, Need = 50, Rarity = 75,
                Name = () => Loc.T("Охотник на ночь", "Night Hunter"),
                How = () => Loc.T("Убить 50 существ под взошедшей кровавой луной", "Kill 50 creatures under a risen blood moon"),
                Perk = () => Loc.T("Носящему: +3% урона ночью", "When worn: +3% damage at night") },
            new SagaTitle { Id = "firstcup", Stat = SagaStat.Toasts, Need = 10, Rarity = 30,
                Name = () => Loc.T("Первым у стола", "First to the Table"),
                How = () => Loc.T("Первым поднять кубок на 10 тостах", "Be the first to raise a cup at 10 toasts") },
            new SagaTitle { Id = "connoisseur", Stat = SagaStat.MeadKinds, Need = 8, Rarity = 40,
                Name = () => Loc.T("Ценитель хмеля", "Connoisseur of Ale"),
                How = () => Loc.T("Попробовать каждую из 8 медовух таверны", "Taste each of the 8 tavern meads") },
            new SagaTitle { Id = "hungover", Stat = SagaStat.Hangovers, Need = 10, Rarity = 5,
                Name = () => Loc.T("Похмельный", "Hungover"),
                How = () => Loc.T("Проснуться с похмельем 10 раз", "Wake up with a hangover 10 times") },
            new SagaTitle { Id = "builder1", Stat = SagaStat.Builds, Need = 1000, Rarity = 15,
                Name = () => Loc.T("Строитель", "Builder"),
                How = () => Loc.T("Построить 1000 деталей", "Build 1000 pieces") },
            new SagaTitle { Id = "builder2", Stat = SagaStat.Builds, Need = 5000, Rarity = 58,
                Name = () => Loc.T("Зодчий", "Master Builder"),
                How = () => Loc.T("Построить 5000 деталей", "Build 5000 pieces"),
                Perk = () => Loc.T("Носящему: −5% выносливости на стройку и починку молотом",
                    "When worn: −5% stamina for building and repairing with the hammer") },
            new SagaTitle { Id = "woodcutter", Stat = SagaStat.Trees, Need = 500, Rarity = 25,
                Name = () => Loc.T("Лесоруб", "Woodcutter"),
                How = () => Loc.T("Срубить 500 деревьев", "Fell 500 trees"),
                Perk = () => Loc.T("Носящему: −5% выносливости на рубку деревьев топором",
                    "When worn: −5% stamina for chopping trees with an axe") },
            new SagaTitle { Id = "deathless", Stat = SagaStat.Deaths, Need = 50, Rarity = 8,
                Name = () => Loc.T("Бессмертный… почти", "Almost Immortal"),
                How = () => Loc.T("Умереть 50 раз", "Die 50 times") },
        };
    }
}
