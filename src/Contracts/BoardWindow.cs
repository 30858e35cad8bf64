using System.Collections.Generic;
using System.Linq;
using ValdeTra.Storage;
using ValdeTra.UI;
using UnityEngine;

namespace ValdeTra.Contracts
{
    /// <summary>
    /// The contract board window: the shared contracts of the group, the player's own offers and
    /// contracts, the chains and the rewards waiting to be claimed. Every button only sends a board
    /// action to the host; what is shown changes when the host's next snapshot arrives.
    /// </summary>
    internal sealed class BoardWindow : UiWindow
    {
        private static BoardWindow _instance;
        private enum Tab { Shared, Personal, Chains, Rewards }
        private Tab _tab = Tab.Shared;
        private int _seenRevision = -1;
        private int _seenHandIn = -1;
        private float _nextPoll;

        /// <summary>
        /// Open is not the same as alive: a hidden window keeps its instance, so both must hold.
        /// </summary>
        internal static bool IsOpen => _instance != null && _instance.Visible;

        protected override string Title => Loc.T("Доска контрактов", "Contract board");
        protected override Vector2 Size => new Vector2(980f, 800f);

        internal static void Open()
        {
            // One window object is made once and kept across scene loads, then only shown and
            // hidden again.
            if (_instance == null)
            {
                var go = new GameObject("ValdeTra_BoardWindow");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<BoardWindow>();
            }
            // The hello makes the host hand out the offers of a new day and send a fresh snapshot.
            ContractNet.SendAction(BoardAction.Hello);
            _instance.Show();
            _instance.BuildTabs();
        }

        private void BuildTabs()
        {
            SetTabs(new List<(string label, bool active, System.Action onClick)>
            {
                (Loc.T("Общие", "Shared"), _tab == Tab.Shared, () => Switch(Tab.Shared)),
                (Loc.T("Личные", "Personal"), _tab == Tab.Personal, () => Switch(Tab.Personal)),
                (Loc.T("Цепочки", "Chains"), _tab == Tab.Chains, () => Switch(Tab.Chains)),
                (Loc.T("Награды", "Rewards"), _tab == Tab.Rewards, () => Switch(Tab.Rewards)),
            });
        }

        private void Switch(Tab tab)
        {
            _tab = tab;
            BuildTabs();
            Rebuild(true);
        }

        protected override void Update()
        {
            base.Update();
            // Polls at most twice a second. A rebuild happens only when the host sent a new
            // snapshot or the items the player could hand in changed.
            if (!Visible || Time.time < _nextPoll) return;
            _nextPoll = Time.time + 0.5f;
            if (ContractNet.ClientStateRevision != _seenRevision || HandInStamp() != _seenHandIn)
                Rebuild(false);
        }

        private static long MyId => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

        /// <summary>The local player's entry; an empty one until the host has sent it.</summary>
        private static PlayerContracts Me(BoardState state) =>
            state.GetPlayer(MyId) ?? new PlayerContracts { PlayerId = MyId };

        /// <summary>
        /// The delivery contracts this player can hand in to, the same set the host credits.
        /// </summary>
        private static IEnumerable<ActiveContract> Deliveries(BoardState state)
        {
            var me = Me(state);
            var all = state.Group.Concat(state.Requests).Concat(me.Active);
            if (state.Weekly != null) all = all.Append(state.Weekly);
            if (me.ChainContract != null) all = all.Append(me.ChainContract);
            return all.Where(a => a.Contract.Kind == ContractKinds.Deliver && !a.IsDone);
        }

        /// <summary>The sum of what could be handed in now; it changes with the inventory.</summary>
        private static int HandInStamp() => Deliveries(ContractNet.ClientState).Sum(a => ContractNet.HandInCount(a));

        protected override void Fill()
        {
            // Stamps are taken before building so a change that lands during the build still
            // triggers the next poll.
            _seenRevision = ContractNet.ClientStateRevision;
            _seenHandIn = HandInStamp();
            var state = ContractNet.ClientState;
            var me = Me(state);

            int max = PackConfig.PersonalMaxActive.Value;
            int pending = state.Pending.Count(r => r.PlayerId == me.PlayerId);
            var head = Ui.Row(Content, 8f, TextAnchor.MiddleLeft);
            Ui.Icon(head.transform, ContractIcons.Board(), 28f);
            Ui.Label(head.transform, Loc.T($"Личных контрактов: {me.Active.Count} / {max}",
                $"Personal contracts: {me.Active.Count} / {max}"), 17, Color.white);
            Ui.Spacer(head.transform);
            Ui.Label(head.transform, Loc.T($"Перебросов сегодня: {RerollsLeft(me)} / {PackConfig.PersonalRerollsPerDay.Value}",
                $"Rerolls today: {RerollsLeft(me)} / {PackConfig.PersonalRerollsPerDay.Value}"), 16, Ui.Muted, TextAnchor.MiddleRight);
            if (pending > 0)
                Ui.Label(head.transform, Loc.T($"Наград к получению: {pending}", $"Rewards to claim: {pending}"),
                    16, Ui.Good, TextAnchor.MiddleRight);

            switch (_tab)
            {
                case Tab.Shared: FillShared(state); break;
                case Tab.Personal: FillPersonal(state, me); break;
                case Tab.Chains: FillChains(state, me); break;
                default: FillRewards(state, me); break;
            }
        }

