using System;
using BepInEx.Configuration;
using ConditionalConfigSync;

namespace ValdeTra
{
    /// <summary>
    /// Все настройки мода, по секциям. Названия и описания — на русском или английском
    /// (через Loc.T), ключи и секции в файле — постоянные.
    /// </summary>
    internal static class PackConfig
    {
        internal static ConfigEntry<bool> LockConfig;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<LanguageChoice> Language;

        internal static ConfigEntry<bool> TopBarsEnabled;
        internal static ConfigEntry<bool> BannersEnabled;
        internal static ConfigEntry<bool> LootBeamsEnabled;

        internal static ConfigEntry<string> StorageTableRecipe;
        internal static ConfigEntry<string> LevelRadii;
        internal static ConfigEntry<string> LevelRequests;
        internal static ConfigEntry<float> ExtensionRange;
        internal static ConfigEntry<string> ScalesRecipe;
        internal static ConfigEntry<string> VaultRecipe;
        internal static ConfigEntry<string> ShelfRecipe;
        internal static ConfigEntry<string> SorterRecipe;
        internal static ConfigEntry<int> AutoCategoryReleaseMinutes;
        internal static ConfigEntry<int> ResortCooldownMinutes;
        internal static ConfigEntry<int> RequestContractsMax;
        internal static ConfigEntry<bool> SearchEnabled;
        internal static ConfigEntry<bool> SummaryEnabled;
        internal static ConfigEntry<bool> RequestsEnabled;
        internal static ConfigEntry<bool> ReserveEnabled;
        internal static ConfigEntry<int> ReserveExpiryDays;
        internal static ConfigEntry<bool> LabelsEnabled;

        internal static ConfigEntry<bool> ContractsEnabled;
        internal static ConfigEntry<string> BoardRecipe;
        internal static ConfigEntry<int> GroupContractsOnBoard;
        internal static ConfigEntry<int> PersonalOffers;
        internal static ConfigEntry<int> PersonalMaxActive;
        internal static ConfigEntry<int> PersonalRerollsPerDay;
        internal static ConfigEntry<int> RefreshEveryDays;
        internal static ConfigEntry<float> GroupAmountPerPlayer;
        internal static ConfigEntry<float> RequestContractRewardShare;
        internal static ConfigEntry<bool> ChainsEnabled;
        internal static ConfigEntry<bool> WeeklyEnabled;
        internal static ConfigEntry<int> WeeklyLengthDays;

        internal static ConfigEntry<float> CoinMultiplier;
        internal static ConfigEntry<float> MaterialMultiplier;
        internal static ConfigEntry<int> DailyMaterialCapPerPlayer;
        internal static ConfigEntry<float> RunestoneChance;
        internal static ConfigEntry<float> WeeklyRewardMultiplier;

        internal static ConfigEntry<bool> IgnoreTamed;
        internal static ConfigEntry<bool> IgnoreSummoned;
        internal static ConfigEntry<float> MinDamageShareForKill;
        internal static ConfigEntry<int> DepositCooldownMinutes;
        internal static ConfigEntry<bool> IgnoreSelfDroppedPickups;
        internal static ConfigEntry<bool> IgnoreDeconstructedPieces;

        internal static ConfigEntry<bool> LegendsEnabled;
        internal static ConfigEntry<float> LegendCheckMinutes;
        internal static ConfigEntry<float> LegendSpawnChance;
        internal static ConfigEntry<int> LegendLifetimeDays;
        internal static ConfigEntry<float> LegendAreaRadius;
        internal static ConfigEntry<float> LegendRewardMultiplier;
        internal static ConfigEntry<float> LegendHealthPerPlayer;
        internal static ConfigEntry<float> LegendPower;

        internal static ConfigEntry<bool> InvasionsEnabled;
        internal static ConfigEntry<float> InvasionCheckMinutes;
        internal static ConfigEntry<float> InvasionChance;
        internal static ConfigEntry<float> InvasionCooldownHours;
        internal static ConfigEntry<int> InvasionMinPlayers;
        internal static ConfigEntry<float> InvasionPrepMinutes;
        internal static ConfigEntry<float> InvasionMarchMinutes;
        internal static ConfigEntry<float> InvasionDistance;
        internal static ConfigEntry<float> InvasionBaseRadius;
        internal static ConfigEntry<float> InvasionInterceptRadius;
        internal static ConfigEntry<float> InvasionSizePerPlayer;
        internal static ConfigEntry<float> InvasionRewardMultiplier;
        internal static ConfigEntry<int> InvasionMinStars;
        internal static ConfigEntry<float> InvasionExtraStarChance;

        internal static ConfigEntry<bool> CaravanEnabled;
        internal static ConfigEntry<int> CaravanIntervalDays;
        internal static ConfigEntry<float> CaravanStayMinutes;
        internal static ConfigEntry<int> CaravanMinPlayers;
        internal static ConfigEntry<int> CaravanOffers;
        internal static ConfigEntry<float> CaravanBuyPriceMultiplier;
        internal static ConfigEntry<float> CaravanSellPriceMultiplier;
        internal static ConfigEntry<int> CaravanGearOffers;
        internal static ConfigEntry<int> CaravanPurse;
        internal static ConfigEntry<float> CaravanGearPriceMultiplier;

        internal static ConfigEntry<bool> AltarEnabled;
        internal static ConfigEntry<string> AltarRecipe;
        internal static ConfigEntry<float> FavorMultiplier;
        internal static ConfigEntry<float> BlessingStrength;
        internal static ConfigEntry<float> BlessingMinutes;

        internal static ConfigEntry<bool> WardEnabled;
        internal static ConfigEntry<string> WardRecipe;
        internal static ConfigEntry<string> WardRecipe2;
        internal static ConfigEntry<string> WardRecipe3;
        internal static ConfigEntry<string> WardRecipe4;
        internal static ConfigEntry<string> WardRadii;
        internal static ConfigEntry<bool> WardScareWeak;
        internal static ConfigEntry<float> WardBuildingProtection;
        internal static ConfigEntry<bool> WardWarnings;

        internal static ConfigEntry<bool> BloodMoonEnabled;
        internal static ConfigEntry<float> BloodMoonChance;
        internal static ConfigEntry<int> BloodMoonMinDays;
        internal static ConfigEntry<float> BloodMoonMonsterDamage;
        internal static ConfigEntry<float> BloodMoonStarChance;
        internal static ConfigEntry<int> BloodMoonLoot;
        internal static ConfigEntry<int> BloodMoonContracts;
        internal static ConfigEntry<float> BloodMoonTrophies;
        internal static ConfigEntry<bool> BloodMoonNoSleep;
        internal static ConfigEntry<bool> BloodMoonRedSky;
        internal static ConfigEntry<bool> BloodMoonMusic;

