// Stand-in for the game's own content that the plug-in names (items, pieces, creatures, traders, effects): one table, and Load, which makes their prefabs.
using System;
using System.Collections.Generic;
using UnityEngine;
using T = ItemDrop.ItemData.ItemType;

public static class Vanilla
{
    public enum Kind
    {
        Item,
        Piece,
        Creature,
        Humanoid,
        Player,
        Trader,
        Effect,
        Location,
        Recipe,
        Pickable,
        Spawner,
        Event,
    }

    // Items: type, max stack, weight, value, food (health; stamina is half of it) and, in Extra,
    // the status effect a consumable gives. Pieces: features in Extra (see Build). Creatures:
    // health in Food, features in Extra. Locations: radius in Food. Recipes: the item made in
    // Token, how many in Stack, cost=Item:n,.. in Extra.
    public sealed class Entry
    {
        public string Name;
        public Kind Kind;
        public string Token;
        public T Type;
        public int Stack;
        public float Weight;
        public int Value;
        public float Food;
        public string Extra;
    }

    public static readonly Entry[] Entries =
    {
        It("Wood", "$item_wood", T.Material, 50, 2f),
        It("Stone", "$item_stone", T.Material, 50, 2f),
        It("Resin", "$item_resin", T.Material, 50, 0.3f),
        It("Coins", "$item_coins", T.Material, 999, 0.1f),
        It("Amber", "$item_amber", T.Material, 20, 0.1f, 5),
        It("Ruby", "$item_ruby", T.Material, 20, 0.1f, 20),
        It("Iron", "$item_iron", T.Material, 30, 1f),
        It("Bronze", "$item_bronze", T.Material, 30, 1f),
        It("Silver", "$item_silver", T.Material, 30, 1f),
        It("BlackMetal", "$item_blackmetal", T.Material, 30, 1f),
        It("RawMeat", "$item_rawmeat", T.Material, 20, 1f),
        It("CookedMeat", "$item_cookedmeat", T.Consumable, 20, 1f, 0, 30f),
        It("FishCooked", "$item_fishcooked", T.Consumable, 20, 1f, 0, 45f),
        It("Bread", "$item_bread", T.Consumable, 10, 1f, 0, 25f),
        It("MeadBaseTasty", "$item_meadbasetasty", T.Material, 1, 1f),
        It("MeadBaseStaminaMinor", "$item_meadbasestaminaminor", T.Material, 1, 1f),
        It("MeadBaseHealthMinor", "$item_meadbasehealthminor", T.Material, 1, 1f),
        It("MeadTasty", "$item_meadtasty", T.Consumable, 10, 1f, 0, 0f, "Potion_tasty"),
        It("MeadStaminaMinor", "$item_meadstaminaminor", T.Consumable, 10, 1f, 0, 0f, "Potion_stamina_minor"),
        It("MeadHealthMinor", "$item_meadhealthminor", T.Consumable, 10, 1f, 0, 0f, "Potion_health_minor"),
        It("TrophyEikthyr", "$item_trophy_eikthyr", T.Trophy, 20, 2f),
        It("TrophyTheElder", "$item_trophy_elder", T.Trophy, 20, 2f),
        It("TrophyBonemass", "$item_trophy_bonemass", T.Trophy, 20, 2f),
        It("TrophyDragonQueen", "$item_trophy_dragonqueen", T.Trophy, 20, 2f),
        It("TrophyGoblinKing", "$item_trophy_goblinking", T.Trophy, 20, 2f),
        It("TrophySeekerQueen", "$item_trophy_seekerqueen", T.Trophy, 20, 2f),
        It("TrophyFader", "$item_trophy_fader", T.Trophy, 20, 2f),
        It("TrophyWolf", "$item_trophy_wolf", T.Trophy, 20, 1f),
        It("TrophyDeer", "$item_trophy_deer", T.Trophy, 20, 1f),
        It("TrophyBoar", "$item_trophy_boar", T.Trophy, 20, 1f),
        It("Tankard", "$item_tankard", T.Misc, 1, 1f),
        It("TankardAnniversary", "$item_tankard_anniversary", T.Misc, 1, 1f),
        It("Lantern", "$item_lantern", T.Utility, 1, 1f),
        It("ShieldWood", "$item_shieldwood", T.Shield, 1, 4f),
        It("Carrot", "$item_carrot", T.Consumable, 50, 0.3f, 0, 10f),
        It("Turnip", "$item_turnip", T.Material, 50, 0.3f),
        It("Onion", "$item_onion", T.Consumable, 50, 0.3f, 0, 13f),
        It("Barley", "$item_barley", T.Material, 50, 0.2f),
        It("Flax", "$item_flax", T.Material, 50, 0.2f),
        It("CarrotSeeds", "$item_carrotseeds", T.Material, 100, 0.1f),
        It("TurnipSeeds", "$item_turnipseeds", T.Material, 100, 0.1f),
        It("OnionSeeds", "$item_onionseeds", T.Material, 100, 0.1f),
        It("VineberrySeeds", "$item_vineberryseeds", T.Material, 100, 0.1f),
        It("Raspberry", "$item_raspberries", T.Consumable, 50, 0.1f, 0, 7f),
        It("Blueberries", "$item_blueberries", T.Consumable, 50, 0.1f, 0, 8f),
        It("Cloudberry", "$item_cloudberries", T.Consumable, 50, 0.1f, 0, 13f),
        It("Vineberry", "$item_vineberry", T.Consumable, 50, 0.1f, 0, 30f),
        It("Dandelion", "$item_dandelion", T.Material, 50, 0.1f),
        It("Thistle", "$item_thistle", T.Material, 50, 0.1f),
        It("Fiddleheadfern", "$item_fiddleheadfern", T.Material, 50, 0.1f),
        It("Mushroom", "$item_mushroomcommon", T.Consumable, 50, 0.1f, 0, 15f),
        It("MushroomYellow", "$item_mushroomyellow", T.Consumable, 50, 0.1f, 0, 20f),
        It("MushroomBlue", "$item_mushroomblue", T.Consumable, 50, 0.1f, 0, 20f),
        It("MushroomJotunPuffs", "$item_jotunpuffs", T.Consumable, 50, 0.1f, 0, 25f),
        It("MushroomMagecap", "$item_magecap", T.Consumable, 50, 0.1f, 0, 25f),
        It("MushroomSmokePuff", "$item_smokepuff", T.Material, 50, 0.1f),
        It("FineWood", "$item_finewood", T.Material, 50, 2f),
        It("RoundLog", "$item_roundlog", T.Material, 50, 2f),
        It("ElderBark", "$item_elderbark", T.Material, 50, 2f),
        It("Flint", "$item_flint", T.Material, 50, 1f),
        It("Copper", "$item_copper", T.Material, 30, 1f),
        It("CopperOre", "$item_copperore", T.Material, 30, 10f),
        It("Tin", "$item_tin", T.Material, 30, 1f),
        It("TinOre", "$item_tinore", T.Material, 30, 10f),
        It("IronScrap", "$item_ironscrap", T.Material, 30, 10f),
        It("BronzeNails", "$item_bronzenails", T.Material, 100, 0.1f),
        It("SurtlingCore", "$item_surtlingcore", T.Material, 20, 1f),
        It("Obsidian", "$item_obsidian", T.Material, 50, 2f),
        It("Crystal", "$item_crystal", T.Material, 50, 1f),
        It("LinenThread", "$item_linenthread", T.Material, 50, 0.2f),
        It("DeerHide", "$item_deerhide", T.Material, 50, 1f),
        It("LeatherScraps", "$item_leatherscraps", T.Material, 50, 0.5f),
        It("TrollHide", "$item_trollhide", T.Material, 50, 2f),
        It("GreydwarfEye", "$item_greydwarfeye", T.Material, 50, 0.2f),
        It("NeckTail", "$item_necktail", T.Material, 20, 0.5f),
        It("DeerMeat", "$item_deer_meat", T.Material, 20, 1f),
        It("Honey", "$item_honey", T.Consumable, 50, 0.2f, 0, 8f),
        It("Bloodbag", "$item_bloodbag", T.Material, 50, 0.1f),
        It("FreezeGland", "$item_freezegland", T.Material, 50, 0.1f),
        It("Sap", "$item_sap", T.Material, 50, 0.1f),
        It("RoyalJelly", "$item_royaljelly", T.Material, 50, 0.1f),
        It("WrithanRoots", "$item_writhanroots", T.Material, 50, 0.1f),
        It("IceShard", "$item_iceshard", T.Material, 50, 0.1f),
        It("QueensJam", "$item_queensjam", T.Consumable, 10, 0.1f, 0, 14f),
        It("BarleyFlour", "$item_barleyflour", T.Material, 20, 0.5f),
        It("AmberPearl", "$item_amberpearl", T.Material, 50, 0.1f, 10),
        It("Acorn", "$item_oakseeds", T.Material, 100, 0.1f),
        It("BeechSeeds", "$item_beechseeds", T.Material, 100, 0.1f),
        It("FirCone", "$item_fircone", T.Material, 100, 0.1f),
        It("PineCone", "$item_pinecone", T.Material, 100, 0.1f),
        It("Fish1", "$animal_fish1", T.Fish, 1, 1f),
        It("Torch", "$item_torch", T.Utility, 1, 1f),
        It("SwordBronze", "$item_sword_bronze", T.Misc, 1, 2f),
        It("TrophyNeck", "$item_trophy_neck", T.Trophy, 20, 1f),
        It("TrophySkeleton", "$item_trophy_skeleton", T.Trophy, 20, 1f),
        It("TrophyGreydwarf", "$item_trophy_greydwarf", T.Trophy, 20, 1f),

        Pc("piece_workbench", "$piece_workbench", "cost=Wood:10 station=20"),
        Pc("piece_workbench_ext1", "$piece_workbench_ext1", "cost=Wood:5,Stone:2 ext=piece_workbench"),
        Pc("forge", "$piece_forge", "cost=Stone:4,Wood:4,Copper:6 station=20"),
        Pc("piece_cauldron", "$piece_cauldron", "cost=Iron:10 station=4"),
        Pc("piece_chest_wood", "$piece_chestwood", "cost=Wood:10 chest=5x2"),
        Pc("piece_chest", "$piece_chest", "cost=Wood:10,Iron:2 chest=6x4"),
        Pc("piece_table", "$piece_table", "cost=Wood:5 comfort=1:Table"),
        Pc("piece_table_oak", "$piece_table_oak", "cost=Wood:10 comfort=2:Table"),
        Pc("piece_blackmarble_table", "$piece_blackmarble_table", "cost=Stone:10 comfort=2:Table"),
        Pc("piece_bench01", "$piece_bench01", "cost=Wood:4 comfort=1:Chair seat"),
        Pc("piece_chair", "$piece_chair", "cost=Wood:2 comfort=1:Chair seat"),
        Pc("fire_pit", "$piece_firepit", "cost=Stone:5,Wood:2 comfort=1:Fire fire"),
        Pc("piece_groundtorch_wood", "$piece_groundtorchwood", "cost=Wood:2,Resin:2 fire"),
        Pc("piece_groundtorch", "$piece_groundtorch", "cost=Iron:2,Resin:2 fire"),
        Pc("piece_groundtorch_blue", "$piece_groundtorchblue", "cost=Iron:2,Resin:2 fire"),
        Pc("piece_groundtorch_green", "$piece_groundtorchgreen", "cost=Iron:2,Resin:2 fire"),
        Pc("piece_groundtorch_mist", "$piece_groundtorchmist", "cost=Iron:2,Resin:2 fire"),
        Pc("piece_walltorch", "$piece_walltorch", "cost=Iron:2,Resin:2 fire"),
        Pc("piece_brazierfloor01", "$piece_brazierfloor01", "cost=Bronze:5 fire"),
        Pc("itemstand", "$piece_itemstand", "cost=Wood:1 stand"),
        Pc("guard_stone", "$piece_guardstone", "cost=Stone:5 ward=32"),
        Pc("fermenter", "$piece_fermenter", "cost=Wood:30 ferment=MeadBaseTasty>MeadTasty;MeadBaseStaminaMinor>MeadStaminaMinor;MeadBaseHealthMinor>MeadHealthMinor"),
        Pc("piece_cookingstation", "$piece_cookingstation", "cost=Wood:2 cook=RawMeat>CookedMeat"),
        Pc("sign", "$piece_sign", "cost=Wood:1 sign"),
        Pc("Cart", "$tool_cart", "cost=Wood:20,Bronze:4"),
        Pc("wood_pole", "$piece_woodpole", "cost=Wood:1"),
        Pc("wood_pole_log", "$piece_woodpole_log", "cost=Wood:2"),
        Pc("wood_beam", "$piece_woodbeam", "cost=Wood:2"),
        Pc("wood_floor_1x1", "$piece_woodfloor1x1", "cost=Wood:1"),
        Pc("wood_wall_half", "$piece_woodwallhalf", "cost=Wood:1"),
        Pc("woodwall", "$piece_woodwall", "cost=Wood:2"),
        Pc("stone_floor_2x2", "$piece_stonefloor2x2", "cost=Stone:6"),
        Pc("stone_pillar", "$piece_stonepillar", "cost=Stone:5"),
        Pc("Karve", "$ship_karve", "cost=Wood:30,DeerHide:10 ship"),

        Cr(Kind.Effect, "sfx_levelup", "", 0f, "sound"),
        Cr(Kind.Effect, "sfx_wolf_alerted", "", 0f, "sound"),
        Cr(Kind.Effect, "sfx_eikthyr_alerted", "", 0f, "sound"),
        Cr(Kind.Creature, "Boar", "$enemy_boar", 10f, "trophy=TrophyBoar tame"),
        Cr(Kind.Creature, "Deer", "$enemy_deer", 10f, "trophy=TrophyDeer drop=DeerHide,DeerMeat"),
        Cr(Kind.Creature, "Wolf", "$enemy_wolf", 80f, "trophy=TrophyWolf alert=sfx_wolf_alerted biome=Mountain"),
        Cr(Kind.Creature, "Neck", "$enemy_neck", 5f),
        Cr(Kind.Humanoid, "Greyling", "$enemy_greyling", 20f),
        Cr(Kind.Humanoid, "Greydwarf", "$enemy_greydwarf", 40f, "trophy=TrophyGreydwarf objects"),
        Cr(Kind.Humanoid, "Skeleton", "$enemy_skeleton", 40f),
        Cr(Kind.Humanoid, "Troll", "$enemy_troll", 600f),
        Cr(Kind.Creature, "Eikthyr", "$enemy_eikthyr", 500f, "trophy=TrophyEikthyr boss=defeated_eikthyr alert=sfx_eikthyr_alerted"),
        Cr(Kind.Player, "Player", "$player", 25f, "levelup=sfx_levelup"),

        Cr(Kind.Trader, "Haldor", "$npc_haldor", 0f),
        Cr(Kind.Trader, "Hildir", "$npc_hildir", 0f),

        Cr(Kind.Effect, "sfx_lootspawn", "", 0f),
        Cr(Kind.Effect, "sfx_drink", "", 0f),
        Cr(Kind.Effect, "sfx_MeadBurp", "", 0f),
        Cr(Kind.Effect, "Rested", "$se_rested_name", 0f, "status"),

        Cr(Kind.Pickable, "Pickable_Carrot", "", 0f, "item=Carrot"),
        Cr(Kind.Pickable, "Pickable_Flint", "", 0f, "item=Flint"),
        Cr(Kind.Spawner, "Spawner_GreydwarfNest", "", 0f, "nest=Greydwarf"),
        Cr(Kind.Spawner, "Spawner_Wolf", "", 0f, "creature=Wolf"),
        Cr(Kind.Event, "army_eikthyr", "", 0f, "spawn=Boar,Neck"),

        Cr(Kind.Location, "Crypt2", "$location_crypt", 12f),
        Cr(Kind.Location, "Eikthyrnir", "$location_eikthyrnir", 20f),

        Rc("Recipe_Torch", "Torch", 1, "cost=Wood:1,Resin:1"),
        Rc("Recipe_ShieldWood", "ShieldWood", 1, "cost=Wood:10,Resin:4"),
        Rc("Recipe_SwordBronze", "SwordBronze", 1, "cost=Bronze:8,Wood:2"),
    };