        /// <summary>The host resets the count on a new day, so a count from an earlier day is spent on nothing.</summary>
        private static int RerollsLeft(PlayerContracts me)
        {
            int day = EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : me.RerollDay;
            int used = me.RerollDay == day ? me.RerollsUsed : 0;
            return Mathf.Max(0, PackConfig.PersonalRerollsPerDay.Value - used);
        }

        /// <summary>The weekly contract, the group contracts and the requests of the bases.</summary>
        private void FillShared(BoardState state)
        {
            Ui.Label(Content, Loc.T("Общие контракты: в зачёт идёт вклад всех. Если половина игроков онлайн откажется, на доске появится другой.",
                "Shared contracts: everyone's part counts. If half of the players online decline one, another takes its place."), 15, Ui.Muted);
            if (state.Weekly != null)
            {
                Ui.Label(Content, Loc.T("Контракт недели", "Weekly contract"), 19, Ui.Orange);
                Shared(state, state.Weekly, true);
            }
            if (state.Group.Count > 0)
                Ui.Label(Content, Loc.T("Групповые контракты", "Group contracts"), 19, Ui.Orange);
            foreach (var a in state.Group)
                Shared(state, a, true);
            if (state.Requests.Count > 0)
                Ui.Label(Content, Loc.T("Просьбы баз", "Base requests"), 19, Ui.Orange);
            // The host gives only group and weekly contracts up by vote, so requests have no
            // decline button.
            foreach (var a in state.Requests)
                Shared(state, a, false);
            if (state.Weekly == null && state.Group.Count == 0 && state.Requests.Count == 0)
                Ui.Label(Content, Loc.T("На доске пока пусто…", "The board is empty for now…"), 17, Ui.Muted);
        }

        private void Shared(BoardState state, ActiveContract a, bool declinable)
        {
            var row = ContractBox(state, a, true, a == state.Weekly ? new Color(0.30f, 0.22f, 0.08f, 0.45f) : (Color?)null);
            HandInButtons(row, a);
            if (!declinable) return;
            int online = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1;
            int needed = ContractServer.DeclineVotesNeeded(online);
            // A second vote of the same player is not counted by the host.
            Ui.Button(row, Loc.T($"Отказаться {a.Declines.Count}/{needed}", $"Decline {a.Declines.Count}/{needed}"), 170f,
                () => ContractNet.SendAction(BoardAction.Decline, a.Id), 34f, !a.Declines.Contains(MyId));
        }

        /// <summary>The player's own contracts and the offers they can take, with the reroll.</summary>
        private void FillPersonal(BoardState state, PlayerContracts me)
        {
            int max = PackConfig.PersonalMaxActive.Value;
            Ui.Label(Content, Loc.T($"Ваши контракты ({me.Active.Count} / {max})", $"Your contracts ({me.Active.Count} / {max})"), 19, Ui.Orange);
            foreach (var a in me.Active)
            {
                var row = ContractBox(state, a, true);
                HandInButtons(row, a);
                Ui.Button(row, Loc.T("Бросить", "Abandon"), 120f, () => ContractNet.SendAction(BoardAction.Abandon, a.Id), 34f);
            }
            if (me.Active.Count == 0)
                Ui.Label(Content, Loc.T("Вы не взяли ни одного контракта.", "You have taken no contract."), 16, Ui.Muted);

            var head = Ui.Row(Content, 8f, TextAnchor.MiddleLeft);
            Ui.Layout(Ui.Label(head.transform, Loc.T("Предложения", "Offers"), 19, Ui.Orange).gameObject, -1f, -1f, 1f);
            int left = RerollsLeft(me);
            Ui.Button(head.transform, Loc.T($"Перебросить ({left})", $"Reroll ({left})"), 190f,
                () => ContractNet.SendAction(BoardAction.Reroll), 34f, left > 0);

            // The host refuses a contract whose target the player already works on, and any
            // beyond the active limit.
            var busy = new HashSet<string>(me.Active.Select(c => c.Contract.TargetId));
            if (me.ChainContract != null) busy.Add(me.ChainContract.Contract.TargetId);
            foreach (var a in me.Offers)
            {
                var row = ContractBox(state, a, false);
                Ui.Button(row, Loc.T("Взять", "Take"), 110f, () => ContractNet.SendAction(BoardAction.Take, a.Id), 34f,
                    me.Active.Count < max && !busy.Contains(a.Contract.TargetId));
                Ui.Button(row, Loc.T("Отказаться", "Decline"), 140f, () => ContractNet.SendAction(BoardAction.Decline, a.Id), 34f);
            }
            if (me.Offers.Count == 0)
                Ui.Label(Content, Loc.T("Новых предложений нет.", "No offers right now."), 16, Ui.Muted);
        }