        internal static ConfigEntry<bool> TavernEnabled;
        internal static ConfigEntry<string> CounterRecipe;
        internal static ConfigEntry<string> BarrelRecipe;
        internal static ConfigEntry<string> HearthRecipe;
        internal static ConfigEntry<string> FeastTableRecipe;
        internal static ConfigEntry<int> MeadMinutes;
        internal static ConfigEntry<float> DrunkDecayMinutes;
        internal static ConfigEntry<int> HangoverMinutes;
        internal static ConfigEntry<bool> DrunkEffects;
        internal static ConfigEntry<int> FeastMinutes;
        internal static ConfigEntry<float> FeastMaxPower;
        internal static ConfigEntry<bool> SoloFeast;
        internal static ConfigEntry<float> SoloFeastPower;
        internal static ConfigEntry<int> CelebrationMinutes;
        internal static ConfigEntry<int> CelebrationBuffMinutes;
        internal static ConfigEntry<bool> KeeperGreets;
        internal static ConfigEntry<bool> TitlePerks;

        internal static ConfigSync Sync { get; private set; }

        private const string RecipeRu =
            "Предмет:количество через запятую. Применяется сразу; в игре по сети " +
            "действует значение сервера.";
        private const string RecipeEn =
            "Item:amount, comma separated. Applies at once; in multiplayer the " +
            "server's value is used.";

        private static ConfigFile _config;
        private static int _order;
        private static (string order, string ru, string en) _section;

        private static readonly (string order, string ru, string en) General =
            ("1. Общее", "1. Общее", "1. General");

        private static readonly (string order, string ru, string en) Storage =
            ("2. Склад", "2. Склад", "2. Storage");

        private static readonly (string order, string ru, string en) Contracts =
            ("3. Контракты", "3. Контракты", "3. Contracts");

        private static readonly (string order, string ru, string en) Rewards =
            ("4. Награды", "4. Награды", "4. Rewards");

        private static readonly (string order, string ru, string en) AntiAbuse =
            ("5. Защита от абуза", "5. Защита от абуза", "5. Anti-abuse");

        private static readonly (string order, string ru, string en) Legends =
            ("6. Именные чудовища", "6. Именные чудовища", "6. Legends");

        private static readonly (string order, string ru, string en) Invasions =
            ("7. Вторжения", "7. Вторжения", "7. Invasions");

        private static readonly (string order, string ru, string en) Caravan =
            ("8. Караван", "8. Караван", "8. Caravan");

        private static readonly (string order, string ru, string en) Altar =
            ("9. Алтарь богов", "9. Алтарь богов", "9. Gods' altar");

        private static readonly (string order, string ru, string en) WardSection =
            ("10. Оберег", "10. Оберег", "10. Ward");

        private static readonly (string order, string ru, string en) BloodMoonSection =
            ("11. Кровавая луна", "11. Кровавая луна", "11. Blood moon");

        private static readonly (string order, string ru, string en) TavernSection =
            ("12. Таверна", "12. Таверна", "12. Tavern");

        // Версия миграций настроек: переносы старых дефолтов на новые.
        private const int CurrentConfigVersion = 3;