    // The inactive holder of the templates: its children stay asleep, and their copies (which
    // have no parent) come out active.
    public static GameObject s_root;

    // Makes every entry's prefab once and registers it: items in ObjectDB.instance.m_items (an
    // ObjectDB is made when there is none), every prefab in ZNetScene.instance.m_prefabs and
    // m_namedPrefabs. Call it after the ZNetScene exists; calling it again adds nothing.
    public static void Load()
    {
        if (ZNetScene.instance == null)
        {
            throw new InvalidOperationException("Vanilla.Load needs a ZNetScene");
        }
        if (ObjectDB.instance == null)
        {
            ObjectDB.instance = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        }
        if (s_root == null)
        {
            s_root = new GameObject("VanillaPrefabs");
            s_root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_root);
        }
        // Items first, so pieces and creatures can point at them; each prefab is registered as
        // soon as it is made.
        foreach (Kind pass in new[] { Kind.Item, Kind.Piece })
        {
            foreach (Entry entry in Entries)
            {
                if ((pass == Kind.Item) != (entry.Kind == Kind.Item) || entry.Kind == Kind.Recipe || entry.Kind == Kind.Event || Prefab(entry.Name) != null)
                {
                    continue;
                }
                GameObject go = Build(entry);
                if (entry.Kind == Kind.Item)
                {
                    ObjectDB.instance.m_items.Add(go);
                    // The item's name in English, read from its prefab name: FineWood is "Fine wood".
                    string word = entry.Token.TrimStart('$');
                    if (!Localization.instance.m_translations.ContainsKey(word))
                    {
                        // The game takes its words from its own translation files. Here, an item's
                        // English word is made from its prefab name, and it is added only when
                        // that key is not yet known.
                        Localization.instance.AddWord(word, System.Text.RegularExpressions.Regex.Replace(entry.Name, "(?<=[a-z])(?=[A-Z0-9])", " ").ToLowerInvariant() is string words
                            ? char.ToUpperInvariant(words[0]) + words.Substring(1) : entry.Name);
                    }
                }
                ZNetScene.instance.m_prefabs.Add(go);
                ZNetScene.instance.m_namedPrefabs[entry.Name.GetStableHashCode()] = go;
                // The world's list of the locations it places.
                if (entry.Kind == Kind.Location && ZoneSystem.instance != null)
                {
                    ZoneSystem.instance.m_locations.Add(new ZoneLocation { m_prefabName = entry.Name });
                }
            }
        }
        foreach (Entry entry in Entries)
        {
            if (entry.Kind == Kind.Recipe && !ObjectDB.instance.m_recipes.Exists(r => r.name == entry.Name))
            {
                ObjectDB.instance.m_recipes.Add(BuildRecipe(entry));
            }
            if (entry.Kind == Kind.Event && !RandEventSystem.s_events.Exists(e => e.m_name == entry.Name))
            {
                var randomEvent = new RandEventSystem.RandomEvent { m_name = entry.Name };
                foreach (string creature in Features(entry.Extra)["spawn"].Split(','))
                {
                    randomEvent.m_spawn.Add(new SpawnSystem.SpawnData { m_name = creature, m_prefab = Prefab(creature), m_maxSpawned = 3 });
                }
                RandEventSystem.s_events.Add(randomEvent);
            }
        }
        ObjectDB.instance.UpdateRegisters();
    }

    private static Entry It(string name, string token, T type, int stack, float weight, int value = 0, float food = 0f, string effect = null)
    {
        return new Entry { Name = name, Kind = Kind.Item, Token = token, Type = type, Stack = stack, Weight = weight, Value = value, Food = food, Extra = effect };
    }

    private static Entry Rc(string name, string item, int amount, string features)
    {
        return new Entry { Name = name, Kind = Kind.Recipe, Token = item, Stack = amount, Extra = features };
    }

    private static Entry Pc(string name, string token, string features)
    {
        return new Entry { Name = name, Kind = Kind.Piece, Token = token, Extra = features };
    }

    private static Entry Cr(Kind kind, string name, string token, float health, string features = null)
    {
        return new Entry { Name = name, Kind = kind, Token = token, Food = health, Extra = features };
    }

    private static GameObject Prefab(string name)
    {
        return ZNetScene.instance.m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject go) ? go : null;
    }

    private static GameObject Child(GameObject parent, string name, float height = 0f)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = new Vector3(0f, height, 0f);
        return child;
    }

    // "key=value" features of an entry ("seat" alone reads as "seat=").
    private static Dictionary<string, string> Features(string extra)
    {
        var features = new Dictionary<string, string>();
        foreach (string part in (extra ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            features[eq < 0 ? part : part.Substring(0, eq)] = eq < 0 ? "" : part.Substring(eq + 1);
        }
        return features;
    }

    private static ItemDrop ItemOf(string name)
    {
        GameObject go = Prefab(name);
        return go != null ? go.GetComponent<ItemDrop>() : null;
    }

    // Piece features: cost=Item:n,..  station=range (with a base area)  ext=station prefab  chest=WxH
    // comfort=n:Group  fire (with a heat area)  seat  stand  ward=radius  ferment=From>To;..  cook=From>To;..  sign  ship.
    // Creature features: trophy=item  boss[=global key its defeat sets]  tame  alert=effect (its alerted sound)  levelup=effect (the player's).
    // Creature features also: biome=Biome (it spawns there)  drop=item,.. (each always, one)  objects (it strikes player pieces).
    // Effect features: sound (a sound effect with one clip named after it).
    // Pickables: item=item picked.  Spawners: nest=creature (a spawn area)  creature=creature (a spawn point).
    // Events: spawn=creature,.. (what comes while it runs).
    private static GameObject Build(Entry entry)
    {
        var go = new GameObject(entry.Name);
        go.transform.SetParent(s_root.transform, false);
        if (entry.Kind != Kind.Effect)
        {
            go.AddComponent<ZNetView>();
        }
        Dictionary<string, string> f = Features(entry.Extra);
        switch (entry.Kind)
        {
            case Kind.Item:
                BuildItem(go, entry);
                break;
            case Kind.Piece:
                BuildPiece(go, entry, f);
                break;
            case Kind.Creature:
            case Kind.Humanoid:
            case Kind.Player:
                Character character = entry.Kind == Kind.Player ? go.AddComponent<Player>()
                    : entry.Kind == Kind.Humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
                character.m_name = entry.Token;
                character.m_health = entry.Food;
                character.m_boss = f.ContainsKey("boss");
                if (f.TryGetValue("boss", out string key) && key != "")
                {
                    character.m_defeatSetGlobalKey = key;
                }
                if (f.ContainsKey("tame"))
                {
                    go.AddComponent<Tameable>();
                }
                if (entry.Kind != Kind.Player)
                {
                    go.AddComponent<MonsterAI>();
                }
                if (f.TryGetValue("alert", out string alert))
                {
                    go.GetComponent<BaseAI>().m_alertedEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab(alert) } };
                }
                if (f.TryGetValue("levelup", out string levelup))
                {
                    ((Player)character).m_skillLevelupEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab(levelup) } };
                }
                if (f.TryGetValue("trophy", out string trophy) && Prefab(trophy) != null)
                {
                    // Every trophy here, a boss's included, drops one time in ten. In the game,
                    // each creature has its own trophy chance, and a boss always drops its trophy.
                    go.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab(trophy), m_chance = 0.1f });
                }
                if (f.TryGetValue("drop", out string drops))
                {
                    CharacterDrop loot = go.GetComponent<CharacterDrop>() ?? go.AddComponent<CharacterDrop>();
                    foreach (string item in drops.Split(','))
                    {
                        loot.m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab(item) });
                    }
                }
                if (f.ContainsKey("objects"))
                {
                    go.GetComponent<MonsterAI>().m_attackPlayerObjects = true;
                }
                if (f.TryGetValue("biome", out string biome))
                {
                    SpawnSystem.s_spawnList.Add(new SpawnSystem.SpawnData
                    {
                        m_name = entry.Name,
                        m_prefab = go,
                        m_maxLevel = 3,
                        m_biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), biome),
                    });
                }
                break;
            case Kind.Pickable:
                go.AddComponent<Pickable>().m_itemPrefab = Prefab(f["item"]);
                break;
            case Kind.Spawner:
                if (f.TryGetValue("nest", out string nest))
                {
                    go.AddComponent<SpawnArea>().m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = Prefab(nest) });
                }
                if (f.TryGetValue("creature", out string creature))
                {
                    go.AddComponent<CreatureSpawner>().m_creaturePrefab = Prefab(creature);
                }
                break;
            case Kind.Trader:
                go.AddComponent<Trader>().m_name = entry.Token;
                break;
            case Kind.Location:
                go.AddComponent<Location>().m_exteriorRadius = entry.Food;
                break;
            case Kind.Effect:
                if (f.ContainsKey("sound"))
                {
                    go.AddComponent<ZSFX>().m_audioClips = new[] { new AudioClip { name = entry.Name } };
                }
                if (f.ContainsKey("status"))
                {
                    // A status effect the game adds by its name's hash (Rested), kept by ObjectDB.
                    SE_Rested status = ScriptableObject.CreateInstance<SE_Rested>();
                    status.name = entry.Name;
                    status.m_name = entry.Token;
                    ObjectDB.instance.m_StatusEffects.Add(status);
                }
                break;
        }
        return go;
    }

    private static void BuildItem(GameObject go, Entry entry)
    {
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = entry.Token;
        shared.m_description = entry.Token + "_description";
        shared.m_icons = new[] { new Sprite { name = entry.Name } };
        shared.m_itemType = entry.Type;
        shared.m_maxStackSize = entry.Stack;
        shared.m_weight = entry.Weight;
        shared.m_value = entry.Value;
        shared.m_food = entry.Food;
        // Every food's stamina is half its health here, while in the game each food sets its own
        // stamina value apart from its health.
        shared.m_foodStamina = entry.Food / 2f;
        // Only shields and utility items wear out in this stub; in the game, weapons, tools and
        // armour use durability as well.
        shared.m_useDurability = entry.Type == T.Shield || entry.Type == T.Utility;
        if (entry.Extra != null)
        {
            StatusEffect effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = entry.Extra;
            shared.m_consumeStatusEffect = effect;
            ObjectDB.instance.m_StatusEffects.Add(effect);
        }
        if (entry.Type == T.Fish)
        {
            go.AddComponent<Fish>().m_pickupItem = go;
        }
        if (entry.Type == T.Trophy)
        {
            Child(go, "attach");
        }
    }

    private static void BuildPiece(GameObject go, Entry entry, Dictionary<string, string> f)
    {
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = entry.Token;
        piece.m_description = entry.Token + "_description";
        piece.m_icon = new Sprite { name = entry.Name };
        var cost = new List<Piece.Requirement>();
        foreach (string part in (f.TryGetValue("cost", out string costs) ? costs : "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] pair = part.Split(':');
            cost.Add(new Piece.Requirement { m_resItem = ItemOf(pair[0]), m_amount = int.Parse(pair[1]), m_recover = true });
        }
        piece.m_resources = cost.ToArray();
        if (f.TryGetValue("comfort", out string comfort))
        {
            string[] pair = comfort.Split(':');
            piece.m_comfort = int.Parse(pair[0]);
            piece.m_comfortGroup = (Piece.ComfortGroup)Enum.Parse(typeof(Piece.ComfortGroup), pair[1]);
        }
        go.AddComponent<WearNTear>().m_new = Child(go, "New");
        if (f.TryGetValue("station", out string range))
        {
            CraftingStation station = go.AddComponent<CraftingStation>();
            station.m_name = entry.Token;
            station.m_icon = piece.m_icon;
            station.m_rangeBuild = float.Parse(range, System.Globalization.CultureInfo.InvariantCulture);
            station.m_connectionPoint = Child(go, "ConnectionPoint", 1f).transform;
            station.m_roofCheckPoint = Child(go, "RoofCheck", 2f).transform;
            GameObject marker = Child(go, "AreaMarker");
            marker.AddComponent<CircleProjector>().m_radius = station.m_rangeBuild;
            station.m_areaMarker = marker;
            station.m_effectAreaCollider = Area(go, EffectArea.Type.PlayerBase, station.m_rangeBuild);
        }
        if (f.TryGetValue("ext", out string stationName))
        {
            StationExtension extension = go.AddComponent<StationExtension>();
            GameObject stationPrefab = Prefab(stationName);
            extension.m_craftingStation = stationPrefab != null ? stationPrefab.GetComponent<CraftingStation>() : null;
            piece.m_craftingStation = extension.m_craftingStation;
            extension.m_connectionPrefab = Child(go, "Connection");
            extension.m_connectionPrefab.transform.SetParent(s_root.transform, false);
        }
        if (f.TryGetValue("chest", out string size))
        {
            string[] wh = size.Split('x');
            Container container = go.AddComponent<Container>();
            container.m_name = entry.Token;
            container.m_width = int.Parse(wh[0]);
            container.m_height = int.Parse(wh[1]);
            container.m_open = Child(go, "Open");
            container.m_closed = Child(go, "Closed");
        }
        if (f.ContainsKey("fire"))
        {
            go.AddComponent<Fireplace>().m_enabledObject = Child(go, "Enabled", 0.5f);
            Area(go, EffectArea.Type.Heat | EffectArea.Type.Fire, 3f);
        }
        if (f.ContainsKey("seat"))
        {
            Chair chair = go.AddComponent<Chair>();
            chair.m_name = entry.Token;
            chair.m_attachPoint = Child(go, "AttachPoint", 0.5f).transform;
        }
        if (f.ContainsKey("stand"))
        {
            go.AddComponent<ItemStand>().m_attachOther = Child(go, "attach_other", 0.5f).transform;
        }
        if (f.TryGetValue("ward", out string radius))
        {
            PrivateArea area = go.AddComponent<PrivateArea>();
            area.m_radius = float.Parse(radius, System.Globalization.CultureInfo.InvariantCulture);
            area.m_areaMarker = Child(go, "AreaMarker").AddComponent<CircleProjector>();
            area.m_areaMarker.m_radius = area.m_radius;
        }
        if (f.TryGetValue("ferment", out string ferment))
        {
            Fermenter fermenter = go.AddComponent<Fermenter>();
            foreach (string[] pair in Conversions(ferment))
            {
                fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = ItemOf(pair[0]), m_to = ItemOf(pair[1]), m_producedItems = 6 });
            }
        }
        if (f.TryGetValue("cook", out string cook))
        {
            CookingStation cooking = go.AddComponent<CookingStation>();
            foreach (string[] pair in Conversions(cook))
            {
                cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = ItemOf(pair[0]), m_to = ItemOf(pair[1]) });
            }
        }
        if (f.ContainsKey("sign"))
        {
            go.AddComponent<Sign>();
        }
        if (f.ContainsKey("ship"))
        {
            go.AddComponent<Ship>();
        }
    }

    private static Collider Area(GameObject go, EffectArea.Type type, float radius)
    {
        GameObject holder = Child(go, "EffectArea");
        SphereCollider sphere = holder.AddComponent<SphereCollider>();
        sphere.radius = radius;
        sphere.isTrigger = true;
        holder.AddComponent<EffectArea>().m_type = type;
        return sphere;
    }

    private static Recipe BuildRecipe(Entry entry)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = entry.Name;
        recipe.m_item = ItemOf(entry.Token);
        recipe.m_amount = entry.Stack;
        var cost = new List<Piece.Requirement>();
        foreach (string part in (Features(entry.Extra).TryGetValue("cost", out string costs) ? costs : "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] pair = part.Split(':');
            cost.Add(new Piece.Requirement { m_resItem = ItemOf(pair[0]), m_amount = int.Parse(pair[1]) });
        }
        recipe.m_resources = cost.ToArray();
        return recipe;
    }

    private static IEnumerable<string[]> Conversions(string list)
    {
        foreach (string part in list.Split(';'))
        {
            yield return part.Split('>');
        }
    }
}
