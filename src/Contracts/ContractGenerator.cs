/*
 * Builds contract offers from the catalog: the constructor reads world keys once to find unlocked
 * tiers and the top tier, then every Generate method picks targets from those tiers, rolls amounts
 * and modifiers, and passes them to Build for coins, materials and a runestone. Weekly, request
 * and chain contracts skip the random amount and modifier and use fixed catalog or caller values
 * instead. All randomness comes from the one Random passed in, so the order of calls decides which
 * values a given seed produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = System.Random;

namespace ValdeTra.Contracts
{
    // Генератор контрактов и заказов: каталог тиров (прогресс) × целей × экономика (награды).
    // Тиры открываются глобальными ключами мира.
    internal sealed class ContractGenerator
    {
        private readonly Catalog _catalog;
        private readonly Random _random;
        private readonly Func<string, bool> _hasGlobalKey;
        /// <summary>
        /// Extra target filter; the constructor defaults it to accept every target.
        /// </summary>
        private readonly Func<CatalogTarget, bool> _allow;

        /// <summary>
        /// Set once in the constructor and never changed, so keys gained later need a new
        /// generator.
        /// </summary>
        private readonly HashSet<int> _unlockedTiers;
        private readonly int _topTier;
        /// <summary>
        /// Always at least 1, so the per-player growth term (_online - 1) is never negative.
        /// </summary>
        private readonly int _online;
        /// <summary>
        /// When false, RollModifier skips the modifier with id "deadline".
        /// </summary>
        private readonly bool _deadlineAllowed;

        // Вес цели из предыдущего тира.
        private const float PreviousTierWeight = 0.5f;
        // Вес цели из более старых тиров.
        private const float OldTierWeight = 0.15f;
        // Потолок количества для маленьких групповых целей.
        private const int SmallGroupMax = 4;
        // Потолки онлайн-множителей.
        private const float MaxSailFactor = 2f;
        /// <summary>
        /// Upper bound for the online growth factor in RollAmount.
        /// </summary>
        private const float MaxOnlineFactor = 2.5f;
        // Сутки отсчитываются от рассвета (доля суток DawnFraction). Модификатор дедлайна доступен,
        // только если до ближайшего рассвета осталось не меньше DeadlineMinDayShare суток.
        internal const double DawnFraction = 0.15;
        internal const double DeadlineMinDayShare = 1.0 / 6.0;

        // Номер суток дедлайна, считая от рассвета.
        internal static int DeadlineDay(double time, long dayLength)
        {
            // Subtracts the dawn offset before dividing. With dayLength 1000 the offset is 150:
            // time 1100 gives floor(0.95) = 0, time 1200 gives day 1, and a time before 150 gives
            // -1.
            return (int)Math.Floor((time - dayLength * DawnFraction) / dayLength);
        }

        internal static double DawnAfter(int deadlineDay, long dayLength)
        {
            // Start of the day after deadlineDay plus the dawn offset: day 0 with dayLength 1000
            // gives 1150.
            return (deadlineDay + 1) * (double)dayLength + dayLength * DawnFraction;
        }

        internal ContractGenerator(Catalog catalog, Random random, Func<string, bool> hasGlobalKey, int onlinePlayers,
            Func<CatalogTarget, bool> allow = null, bool deadlineAllowed = true)
        {
            _catalog = catalog;
            _random = random;
            _hasGlobalKey = hasGlobalKey;
            _allow = allow ?? (_ => true);
            _deadlineAllowed = deadlineAllowed;
            _online = Math.Max(1, onlinePlayers);

            // A tier unlocks when every one of its required keys is set; a tier with no
            // requirements is always unlocked.
            _unlockedTiers = new HashSet<int>(catalog.Tiers.Where(t => t.Requires.All(hasGlobalKey)).Select(t => t.Id));
            // Falls back to 0 when no tier is unlocked.
            _topTier = _unlockedTiers.Count > 0 ? _unlockedTiers.Max() : 0;
        }

        internal static ContractGenerator ForCurrentWorld(Random random, Func<CatalogTarget, bool> allow = null)
        {
            var zones = ZoneSystem.instance;
            // Counts as one player when there is no network instance.
            int online = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1;
            bool deadlineAllowed = true;
            if (ZNet.instance != null && EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0)
            {
                double time = ZNet.instance.GetTimeSeconds();
                long daySec = EnvMan.instance.m_dayLengthSec;
                // With daySec 1000 and time 1100 the next dawn is 1150. Only 50 seconds remain,
                // which is less than 166.7, so deadlines are off.
                deadlineAllowed = DawnAfter(DeadlineDay(time, daySec), daySec) - time >= daySec * DeadlineMinDayShare;
            }
            return new ContractGenerator(ContractCatalog.Current, random,
                key => zones != null && zones.GetGlobalKey(key), online, allow, deadlineAllowed);
        }

        internal IReadOnlyCollection<int> UnlockedTiers { get { return _unlockedTiers; } }
        internal int TopTier { get { return _topTier; } }
        internal int Online { get { return _online; } }

        internal List<Contract> GenerateSet(ContractScope scope, int count, IEnumerable<string> exclude = null)
        {
            var result = new List<Contract>();
            // Excluded ids start in the used set, so they are never picked.
            var used = new HashSet<string>(exclude ?? Enumerable.Empty<string>());
            // Подкатегории в наборе не повторяются; если так цель не нашлась — вторая попытка
            // без этого ограничения.
            var usedSubcategories = new HashSet<string>();
            for (int i = 0; i < count; i++)
            {
                // The second try ignores the subcategory rule but still never repeats a target id.
                CatalogTarget target = PickTarget(scope, used, usedSubcategories) ?? PickTarget(scope, used, null);
                // Ends early when no target is left, so the list can be shorter than count.
                if (target == null) break;
                used.Add(target.Id);
                usedSubcategories.Add(target.Category + "/" + target.Subcategory);
                // The amount is rolled before the modifier, and both draw from the shared Random.
                result.Add(Build(target, scope, RollAmount(target, scope), RollModifier(target, scope)));
            }
            return result;
        }

        internal Contract GenerateWeekly()
        {
            List<CatalogWeekly> pool = _catalog.Weekly.Where(w =>
            {
                // An entry qualifies only if its amount is positive, its own tier and its target's
                // tier are both unlocked, and the target passes the filter.
                if (w.Amount <= 0 || !_unlockedTiers.Contains(w.Tier)) return false;
                CatalogTarget target;
                // A null target id is looked up as an empty string.
                return ContractCatalog.TargetsById.TryGetValue(w.Target ?? "", out target)
                       && _unlockedTiers.Contains(target.Tier) && _allow(target);
            }).ToList();
            // Предпочитаются задания верхнего и предыдущего тира; если таких нет — берутся любые открытые.
            List<CatalogWeekly> fresh = pool.Where(w => _topTier - w.Tier <= 1).ToList();
            if (fresh.Count > 0) pool = fresh;
            if (pool.Count == 0) return null;

            // Weighted only by tier age; weekly entries carry no per-target weight here.
            CatalogWeekly pick = WeightedPick(pool, w => TierAgeWeight(w.Tier));
            // The lookup finds the target because the pool kept only entries whose target exists.
            CatalogTarget t = ContractCatalog.TargetsById[pick.Target];
            // Uses the higher of the entry's tier and the target's tier for coin rate and
            // materials, with the weekly reward multiplier from config.
            var contract = Build(t, ContractScope.Weekly, pick.Amount, null, PackConfig.WeeklyRewardMultiplier.Value, Math.Max(pick.Tier, t.Tier));
            // Replaces the target's title with the weekly entry's own title, falling back to the
            // Russian one when there is no English one.
            contract.Title = Loc.Both(Format(pick.Title, pick.Amount), Format(pick.TitleEn ?? pick.Title, pick.Amount));
            return contract;
        }

        // Заказ игрока: фиксированная цена за вид предмета — без рандома и онлайн-множителей.
        internal Contract FromRequest(string source, string requestTitle, string prefab, int amount)
        {
            // Clamps the amount to at least 1, so a zero or negative request still builds a
            // contract.
            amount = Math.Max(1, amount);
            // Цена берётся по самой ранней цели доставки с этим предметом; если такой нет —
            // по записи с базовыми очками.
            CatalogTarget pointsTarget = ContractCatalog.TargetsById.Values
                .Where(t => t.Kind == "deliver" && t.Targets.Contains(prefab))
                .OrderBy(t => t.Tier)
                .FirstOrDefault();
            if (pointsTarget == null) pointsTarget = new CatalogTarget
            {
                Id = "request_" + prefab, Kind = "deliver", Tier = 0, Targets = new List<string> { prefab },
                Points = 0.3f, Title = "{n}", TitleEn = "{n}"
            };
            // The request scope makes Build allow zero coins and floor materials, and the config
            // share scales the reward.
            Contract c = Build(pointsTarget, ContractScope.Request, amount, null,
                PackConfig.RequestContractRewardShare.Value);
            // A matched catalog target may list several items, so the target list is narrowed to
            // the requested prefab.
            c.Targets = new List<string> { prefab };
            c.Title = Loc.Both(
                $"Заявка «{requestTitle}»: {Loc.Item(prefab)} ×{amount}",
                $"Request \"{requestTitle}\": {Loc.Item(prefab)} ×{amount}");
            c.Source = source;
            return c;
        }

        internal List<CatalogChain> AvailableChains()
        {
            // Lists chains whose tier is unlocked; step order comes from the chain itself.
            return _catalog.Chains.Where(c => _unlockedTiers.Contains(c.Tier)).ToList();
        }

        internal Contract GenerateChainStep(CatalogChain chain, int step)
        {
            // Answers null for a missing chain or a step index out of range.
            if (chain == null || step < 0 || step >= chain.Steps.Count) return null;
            CatalogChainStep s = chain.Steps[step];
            CatalogTarget target;
            if (!ContractCatalog.TargetsById.TryGetValue(s.Target, out target)) return null;
            // The step's fixed amount is used, and its Reward value serves as the reward
            // multiplier.
            Contract contract = Build(target, ContractScope.Chain, s.Amount, null, s.Reward);
            contract.ChainId = chain.Id;
            contract.ChainStep = step;
            // Splits the built title into its two languages and adds the chain name and a 1-based
            // step counter, such as (2/5).
            contract.Title = Loc.Both($"{chain.Name} ({step + 1}/{chain.Steps.Count}): {Loc.Ru(contract.Title)}",
                $"{chain.NameEn ?? chain.Name} ({step + 1}/{chain.Steps.Count}): {Loc.En(contract.Title)}");
            return contract;
        }

        private CatalogTarget PickTarget(ContractScope scope, HashSet<string> usedTargets, HashSet<string> usedSubcategories)
        {
            // Every scope except Group, including Weekly, Request and Chain, counts as personal
            // here.
            string scopeName = scope == ContractScope.Group ? "group" : "personal";
            List<CatalogTarget> pool = ContractCatalog.TargetsById.Values.Where(t =>
                _unlockedTiers.Contains(t.Tier)
                && (t.Scope == "both" || t.Scope == scopeName)
                && !usedTargets.Contains(t.Id)
                && (usedSubcategories == null || !usedSubcategories.Contains(t.Category + "/" + t.Subcategory))
                && (string.IsNullOrEmpty(t.UntilKey) || !_hasGlobalKey(t.UntilKey))
                && _allow(t)).ToList();
            if (pool.Count == 0) return null;

            // Предпочитаются цели верхнего и предыдущего тира. Это фильтр, он не тратит рандом.
            List<CatalogTarget> fresh = pool.Where(t => _topTier - t.Tier <= 1).ToList();
            List<CatalogTarget> source = fresh.Count > 0 ? fresh : pool;
            // The final weight is the catalog weight times the tier-age weight: with top tier 3, a
            // tier-2 target of weight 2 gets 2 × 0.5 = 1.
            return WeightedPick(source, t => t.Weight * TierAgeWeight(t.Tier));
        }

        // Цели старых тиров выпадают реже.
        private float TierAgeWeight(int tier)
        {
            // Unlocked tiers never exceed the top tier, so age is 0 or more.
            int age = _topTier - tier;
            if (age <= 0) return 1f;
            if (age == 1) return PreviousTierWeight;
            return OldTierWeight;
        }

        private int RollAmount(CatalogTarget target, ContractScope scope)
        {
            // The upper bound of Next is exclusive, so adding 1 makes MaxAmount reachable.
            int amount = _random.Next(target.MinAmount, target.MaxAmount + 1);
            if (scope == ContractScope.Group)
            {
                // Boss, station, explore and tame goals do not grow with players; in group scope
                // they take MaxAmount.
                bool simple = target.Kind != "boss" && target.Kind != "station"
                              && target.Kind != "explore" && target.Kind != "tame";
                if (simple)
                {
                    // Онлайн раздувает только простые сборы; маленькие цели растут лишь до потолка.
                    float effective = Mathf.Min(MaxOnlineFactor,
                        1f + PackConfig.GroupAmountPerPlayer.Value * (_online - 1));
                    if (target.MaxAmount <= 3)
                        amount = Mathf.Min(SmallGroupMax, amount + _online / 3);
                    else if (target.Kind == "sail")
                        // Для плавания множитель ограничен отдельным потолком.
                        amount = Mathf.RoundToInt(amount * Mathf.Min(MaxSailFactor, _catalog.GroupAmountMultiplier * effective));
                    else
                        amount = Mathf.RoundToInt(amount * _catalog.GroupAmountMultiplier * effective);
                }
                else
                    amount = target.MaxAmount;
            }
            // Rounding applies to every scope, including personal rolls.
            return RoundNicely(amount);
        }

        // Круглые числа вместо 847: шаг 5 от 30, 10 от 200, 50 от 1000.
        private static int RoundNicely(int amount)
        {
            // 1234 → 24.68 → 25 → 1250. 847 → 84.7 → 85 → 850. 37 → 7.4 → 7 → 35. Math.Round sends
            // midpoints to even, so 1025 → 20.5 → 20 → 1000. Anything below 30 is only raised to
            // at least 1.
            if (amount >= 1000) return (int)Math.Round(amount / 50.0) * 50;
            if (amount >= 200) return (int)Math.Round(amount / 10.0) * 10;
            if (amount >= 30) return (int)Math.Round(amount / 5.0) * 5;
            return Math.Max(1, amount);
        }

        private CatalogModifier RollModifier(CatalogTarget target, ContractScope scope)
        {
            string scopeName = scope == ContractScope.Group ? "group" : "personal";
            // Sorting on random keys shuffles the modifiers. Each eligible one then gets its own
            // Chance roll, and the first success wins, so there is at most one modifier.
            foreach (CatalogModifier mod in _catalog.Modifiers.OrderBy(_ => _random.Next()))
            {
                if (!mod.Kinds.Contains(target.Kind)) continue;
                if (mod.Scope != "both" && mod.Scope != scopeName) continue;
                if (target.Tier < mod.MinTier || target.Tier > mod.MaxTier) continue;
                if (mod.Id == "deadline" && !_deadlineAllowed) continue;
                if (_random.NextDouble() < mod.Chance) return mod;
            }
            return null;
        }

        private Contract Build(CatalogTarget target, ContractScope scope, int amount, CatalogModifier modifier,
            float rewardMultiplier = 1f, int? tierId = null)
        {
            int tierUsed = tierId ?? target.Tier;
            // Falls back to the first catalog tier when the id is not found, so the catalog needs
            // at least one tier.
            CatalogTier tier = _catalog.Tiers.FirstOrDefault(t => t.Id == tierUsed) ?? _catalog.Tiers[0];
            // Points 0.5 × amount 20 × modifier 1.5 × multiplier 1 = 15.
            float points = target.Points * amount * (modifier?.Reward ?? 1f) * rewardMultiplier;

            bool deliveryScope = scope == ContractScope.Request;
            int coins = Mathf.RoundToInt(points * tier.CoinsPerPoint * PackConfig.CoinMultiplier.Value);
            var contract = new Contract
            {
                TargetId = target.Id,
                Kind = target.Kind,
                Targets = target.Targets,
                Tier = tierUsed,
                Scope = scope,
                Amount = amount,
                Title = Loc.Both(
                    Format(target.Title, amount) + (modifier != null ? " [" + modifier.Name + "]" : ""),
                    Format(target.TitleEn ?? target.Title, amount) + (modifier != null ? " [" + (modifier.NameEn ?? modifier.Name) + "]" : "")),
                ModifierId = modifier?.Id,
                Points = points,
                Coins = deliveryScope ? Mathf.Max(0, coins) : Mathf.Max(1, coins)
            };

            CatalogRewards rewards = _catalog.Rewards;
            // Held at 1 or more so the division below cannot divide by zero.
            float ppm = Mathf.Max(1f, rewards.PointsPerMaterial);
            // With 15 points and 4 points per material, requests floor to 3 and may give 0, while
            // other scopes round to 4 and clamp between 1 and MaxMaterials.
            int mats = deliveryScope
                ? Mathf.Min(Mathf.FloorToInt(points / ppm), rewards.MaxMaterials)
                : Mathf.Clamp(Mathf.RoundToInt(points / ppm), 1, rewards.MaxMaterials);
            // The config multiplier is applied after the clamp, so the final count can go past
            // MaxMaterials.
            mats = Mathf.RoundToInt(mats * PackConfig.MaterialMultiplier.Value);
            AddMaterials(contract, tier, mats);
            // A runestone is added only when points reach the hard threshold and the tier defines
            // one.
            if (points >= rewards.HardPoints && !string.IsNullOrEmpty(tier.Runestone))
                contract.Runestone = tier.Runestone;

            return contract;
        }

        private void AddMaterials(Contract contract, CatalogTier tier, int count)
        {
            // No materials are added for a tier with no materials or a count of zero or less.
            if (tier.Materials.Count == 0 || count <= 0) return;
            var grouped = new Dictionary<string, int>();
            // Материалы из начала списка тира выпадают чаще: вес убывает по порядку.
            int n = tier.Materials.Count;
            List<int> available = Enumerable.Range(0, n).ToList();
            for (int i = 0; i < count; i++)
            {
                // Weights are n − index: with 3 materials they are 3, 2 and 1, so the first is
                // drawn half the time. The list never shrinks, so draws repeat freely.
                int idx = WeightedPick(available, order => n - order);
                string material = tier.Materials[idx];
                grouped.TryGetValue(material, out int sum);
                grouped[material] = sum + 1;
            }
            // Repeated draws are merged into one stack per prefab.
            contract.Materials = grouped.Select(p => new RewardStack { Prefab = p.Key, Amount = p.Value }).ToList();
        }

        // Взвешенная выборка; при нулевой сумме весов — равномерная.
        private T WeightedPick<T>(IList<T> items, Func<T, float> weight)
        {
            // Negative weights count as zero.
            float total = items.Sum(i => Math.Max(0f, weight(i)));
            if (total <= 0f) return items[_random.Next(items.Count)];
            double roll = _random.NextDouble() * total;
            foreach (T item in items)
            {
                roll -= Math.Max(0f, weight(item));
                // With weights 1, 2, 1 and a roll of 2.5, the roll goes to 1.5 and then to −0.5,
                // so the second item is picked.
                if (roll <= 0) return item;
            }
            // Catches a roll left slightly above zero by float rounding.
            return items[items.Count - 1];
        }

        private static string Format(string title, int amount)
        {
            // A null title becomes an empty string, and every {n} becomes the amount.
            return (title ?? "").Replace("{n}", amount.ToString());
        }
    }
}