        internal static void Bind(ConfigFile config)
        {
            _config = config;
            var sync = new ConfigSync("belnoto.utilsandextras")
            {
                DisplayName = "Skald's Board",
                CurrentVersion = "1.6.1",
                MinimumRequiredVersion = "1.6.1",
                ModRequired = true,
            };
            Sync = sync;

            Section(General);
            Language = Add("Language", LanguageChoice.Auto,
                ("Язык", "Language"),
                ("Auto — по языку игры: русский и белорусский → русский; украинский, " +
                    "французский, немецкий, польский — свои; остальные → английский. " +
                    "Переводы — в BepInEx/config/ValdeTra/lang/, их можно править.",
                 "Auto follows the game language: Russian and Belarusian → Russian; " +
                    "Ukrainian, French, German, Polish → their own; anything else → " +
                    "English. Translations are in BepInEx/config/ValdeTra/lang/ " +
                    "and can be edited."),
                null, ConfigSyncMode.ClientOnly);
            LockConfig = Add("LockConfig", true,
                ("Блокировка настроек", "Lock settings"),
                ("Если включено, менять серверные настройки могут только администраторы сервера.",
                 "When on, only server administrators can change server-side settings."));
            sync.AddLockingConfigEntry(LockConfig);
            Enabled = Add("Enabled", true,
                ("Мод включён", "Mod enabled"),
                ("Главный выключатель всех функций мода.",
                 "Master switch for every feature of the mod."));

            TopBarsEnabled = Add("TopBarsEnabled", true,
                ("Полосы легенд и вторжений", "Legend and invasion bars"),
                ("Вверху экрана: здоровье легенды, с которой идёт бой рядом, и сколько воинов " +
                    "набега уже пало (у каждого игрока своё).",
                 "At the top of the screen: the health of a legend fighting nearby, and how " +
                    "many of the invading warband have fallen (each player decides)."),
                null, ConfigSyncMode.ClientOnly);
            BannersEnabled = Add("BannersEnabled", true,
                ("Крупные объявления", "Big banners"),
                ("Крупная надпись посреди экрана, когда приходит или отбито вторжение, появляется " +
                    "или падает легенда, восходит кровавая луна (у каждого игрока своё).",
                 "Large text in the middle of the screen when an invasion comes or is repelled, a " +
                    "legend appears or falls, or a blood moon rises (each player decides)."),
                null, ConfigSyncMode.ClientOnly);
            LootBeamsEnabled = Add("LootBeamsEnabled", true,
                ("Лучи над добычей легенд", "Beams over legend loot"),
                ("Столб света цвета редкости над вещами, выпавшими с легенды, пока их не подберут " +
                    "(у каждого игрока своё).",
                 "A pillar of light in the rarity's colour over items a legend dropped, until they " +
                    "are picked up (each player decides)."),
                null, ConfigSyncMode.ClientOnly);

            Section(Storage);
            StorageTableRecipe = Add("StorageTableRecipe", "FineWood:8,BronzeNails:10",
                ("Рецепт стола склада", "Storage table recipe"),
                (RecipeRu + " Раскладку по сундукам делает SmartContainers.",
                 RecipeEn + " Sorting items into chests is done by SmartContainers."));
            LevelRadii = Add("LevelRadii", "30,40,55,70",
                ("Радиус базы по уровням, м", "Base radius per level, m"),
                ("Через запятую, для уровней стола 1–4. Сводка, поиск и заявки видят только сундуки " +
                    "в этом радиусе. Удалённого доступа к сундукам нет — только просмотр.",
                 "Comma separated, for table levels 1–4. Overview, search and requests only see " +
                    "chests within this radius. Chests are never accessed remotely — view only."));
            LevelRequests = Add("LevelRequests", "2,4,6,8",
                ("Заявок по уровням", "Requests per level"),
                ("Через запятую, для уровней стола 1–4: сколько заявок может быть открыто " +
                    "одновременно.",
                 "Comma separated, for table levels 1–4: how many requests can be open at once."));
            ExtensionRange = Add("ExtensionRange", 5f,
                ("Дальность расширений, м", "Extension range, m"),
                ("Расширение поднимает уровень стола, если стоит не дальше этого.",
                 "An extension raises the table level if it stands within this distance."),
                new AcceptableValueRange<float>(2f, 15f));
            ScalesRecipe = Add("ScalesRecipe", "FineWood:6,Bronze:4", ("Рецепт «Счётные весы» (уровень 2)", "\"Counting scales\" recipe (level 2)"), (RecipeRu, RecipeEn));
            VaultRecipe = Add("VaultRecipe", "RoundLog:10,Iron:6", ("Рецепт «Сундук-сейф» (уровень 3)", "\"Strongbox\" recipe (level 3)"), (RecipeRu, RecipeEn));
            ShelfRecipe = Add("ShelfRecipe", "FineWood:10,Silver:6", ("Рецепт «Стеллаж с картой» (уровень 4)", "\"Map shelf\" recipe (level 4)"), (RecipeRu, RecipeEn));
            SorterRecipe = Add("SorterRecipe", "FineWood:10,BlackMetal:6", ("Рецепт «Распределитель» (уровень 5)", "\"Sorter\" recipe (level 5)"), (RecipeRu, RecipeEn));
            AutoCategoryReleaseMinutes = Add("AutoCategoryReleaseMinutes", 10,
                ("Авто-категория пустого сундука снимается через, минут", "An empty chest's automatic category is released after, minutes"),
                ("Распределитель сам назначает категорию сундуку; если сундук столько простоял пустым, категория снимается.",
                 "The sorter stamps a category on a chest by itself; a chest left empty this long loses it."),
                new AcceptableValueRange<int>(1, 1440));
            ResortCooldownMinutes = Add("ResortCooldownMinutes", 10,
                ("Переразложить можно раз в, минут", "Re-sort can be run once every, minutes"),
                ("Сколько ждать между двумя «Переразложить» на одном столе.",
                 "How long to wait between two re-sorts of one table."),
                new AcceptableValueRange<int>(0, 240));
            RequestContractsMax = Add("RequestContractsMax", 6,
                ("Контрактов из заявок на доске", "Request contracts on the board"),
                ("Со 3-го уровня стола заявки попадают на доску как групповые контракты на поставку; " +
                    "не больше стольких одновременно.",
                 "From table level 3, requests go up on the board as group delivery contracts; " +
                    "at most this many at once."),
                new AcceptableValueRange<int>(0, 20));
            SearchEnabled = Add("SearchEnabled", true,
                ("Поиск по складу", "Storage search"),
                ("Поиск предмета по сундукам базы с подсветкой найденных.",
                 "Search the base chests for an item and highlight where it is."));
            SummaryEnabled = Add("SummaryEnabled", true,
                ("Сводка склада", "Storage overview"),
                ("Таблица: сколько каждого ресурса во всех сундуках базы.",
                 "A table of how much of every resource is in all base chests."));
            RequestsEnabled = Add("RequestsEnabled", true,
                ("Заявки", "Requests"),
                ("Строители указывают, что нужно для проекта, сводка показывает дефицит.",
                 "Builders list what a project needs; the overview shows what is missing."));
            ReserveEnabled = Add("ReserveEnabled", true,
                ("Резерв под заявки", "Reserves for requests"),
                ("Со 2-го уровня стола ресурсы можно отложить под заявку: забрать их может только " +
                    "автор заявки или администратор.",
                 "From table level 2, resources can be set aside for a request: only its author " +
                    "or an administrator can take them."));
            ReserveExpiryDays = Add("ReserveExpiryDays", 5,
                ("Срок резерва, игровых дней", "Reserve duration, game days"),
                ("Через сколько игровых дней резерв снимается сам, если заявку не закрыли.",
                 "After how many game days a reserve lifts by itself if the request is still open."),
                new AcceptableValueRange<int>(1, 30));
            LabelsEnabled = Add("LabelsEnabled", true,
                ("Содержимое сундуков", "Chest contents"),
                ("Показывать при наведении на сундук, что в нём лежит.",
                 "Show what a chest holds when you hover over it."));

            Section(Contracts);
            ContractsEnabled = Add("ContractsEnabled", true,
                ("Доска контрактов включена", "Contract board enabled"),
                ("", ""));
            BoardRecipe = Add("BoardRecipe", "Wood:10,FineWood:4,Resin:4", ("Рецепт доски контрактов", "Contract board recipe"), (RecipeRu, RecipeEn));
            GroupContractsOnBoard = Add("GroupContractsOnBoard", 4,
                ("Групповых контрактов на доске", "Group contracts on the board"),
                ("Сколько групповых контрактов висит на доске одновременно.",
                 "How many group contracts are on the board at once."),
                new AcceptableValueRange<int>(1, 8));
            PersonalOffers = Add("PersonalOffers", 6,
                ("Личных предложений", "Personal offers"),
                ("Из скольких личных контрактов игрок выбирает.",
                 "How many personal contracts a player chooses from."),
                new AcceptableValueRange<int>(1, 12));
            PersonalMaxActive = Add("PersonalMaxActive", 3,
                ("Личных контрактов одновременно", "Personal contracts at once"),
                ("Сколько личных контрактов игрок может держать взятыми.",
                 "How many personal contracts a player can hold."),
                new AcceptableValueRange<int>(1, 6));
            PersonalRerollsPerDay = Add("PersonalRerollsPerDay", 1,
                ("Перебросов в день", "Rerolls per day"),
                ("Сколько раз за игровой день игрок может обновить личные предложения.",
                 "How many times per game day a player can refresh personal offers."),
                new AcceptableValueRange<int>(0, 5));
            RefreshEveryDays = Add("RefreshEveryDays", 1,
                ("Обновление доски, игровых дней", "Board refresh, game days"),
                ("Как часто доска выдаёт новые контракты.",
                 "How often the board hands out new contracts."),
                new AcceptableValueRange<int>(1, 7));
            GroupAmountPerPlayer = Add("GroupAmountPerPlayer", 0.6f,
                ("Рост объёма за игрока", "Amount growth per player"),
                ("Групповой объём = базовый × (1 + это × (игроков онлайн − 1)), но не больше ×2.5 " +
                    "(плавание — ×2, цели на 1–3 штуки — не больше 4). 0 — объём не зависит от онлайна.",
                 "Group amount = base × (1 + this × (players online − 1)), at most ×2.5 (sailing ×2, " +
                    "targets of 1–3 at most 4). 0 makes it independent of who is online."),
                new AcceptableValueRange<float>(0f, 2f));
            RequestContractRewardShare = Add("RequestContractRewardShare", 0.5f,
                ("Награда за контракты из заявок", "Request contract reward"),
                ("Доля обычной награды для контрактов, созданных из заявок склада: свои же нужды " +
                    "базы не должны быть фермой наград.",
                 "Share of the normal reward for contracts made from storage requests: the base's " +
                    "own needs should not be a reward farm."),
                new AcceptableValueRange<float>(0f, 1f));
            ChainsEnabled = Add("ChainsEnabled", true,
                ("Цепочки контрактов", "Contract chains"),
                ("Связанные контракты из нескольких шагов.",
                 "Linked contracts of several steps."));
            WeeklyEnabled = Add("WeeklyEnabled", true,
                ("Контракт недели", "Weekly contract"),
                ("Один большой групповой контракт на неделю.",
                 "One big group contract per week."));
            WeeklyLengthDays = Add("WeeklyLengthDays", 7,
                ("Длина «недели», игровых дней", "\"Week\" length, in-game days"),
                ("Сколько игровых дней (суток Valheim, около 30 реальных минут каждые) длится " +
                    "контракт недели.",
                 "How many in-game days (Valheim days, about 30 real minutes each) the weekly " +
                    "contract lasts."),
                new AcceptableValueRange<int>(3, 60));

            Section(Rewards);
            CoinMultiplier = Add("CoinMultiplier", 1f, ("Множитель монет", "Coin multiplier"), ("", ""), new AcceptableValueRange<float>(0f, 5f));
            MaterialMultiplier = Add("MaterialMultiplier", 1f, ("Множитель материалов зачарования", "Enchanting material multiplier"), ("", ""), new AcceptableValueRange<float>(0f, 5f));
            DailyMaterialCapPerPlayer = Add("DailyMaterialCapPerPlayer", 20,
                ("Лимит материалов в день на игрока", "Daily material cap per player"),
                ("Сколько материалов EpicLoot (пыль, эссенция, реагенты) игрок может получить " +
                    "с контрактов за реальные сутки. Сверх лимита награда выдаётся монетами.",
                 "How many EpicLoot materials (dust, essence, reagents) a player can earn from " +
                    "contracts per real day. Beyond the cap the reward is paid in coins."),
                new AcceptableValueRange<int>(0, 500));
            RunestoneChance = Add("RunestoneChance", 0.1f,
                ("Шанс руны за сложный контракт", "Runestone chance for hard contracts"),
                ("Шанс получить руну EpicLoot за контракт высокой сложности.",
                 "Chance of an EpicLoot runestone for a hard contract."),
                new AcceptableValueRange<float>(0f, 1f));
            WeeklyRewardMultiplier = Add("WeeklyRewardMultiplier", 3f, ("Множитель награды контракта недели", "Weekly contract reward multiplier"), ("", ""), new AcceptableValueRange<float>(1f, 10f));

            Section(AntiAbuse);
            IgnoreTamed = Add("IgnoreTamed", false,
                ("Не засчитывать прирученных", "Ignore tamed creatures"),
                ("Убийства прирученных существ не идут в контракты.",
                 "Killing tamed creatures does not count for contracts."));
            IgnoreSummoned = Add("IgnoreSummoned", false,
                ("Не засчитывать призванных", "Ignore summoned creatures"),
                ("Убийства призванных и выведенных игроками существ не идут в контракты.",
                 "Killing creatures summoned or bred by players does not count for contracts."));
            MinDamageShareForKill = Add("MinDamageShareForKill", 0f,
                ("Минимальная доля урона", "Minimum damage share"),
                ("Какую долю здоровья моба надо снять, чтобы убийство засчиталось в контракт.",
                 "Share of a creature's health you must deal for its kill to count for a contract."),
                new AcceptableValueRange<float>(0f, 1f));
            DepositCooldownMinutes = Add("DepositCooldownMinutes", 0,
                ("Защита от «положил-забрал», мин", "Take-and-return guard, minutes"),
                ("Предметы, забранные со склада, не засчитываются как вклад, если их снова положить " +
                    "в течение этого времени.",
                 "Items taken from storage do not count as a contribution if they are put back " +
                    "within this time."),
                new AcceptableValueRange<int>(0, 240));
            IgnoreSelfDroppedPickups = Add("IgnoreSelfDroppedPickups", false,
                ("Не засчитывать выброшенное", "Ignore dropped items"),
                ("Подобранные предметы, которые игроки сами выбросили, не считаются добычей.",
                 "Picking up items that players dropped themselves does not count as gathering."));
            IgnoreDeconstructedPieces = Add("IgnoreDeconstructedPieces", false,
                ("Стройка: учитывать сносы", "Building: count demolitions"),
                ("Снесённые постройки вычитаются из контрактов на стройку.",
                 "Demolished pieces are subtracted from building contracts."));

            Section(Legends);
            LegendsEnabled = Add("LegendsEnabled", true,
                ("Именные чудовища включены", "Legends enabled"),
                ("Легендарные существа с именами изредка появляются рядом с игроками. Список — в " +
                    "BepInEx/config/ValdeTra/legends.yaml.",
                 "Named legendary creatures now and then appear near players. The list is in " +
                    "BepInEx/config/ValdeTra/legends.yaml."));
            LegendCheckMinutes = Add("LegendCheckMinutes", 20f,
                ("Проверка появления, минут", "Spawn check, minutes"),
                ("Как часто (в реальных минутах) сервер решает, не появиться ли легенде.",
                 "How often (in real minutes) the server decides whether a legend appears."),
                new AcceptableValueRange<float>(1f, 240f));
            LegendSpawnChance = Add("LegendSpawnChance", 0.35f,
                ("Шанс появления", "Spawn chance"),
                ("Шанс при каждой проверке, если сейчас нет живой легенды.",
                 "Chance at each check while no legend is alive."),
                new AcceptableValueRange<float>(0f, 1f));
            LegendLifetimeDays = Add("LegendLifetimeDays", 2,
                ("Сколько живёт легенда, игровых дней", "Legend lifetime, game days"),
                ("Если её не убили за это время, она уходит.",
                 "If nobody kills it within this time, it leaves."),
                new AcceptableValueRange<int>(1, 10));
            LegendAreaRadius = Add("LegendAreaRadius", 120f,
                ("Радиус области на карте, м", "Map area radius, m"),
                ("Метка на карте — область, где-то внутри которой бродит легенда.",
                 "The map mark is an area somewhere inside which the legend roams."),
                new AcceptableValueRange<float>(30f, 400f));
            LegendRewardMultiplier = Add("LegendRewardMultiplier", 1f,
                ("Множитель награды", "Reward multiplier"), ("", ""),
                new AcceptableValueRange<float>(0f, 5f));
            LegendHealthPerPlayer = Add("LegendHealthPerPlayer", 0.35f,
                ("Здоровье за игрока онлайн", "Health per player online"),
                ("Здоровье легенды × (1 + это × (игроков онлайн − 1)): на десятерых при 0.35 — примерно " +
                    "вчетверо больше. 0 — не зависит от онлайна.",
                 "Legend health × (1 + this × (players online − 1)): with ten players at 0.35, " +
                    "about four times as much. 0 makes it independent of who is online."),
                new AcceptableValueRange<float>(0f, 2f));
            LegendPower = Add("LegendPower", 1.1f,
                ("Сила легенд", "Legend power"),
                ("Множитель здоровья и урона всех легенд (поверх legends.yaml и потолка max_health). " +
                    "1.1 — на 10% сильнее.",
                 "Multiplies every legend's health and damage (on top of legends.yaml and its " +
                    "max_health cap). 1.1 is 10% stronger."),
                new AcceptableValueRange<float>(0.5f, 5f));

            Section(Invasions);
            InvasionsEnabled = Add("InvasionsEnabled", true,
                ("Вторжения включены", "Invasions enabled"),
                ("Отряды врагов текущего биома идут на базу — к столу склада. Составы — в " +
                    "BepInEx/config/ValdeTra/invasions.yaml.",
                 "Warbands of the current biome march on a base — a storage table. Their make-up is " +
                    "in BepInEx/config/ValdeTra/invasions.yaml."));
            InvasionCheckMinutes = Add("InvasionCheckMinutes", 120f,
                ("Проверка вторжения, минут", "Invasion check, minutes"),
                ("Как часто (в реальных минутах) сервер решает, не начать ли вторжение. Для сравнения: " +
                    "ванильные рейды — раз в 46 минут с шансом около 20%.",
                 "How often (in real minutes) the server decides whether an invasion starts. For " +
                    "comparison, vanilla raids roll every 46 minutes at about 20%."),
                new AcceptableValueRange<float>(5f, 1440f));
            InvasionChance = Add("InvasionChance", 0.15f,
                ("Шанс вторжения", "Invasion chance"),
                ("Шанс при каждой проверке, если сейчас нет вторжения.",
                 "Chance at each check while no invasion is under way."),
                new AcceptableValueRange<float>(0f, 1f));
            InvasionCooldownHours = Add("InvasionCooldownHours", 12f,
                ("Перерыв между вторжениями, часов", "Cooldown between invasions, hours"),
                ("Сколько реальных часов после конца вторжения новое не начнётся само. Переживает " +
                    "перезапуск сервера. Команда lc_invasion start его не учитывает.",
                 "Real hours after an invasion ends before another can start by itself. Survives " +
                    "server restarts. The lc_invasion start command ignores it."),
                new AcceptableValueRange<float>(0f, 168f));
            InvasionMinPlayers = Add("InvasionMinPlayers", 2,
                ("Минимум игроков онлайн", "Minimum players online"),
                ("Сколько игроков должно быть в игре, чтобы вторжение могло начаться само.",
                 "How many players must be online for an invasion to start by itself."),
                new AcceptableValueRange<int>(1, 10));
            InvasionPrepMinutes = Add("InvasionPrepMinutes", 3f,
                ("Время на подготовку, минут", "Preparation time, minutes"),
                ("Сколько реальных минут проходит от объявления до выступления отряда.",
                 "Real minutes between the announcement and the warband setting off."),
                new AcceptableValueRange<float>(0f, 30f));
            InvasionMarchMinutes = Add("InvasionMarchMinutes", 15f,
                ("Время марша, минут", "March time, minutes"),
                ("За сколько реальных минут отряд доходит до базы.",
                 "Real minutes the warband needs to reach the base."),
                new AcceptableValueRange<float>(2f, 60f));
            InvasionDistance = Add("InvasionDistance", 1200f,
                ("Откуда идёт отряд, м", "Starting distance, m"),
                ("На каком расстоянии от базы отряд выступает. Если там только море, берётся точка " +
                    "ближе (до 40% этого).",
                 "How far from the base the warband sets off. If there is only sea out there, a " +
                    "closer point is taken (down to 40% of this)."),
                new AcceptableValueRange<float>(200f, 4000f));
            InvasionBaseRadius = Add("InvasionBaseRadius", 120f,
                ("Где отряд встаёт у базы, м", "Where the warband halts at the base, m"),
                ("На каком расстоянии от стола склада отряд останавливается и появляется, если его " +
                    "не перехватили. Бой начинается, когда игрок ближе к столу, чем это + 90 м.",
                 "How far from the storage table the warband halts and appears if nobody " +
                    "intercepted it. The fight starts once a player is closer to the table than " +
                    "this + 90 m."),
                new AcceptableValueRange<float>(30f, 150f));
            InvasionInterceptRadius = Add("InvasionInterceptRadius", 80f,
                ("Радиус перехвата, м", "Interception radius, m"),
                ("Как близко к идущему отряду нужно подойти, чтобы он вступил в бой. Нужно видеть " +
                    "отряд: холм или гора между вами и отрядом не дают перехвата, как и большой " +
                    "перепад высоты (больше 25 м).",
                 "How close to the marching warband a player must come for it to engage. The " +
                    "warband must be in sight: a hill or mountain between you, or more than 25 m " +
                    "of height difference, means no interception."),
                new AcceptableValueRange<float>(20f, 150f));
            InvasionSizePerPlayer = Add("InvasionSizePerPlayer", 0.5f,
                ("Размер отряда за игрока", "Warband size per player"),
                ("Число врагов × (1 + это × (игроков онлайн − 1)).",
                 "Number of enemies × (1 + this × (players online − 1))."),
                new AcceptableValueRange<float>(0f, 2f));
            InvasionRewardMultiplier = Add("InvasionRewardMultiplier", 1f,
                ("Множитель награды", "Reward multiplier"), ("", ""),
                new AcceptableValueRange<float>(0f, 5f));
            InvasionMinStars = Add("InvasionMinStars", 5,
                ("Минимум звёзд у бойцов", "Minimum stars per invader"),
                ("Сколько звёзд PathOfValheiman получает каждый боец отряда как минимум (с ними — " +
                    "его надбавки и модификаторы). Предводитель — на 2 больше.",
                 "The fewest PathOfValheiman stars every invader gets (with its scaling and " +
                    "modifiers). The leader gets 2 more."),
                new AcceptableValueRange<int>(0, 20));
            InvasionExtraStarChance = Add("InvasionExtraStarChance", 0.5f,
                ("Шанс каждой следующей звезды", "Chance of each further star"),
                ("Сверх минимума каждая следующая звезда выпадает с этим шансом, пока не выпадет " +
                    "промах. Сверху ограничивает только «Max stars» PathOfValheiman.",
                 "Above the minimum, each further star comes with this chance until a roll fails. " +
                    "Only PathOfValheiman's \"Max stars\" caps it."),
                new AcceptableValueRange<float>(0f, 0.95f));

            Section(Caravan);
            CaravanEnabled = Add("CaravanEnabled", true,
                ("Караван торговца включён", "Merchant caravan enabled"),
                ("Раз в несколько игровых дней к столу склада приезжает торговец: скупает излишки " +
                    "за монеты и продаёт редкий товар. Товары — в BepInEx/config/ValdeTra/caravan.yaml.",
                 "Every few in-game days a merchant comes to a storage table: buys surplus goods for " +
                    "coins and sells rare ones. The goods are in BepInEx/config/ValdeTra/caravan.yaml."));
            CaravanIntervalDays = Add("CaravanIntervalGameDays", 14,
                ("Караван приходит раз в, игровых дней", "Caravan comes every, in-game days"),
                ("Игровых дней (суток Valheim, около 30 реальных минут каждые) между приездами. " +
                    "Если в срок никого нет, караван приедет, когда кто-нибудь зайдёт.",
                 "In-game days (Valheim days, about 30 real minutes each) between visits. If nobody " +
                    "is on when it is due, it comes once someone joins."),
                new AcceptableValueRange<int>(1, 100));
            CaravanStayMinutes = Add("CaravanStayMinutes", 60f,
                ("Караван стоит, минут", "Caravan stays, minutes"),
                ("Сколько минут игры торговец стоит у базы. Пока на сервере никого нет, время не идёт.",
                 "Minutes of play the merchant stays at the base. The clock stops while nobody is on."),
                new AcceptableValueRange<float>(10f, 600f));
            CaravanMinPlayers = Add("CaravanMinPlayers", 1, ("Минимум игроков для приезда", "Players needed for a visit"), ("", ""), new AcceptableValueRange<int>(1, 10));
            CaravanOffers = Add("CaravanOffers", 20,
                ("Товаров за приезд", "Goods per visit"),
                ("Сколько разных товаров привозит торговец. Покупает он всё из списка wants открытых ступеней.",
                 "How many different goods the merchant brings. He buys everything in the wants list of the unlocked tiers."),
                new AcceptableValueRange<int>(1, 60));
            CaravanBuyPriceMultiplier = Add("CaravanBuyPriceMultiplier", 1f,
                ("Множитель цен торговца", "Merchant price multiplier"),
                ("Во сколько раз дороже или дешевле продаёт торговец.",
                 "How much more or less the merchant charges."),
                new AcceptableValueRange<float>(0.1f, 10f));
            CaravanSellPriceMultiplier = Add("CaravanSellPriceMultiplier", 1f,
                ("Множитель цен скупки", "Buy-back price multiplier"),
                ("Во сколько раз больше или меньше торговец платит за ваши ресурсы.",
                 "How much more or less the merchant pays for your resources."),
                new AcceptableValueRange<float>(0.1f, 10f));
            CaravanPurse = Add("CaravanPurse", 300,
                ("Кошелёк торговца", "Merchant's purse"),
                ("Сколько монет торговец может заплатить группе за ресурсы за один приезд, всего: это × " +
                    "«монеты за очко» текущего биома (Луга — 300, Болото — 540, Пепельные земли — 1320). " +
                    "0 — без ограничения.",
                 "Coins the merchant can pay the group for resources in one visit, in total: this × the " +
                    "current biome's coins per point (Meadows 300, Swamp 540, Ashlands 1320). 0 means no limit."),
                new AcceptableValueRange<int>(0, 10000));
            CaravanGearOffers = Add("CaravanGearOffers", 4,
                ("Зачарованных вещей за приезд", "Enchanted gear per visit"),
                ("Оружие и броня текущего биома, зачарованные EpicLoot при покупке: в первых двух " +
                    "биомах — магические, дальше редкие, эпические, легендарные; каждая четвёртая на " +
                    "ступень лучше. Без EpicLoot их нет.",
                 "Weapons and armour of the current biome, enchanted by EpicLoot when bought: Magic in " +
                    "the first two biomes, then Rare, Epic, Legendary; one in four is a step better. " +
                    "None without EpicLoot."),
                new AcceptableValueRange<int>(0, 12));
            CaravanGearPriceMultiplier = Add("CaravanGearPriceMultiplier", 1f,
                ("Множитель цен на снаряжение", "Gear price multiplier"),
                ("Цена вещи = 150 / 300 / 600 / 1100 / 1800 / 2800 монет по редкости × монет за очко " +
                    "текущего биома × это.",
                 "Price of a piece = 150 / 300 / 600 / 1100 / 1800 / 2800 coins by rarity × the " +
                    "current biome's coins per point × this."),
                new AcceptableValueRange<float>(0.1f, 10f));

            Section(Altar);
            AltarEnabled = Add("AltarEnabled", true,
                ("Алтарь богов включён", "Gods' altar enabled"),
                ("Дары богам и благословения группы. Боги, дары и благословения — в " +
                    "BepInEx/config/ValdeTra/gods.yaml.",
                 "Offerings to the gods and group blessings. Gods, offerings and blessings are in " +
                    "BepInEx/config/ValdeTra/gods.yaml."));
            AltarRecipe = Add("AltarRecipe", "Stone:30,FineWood:10,Resin:10", ("Рецепт алтаря", "Altar recipe"), (RecipeRu, RecipeEn));
            FavorMultiplier = Add("FavorMultiplier", 1f,
                ("Множитель нужной благосклонности", "Favour needed multiplier"),
                ("Больше — благословения реже: нужно больше даров.",
                 "Higher means rarer blessings: more offerings are needed."),
                new AcceptableValueRange<float>(0.1f, 10f));
            BlessingStrength = Add("BlessingStrength", 1f,
                ("Сила благословений", "Blessing strength"),
                ("Множитель всех бонусов благословений (кроме сопротивлений).",
                 "Scales every blessing bonus (except resistances)."),
                new AcceptableValueRange<float>(0.1f, 5f));
            BlessingMinutes = Add("BlessingMinutes", 30f,
                ("Длительность благословения, минут", "Blessing length, minutes"),
                ("Сколько минут игры длится благословение — одинаково, когда бы шкала ни заполнилась. " +
                    "Время идёт, только пока кто-то в игре; сон его не съедает. Повторное наполнение " +
                    "добавляет столько же, до двойного запаса.",
                 "Minutes of play a blessing lasts — the same whenever the bar fills. It only runs " +
                    "while someone is on, and sleeping does not eat it. Filling the bar again adds as " +
                    "much once more, up to twice the length in store."),
                new AcceptableValueRange<float>(5f, 240f));

            Section(WardSection);
            WardEnabled = Add("WardEnabled", true,
                ("Оберег включён", "Ward enabled"),
                ("Постройка, в радиусе которой мобы не появляются. Ванильные рейды по-прежнему " +
                    "приходят, но их мобы появляются за краем радиуса; вторжения и легенды оберег не трогает.",
                 "A piece within whose radius creatures do not spawn. Vanilla raids still come, but " +
                    "their creatures appear beyond the edge of the radius; invasions and legends are not affected."));
            WardRecipe = Add("WardRecipe", "Stone:30,FineWood:15,Bronze:5,SurtlingCore:5", ("Рецепт малого оберега", "Lesser ward recipe"), (RecipeRu, RecipeEn));
            WardRecipe2 = Add("WardRecipe2", "Stone:40,ElderBark:20,Iron:10,SurtlingCore:8", ("Рецепт оберега", "Ward recipe"), (RecipeRu, RecipeEn));
            WardRecipe3 = Add("WardRecipe3", "Obsidian:20,Silver:10,Crystal:5,Iron:10", ("Рецепт большого оберега", "Greater ward recipe"), (RecipeRu, RecipeEn));
            WardRecipe4 = Add("WardRecipe4", "BlackMetal:15,LinenThread:20,Silver:10,Crystal:10", ("Рецепт великого оберега", "Grand ward recipe"), (RecipeRu, RecipeEn));
            WardRadii = Add("WardRadii", "75,100,125,150", ("Радиусы оберегов, м", "Ward radii, m"), ("Малый, обычный, большой и великий оберег, через запятую.", "Lesser, normal, greater and grand ward, comma separated."));
            WardScareWeak = Add("WardScareWeak", true,
                ("Отпугивать слабых мобов", "Scare off weak creatures"),
                ("Мобы без звёзд, зашедшие в радиус, убегают. Рейды, вторжения, легенды и боссы не боятся.",
                 "Creatures without stars that walk into the radius flee. Raids, invasions, legends " +
                    "and bosses are not scared."));
            WardBuildingProtection = Add("WardBuildingProtection", 0.5f,
                ("Защита построек", "Building protection"),
                ("Насколько меньше урона мобы наносят постройкам в радиусе (0.5 — вдвое меньше). " +
                    "Урон от рейдов, вторжений и игроков не меняется.",
                 "How much less damage creatures deal to buildings in the radius (0.5 is half). " +
                    "Damage from raids, invasions and players is unchanged."),
                new AcceptableValueRange<float>(0f, 1f));
            WardWarnings = Add("WardWarnings", true,
                ("Предупреждать о врагах", "Warn about enemies"),
                ("Сообщение, когда враг заходит в радиус оберега (тем, кто на базе).",
                 "A message when an enemy enters the ward's radius (to those at the base)."),
                null, ConfigSyncMode.ClientOnly);

            Section(BloodMoonSection);
            BloodMoonEnabled = Add("BloodMoonEnabled", true,
                ("Кровавая луна включена", "Blood moon enabled"),
                ("Редкая ночь, о которой предупреждают днём: мобы злее, зато добыча, контракты и трофеи богаче.",
                 "A rare night announced in the afternoon: creatures are fiercer, but loot, contracts and trophies are richer."));
            BloodMoonChance = Add("BloodMoonChance", 0.12f,
                ("Шанс кровавой луны", "Blood moon chance"),
                ("Шанс каждого вечера, если с прошлой прошло достаточно дней.",
                 "Chance each evening, once enough days have passed since the last one."),
                new AcceptableValueRange<float>(0f, 1f));
            BloodMoonMinDays = Add("BloodMoonMinDays", 7, ("Не чаще, чем раз в, игровых дней", "No more often than every, in-game days"), ("", ""), new AcceptableValueRange<int>(1, 100));
            BloodMoonMonsterDamage = Add("BloodMoonMonsterDamage", 1.5f,
                ("Урон мобов", "Creature damage"),
                ("Множитель урона мобов в кровавую луну.",
                 "Creature damage multiplier under the blood moon."),
                new AcceptableValueRange<float>(1f, 5f));
            BloodMoonStarChance = Add("BloodMoonStarChance", 2f,
                ("Шанс звёзд", "Star chance"),
                ("Во сколько раз чаще появляющиеся мобы получают звёзды.",
                 "How many times more often spawning creatures get stars."),
                new AcceptableValueRange<float>(1f, 10f));
            BloodMoonLoot = Add("BloodMoonLoot", 2, ("Множитель добычи", "Loot multiplier"), ("", ""), new AcceptableValueRange<int>(1, 5));
            BloodMoonContracts = Add("BloodMoonContracts", 2, ("Множитель убийств для контрактов", "Kills count for contracts ×"), ("", ""), new AcceptableValueRange<int>(1, 5));
            BloodMoonTrophies = Add("BloodMoonTrophies", 3f,
                ("Трофеи для богов ×", "Trophies for the gods ×"),
                ("Во сколько раз больше благосклонности дают трофеи, принесённые в кровавую луну.",
                 "How much more favour trophies bring when offered under the blood moon."),
                new AcceptableValueRange<float>(1f, 10f));
            BloodMoonNoSleep = Add("BloodMoonNoSleep", true,
                ("Нельзя проспать", "Cannot be slept through"),
                ("В кровавую луну кровати не дают уснуть.",
                 "Beds do not let anyone sleep under the blood moon."));
            BloodMoonRedSky = Add("BloodMoonRedSky", true,
                ("Красное небо", "Red sky"),
                ("Окрашивать ночь в красный (у каждого игрока своё).",
                 "Tint the night red (each player decides)."),
                null, ConfigSyncMode.ClientOnly);
            BloodMoonMusic = Add("BloodMoonMusic", true,
                ("Музыка при восходе", "Music when it rises"),
                ("Один раз проиграть свой трек, когда восходит луна. Файл: " +
                    "BepInEx/config/ValdeTra/music/bloodmoon.ogg (или .wav, .mp3).",
                 "Play your own track once when the moon rises. File: " +
                    "BepInEx/config/ValdeTra/music/bloodmoon.ogg (or .wav, .mp3)."),
                null, ConfigSyncMode.ClientOnly);

            Section(TavernSection);
            TavernEnabled = Add("TavernEnabled", true,
                ("Таверна включена", "Tavern enabled"),
                ("Стойка трактирщика с расширениями, хмельные медовухи, пир и праздник победы. " +
                    "Постройки появятся после перезапуска игры.",
                 "The innkeeper's counter with its extensions, tavern meads, feasts and victory " +
                    "celebrations. Pieces appear after the game restarts."));
            CounterRecipe = Add("CounterRecipe", "Wood:20,FineWood:8,Resin:6", ("Рецепт стойки трактирщика", "Innkeeper's counter recipe"), (RecipeRu, RecipeEn));
            BarrelRecipe = Add("BarrelRecipe", "Wood:12,Bronze:2,Resin:4", ("Рецепт бочки эля", "Ale barrel recipe"), (RecipeRu, RecipeEn));
            HearthRecipe = Add("HearthRecipe", "Stone:20,Iron:2,Wood:10", ("Рецепт очага с вертелом", "Spit hearth recipe"), (RecipeRu, RecipeEn));
            FeastTableRecipe = Add("FeastTableRecipe", "FineWood:10,Wood:10", ("Рецепт пиршественного стола", "Feast table recipe"), (RecipeRu, RecipeEn));
            MeadMinutes = Add("MeadMinutes", 10, ("Действие медовухи, минут", "Mead effect, minutes"), ("", ""), new AcceptableValueRange<int>(1, 120));
            DrunkDecayMinutes = Add("DrunkDecayMinutes", 2f, ("Хмель спадает на 1 за, минут", "Drunkenness drops by 1 every, minutes"), ("", ""), new AcceptableValueRange<float>(0.5f, 60f));
            HangoverMinutes = Add("HangoverMinutes", 10,
                ("Похмелье, минут", "Hangover, minutes"),
                ("Похмелье бывает, если уснуть с хмелем 3 и больше. 0 — без похмелья.",
                 "A hangover follows sleeping with drunkenness 3 or more. 0 turns it off."),
                new AcceptableValueRange<int>(0, 60));
            DrunkEffects = Add("DrunkEffects", true,
                ("Эффекты опьянения", "Drunk effects"),
                ("Покачивание камеры и тела, икота, спотыкание и пьяные жесты (у каждого игрока " +
                    "своё; выключенные, они не видны и на других игроках). Бонусы и штрафы хмеля " +
                    "от этого не зависят.",
                 "Camera and body sway, hiccups, stumbling and drunken gestures (each player " +
                    "decides; when off, they are not shown on other players either). Drunkenness " +
                    "bonuses and penalties apply either way."),
                null, ConfigSyncMode.ClientOnly);
            FeastMinutes = Add("FeastMinutes", 40, ("Пир, минут", "Feast, minutes"), ("", ""), new AcceptableValueRange<int>(5, 240));
            FeastMaxPower = Add("FeastMaxPower", 1.8f,
                ("Наибольшая сила пира", "Greatest feast power"),
                ("Пир крепнет от числа участников и разнообразия блюд, но не сильнее этого множителя.",
                 "A feast grows with the number of guests and the variety of dishes, up to this multiplier."),
                new AcceptableValueRange<float>(1f, 5f));
            SoloFeast = Add("SoloFeast", true,
                ("Пир в одиночку (с Сигрун)", "Feast alone (with Sigrun)"),
                ("Если у стола только один гость, Сигрун поднимает кубок вместе с ним — пир идёт, но слабее.",
                 "With only one guest at the table, Sigrun raises a cup with them: the feast happens, only weaker."));
            SoloFeastPower = Add("SoloFeastPower", 0.7f,
                ("Сила пира в одиночку", "Solo feast power"),
                ("Множитель пира с одним гостем (разнообразие блюд его по-прежнему повышает). " +
                    "Компания из двоих — 1.0.",
                 "The feast multiplier with a single guest (variety of dishes still raises it). Two guests give 1.0."),
                new AcceptableValueRange<float>(0.1f, 1f));
            CelebrationMinutes = Add("CelebrationMinutes", 10, ("Праздник победы, минут", "Victory celebration, minutes"),
                ("Сколько длится праздник после отбитого рейда, убитой легенды или пережитой кровавой луны.",
                 "How long a celebration lasts after a repelled raid, a slain legend or a survived blood moon."),
                new AcceptableValueRange<int>(1, 60));
            CelebrationBuffMinutes = Add("CelebrationBuffMinutes", 30, ("Бафф праздника, минут", "Celebration buff, minutes"), ("", ""), new AcceptableValueRange<int>(1, 240));
            KeeperGreets = Add("KeeperGreets", true,
                ("Сигрун здоровается", "Sigrun greets"),
                ("Трактирщица сама заговаривает с подошедшими (у каждого игрока своё).",
                 "The innkeeper speaks to those who come near (each player decides)."),
                null, ConfigSyncMode.ClientOnly);
            TitlePerks = Add("TitlePerks", true,
                ("Умения титулов", "Title perks"),
                ("Носимый титул саги даёт свой небольшой бонус.",
                 "The saga title a player wears gives its small perk."));

            Migrate();
        }