        /// <summary>The chain under way and every chain of the catalog with its state for this player.</summary>
        private void FillChains(BoardState state, PlayerContracts me)
        {
            bool enabled = PackConfig.ChainsEnabled.Value;
            if (!enabled)
                Ui.Label(Content, Loc.T("Цепочки выключены в настройках.", "Chains are disabled in the settings."), 16, Ui.Bad);
            var catalog = ContractCatalog.Current;
            var current = catalog == null ? null : catalog.Chains.FirstOrDefault(c => c.Id == me.ChainId);
            if (me.ChainContract != null || !string.IsNullOrEmpty(me.ChainId))
            {
                var head = Ui.Row(Content, 8f, TextAnchor.MiddleLeft);
                Ui.Layout(Ui.Label(head.transform, Loc.T("Текущая цепочка: ", "Current chain: ")
                    + (current != null ? current.LocalName : me.ChainId), 19, Ui.Orange).gameObject, -1f, -1f, 1f);
                // The host keeps the step reached, so the chain can be taken up again from there.
                Ui.Button(head.transform, Loc.T("Бросить цепочку", "Abandon chain"), 200f,
                    () => ContractNet.SendAction(BoardAction.AbandonChain), 34f);
                if (me.ChainContract != null)
                    HandInButtons(ContractBox(state, me.ChainContract, true), me.ChainContract);
            }

            Ui.Label(Content, Loc.T("Цепочки заданий: шаги идут по порядку, за каждый — своя награда. Одновременно идёт одна цепочка.",
                "Chains of tasks: the steps go in order, each with its own reward. One chain runs at a time."), 15, Ui.Muted);
            if (catalog == null || catalog.Chains.Count == 0)
            {
                Ui.Label(Content, Loc.T("Цепочек нет.", "There are no chains."), 17, Ui.Muted);
                return;
            }
            foreach (var chain in catalog.Chains)
            {
                bool done = me.CompletedChains.Contains(chain.Id);
                int resume = ContractServer.ResumeStep(me, chain.Id);
                var tier = catalog.Tiers.FirstOrDefault(t => t.Id == chain.Tier);
                var row = Ui.Row(Ui.Box(Content, done ? new Color(0.15f, 0.30f, 0.10f, 0.45f) : (Color?)null).transform, 8f, TextAnchor.MiddleLeft);
                Ui.Layout(Ui.Label(row.transform, chain.LocalName + "  <size=15><color=#b8b2a6>— "
                    + (tier != null ? tier.LocalName + ", " : "")
                    + Loc.T($"шагов: {chain.Steps.Count}", $"{chain.Steps.Count} steps") + "</color></size>", 17).gameObject, -1f, -1f, 1f);
                string status = done ? Loc.T("пройдена", "completed")
                    : chain.Id == me.ChainId ? Loc.T("идёт", "under way")
                    : resume > 0 ? Loc.T($"остановлена на шаге {resume + 1}", $"stopped at step {resume + 1}") : "";
                Ui.Layout(Ui.Label(row.transform, status, 15, done ? Ui.Good : Ui.Muted, TextAnchor.MiddleRight).gameObject, 190f);
                // The host starts a chain only while none runs and never one already completed.
                string id = chain.Id;
                Ui.Button(row.transform, resume > 0 ? Loc.T("Продолжить", "Resume") : Loc.T("Начать", "Start"), 140f,
                    () => ContractNet.SendAction(BoardAction.StartChain, 0, id), 34f,
                    enabled && string.IsNullOrEmpty(me.ChainId) && !done);
            }
        }