        /// <summary>
        /// Переносит значения, оставленные на старом умолчании, на новые дефолты.
        /// Применённые шаги помечаются в скрытой записи ConfigVersion.
        /// </summary>
        private static void Migrate()
        {
            var marker = _config.Bind("1. Общее", "ConfigVersion", 0,
                new ConfigDescription(
                    "Internal: settings migrations already applied. Do not edit.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            if (marker.Value >= CurrentConfigVersion) return;

            int changed = 0;
            if (marker.Value < 1)
            {
                changed += Step(InvasionCheckMinutes, 60f, 120f);
                changed += Step(InvasionChance, 0.3f, 0.15f);
                changed += Step(InvasionDistance, 600f, 1200f);
                changed += Step(InvasionMarchMinutes, 10f, 15f);
                changed += Step(InvasionSizePerPlayer, 0.3f, 0.5f);
                if (CaravanOffers.Value == 16)
                {
                    CaravanOffers.Value = 20;
                    changed++;
                }
            }
            if (marker.Value < 2)
            {
                changed += Step(IgnoreTamed, true, false);
                changed += Step(IgnoreSummoned, true, false);
                changed += Step(MinDamageShareForKill, 0.1f, 0f);
                changed += Step(DepositCooldownMinutes, 30, 0);
                changed += Step(IgnoreSelfDroppedPickups, true, false);
                changed += Step(IgnoreDeconstructedPieces, true, false);
            }
            if (marker.Value < 3) changed += Step(DrunkDecayMinutes, 4f, 2f);
            marker.Value = CurrentConfigVersion;
            _config.Save();
            if (changed > 0)
                Plugin.Log.LogInfo($"Settings: {changed} old default values moved to the new defaults");
        }

        /// <summary>Старый дефолт заменяется новым; любое другое значение остаётся.</summary>
        private static int Step<T>(ConfigEntry<T> entry, T oldDefault, T newDefault)
        {
            if (!Equals(entry.Value, oldDefault)) return 0;
            entry.Value = newDefault;
            return 1;
        }

        /// <summary>
        /// Шаг для float: сравнение со старым дефолтом с допуском, а не точное.
        /// </summary>
        private static int Step(ConfigEntry<float> entry, float oldDefault, float newDefault)
        {
            if (Math.Abs(entry.Value - oldDefault) > 0.0001f) return 0;
            entry.Value = newDefault;
            return 1;
        }

        private static void Section((string order, string ru, string en) section) => _section = section;

        private static ConfigEntry<T> Add<T>(string key, T defaultValue,
            (string ru, string en) name, (string ru, string en) description,
            AcceptableValueBase acceptable = null,
            ConfigSyncMode mode = ConfigSyncMode.GroupSyncedByServerSettings)
        {
            var manager = new ConfigurationManagerAttributes
            {
                DispName = Loc.T(name.ru, name.en),
                Category = Loc.T(_section.ru, _section.en),
                Order = --_order,
            };
            var entry = _config.Bind(_section.order, key, defaultValue,
                new ConfigDescription(Loc.T(description.ru, description.en), acceptable, manager));
            Sync.AddConfigEntry(entry, mode);
            return entry;
        }
    }
}