        /// <summary>Rewards the host kept for this player until they come to the board.</summary>
        private void FillRewards(BoardState state, PlayerContracts me)
        {
            var mine = state.Pending.Where(r => r.PlayerId == me.PlayerId).ToList();
            foreach (var r in mine)
            {
                var box = Ui.Box(Content).transform;
                var row = Ui.Row(box, 8f, TextAnchor.MiddleLeft);
                Ui.Icon(row.transform, StorageWindow.ItemIcon("Coins"), 34f);
                Ui.Layout(Ui.Label(row.transform, Loc.Render(r.Title), 17).gameObject, -1f, -1f, 1f);
                Ui.Button(row.transform, Loc.T("Получить", "Claim"), 140f, () => ContractNet.SendAction(BoardAction.Claim, r.Id), 34f);
                Ui.Label(box, Loc.T("Награда: ", "Reward: ") + Stacks(r.Coins, r.Items), 15, Ui.Good);
            }
            if (mine.Count == 0)
                Ui.Label(Content, Loc.T("Наград к получению нет.", "No rewards to claim."), 17, Ui.Muted);
        }

        /// <summary>
        /// One contract: icon, title, reward and, once it is under way, progress and who did how
        /// much. Returns the title row, where the caller puts the buttons.
        /// </summary>
        private Transform ContractBox(BoardState state, ActiveContract a, bool underWay, Color? tint = null)
        {
            var c = a.Contract;
            var box = Ui.Box(Content, tint).transform;
            var row = Ui.Row(box, 8f, TextAnchor.MiddleLeft);
            Ui.Icon(row.transform, ContractIcons.For(c), 36f);
            Ui.Layout(Ui.Label(row.transform, Loc.Render(c.Title), 17).gameObject, -1f, -1f, 1f);
            // What the game lacks is paid as coins at the tier's rate (ContractServer.Pay), so it shows as coins.
            var catalog = ContractCatalog.Current;
            float rate = catalog == null ? 0f : ContractCatalog.CoinsPerMaterial(catalog, catalog.Tiers.FirstOrDefault(t => t.Id == c.Tier));
            var gone = c.Materials.Where(s => !ContractCatalog.ItemExists(s.Prefab)).ToList();
            int coins = c.Coins + gone.Sum(s => Mathf.RoundToInt(s.Amount * rate));
            string rune = c.Runestone != null ? Loc.T(", шанс: ", ", chance of ") + (ContractCatalog.ItemExists(c.Runestone) ? ItemNames.Get(c.Runestone)
                : Stacks(Mathf.RoundToInt(ContractServer.RuneMaterials * rate), new List<RewardStack>())) : "";
            Ui.Label(box, Loc.T("Награда: ", "Reward: ") + Stacks(coins, c.Materials.Except(gone).ToList()) + rune, 14, Ui.Muted);
            if (!underWay) return row.transform;
            // The amount is floored at 1 so the bar fraction never divides by zero.
            Ui.ProgressBar(box, a.Progress / (float)Mathf.Max(1, c.Amount), $"{a.Progress} / {c.Amount}");
            if (c.Scope != ContractScope.Personal && a.Contributions.Count > 0)
                Ui.Label(box, Loc.T("Вклад: ", "Contributions: ") + string.Join(", ", a.Contributions
                    .OrderByDescending(kv => kv.Value).Select(kv => $"{state.NameOf(kv.Key)} {kv.Value}")), 14, Ui.Muted);
            return row.transform;
        }

        /// <summary>
        /// A delivery takes items from the inventory, or puts them into the chests of the base
        /// that asked; both stay off while nothing carried can count.
        /// </summary>
        private void HandInButtons(Transform row, ActiveContract a)
        {
            if (a.Contract.Kind != ContractKinds.Deliver || a.IsDone) return;
            int can = ContractNet.HandInCount(a);
            Ui.Button(row, Loc.T($"Сдать {can}", $"Hand in {can}"), 130f, () => HandIn(a, false), 34f, can > 0);
            Ui.Button(row, Loc.T("В сундуки базы", "Into base chests"), 190f, () => HandIn(a, true), 34f, can > 0);
        }

        private void HandIn(ActiveContract a, bool toBase)
        {
            if (toBase) ContractNet.HandInToBase(a);
            else ContractNet.HandIn(a);
            // Rebuilds right away so the counts follow the items that just left the inventory.
            Rebuild(false);
        }

        private static string Stacks(int coins, List<RewardStack> items)
        {
            var parts = new List<string>();
            if (coins > 0) parts.Add(Loc.T($"{coins} мон.", $"{coins} coins"));
            parts.AddRange(items.Select(s => ItemNames.Get(s.Prefab) + " ×" + s.Amount));
            return parts.Count > 0 ? string.Join(", ", parts) : "—";
        }
    }
}
