// The contract area's player verbs: the deeds the contract tracking watches (hitting and killing,
// dying, crafting, taming, sailing) and what the world needs for them (a creature, an item or a
// location put in front of the player, a second player joining). Each goes through the game's own
// methods, so the plug-in's patches see it as they see a player's.
using System;
using System.Linq;
using UnityEngine;

namespace ValdeTra.Host
{
    /// <summary>
    /// Reaches the shared helpers through Verbs, so these verbs print and read the player in the
    /// same way.
    /// </summary>
    public static class VerbsContracts
    {
        private static void Say(string text) => Verbs.Say(text);

        private static Player Me => Verbs.Me;

        [Verb("spawn", "<prefab> [amount|level] [distance]: puts a creature (of that level), an item stack (of that amount, not dropped by the player) or a location this far in front of the player (default 3 m)")]
        private static void Spawn(string[] args)
        {
            GameObject prefab = args.Length > 0 ? ZNetScene.instance.GetPrefab(args[0]) : null;
            // Pieces are refused here; the place verb builds them.
            if (prefab == null || prefab.GetComponent<Piece>() != null) { Say("nothing to spawn called " + (args.Length > 0 ? args[0] : "")); return; }
            // The second word is a level for a creature and a stack size for an item. Values below
            // 1 become 1: "spawn Boar 0" gives level 1.
            int count = Math.Max(1, Verbs.Int(args, 1, 1));
            Vector3 at = Me.transform.position + Me.transform.forward * Verbs.Float(args, 2, 3f);
            // Created with Instantiate directly, with no rotation.
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            // The level is set only when a second word was given, so "spawn Boar" keeps the
            // prefab's own level. Health is then set to the maximum read after the level change.
            if (go.GetComponent<Character>() is Character character && args.Length > 1)
            {
                character.SetLevel(count);
                character.SetHealth(character.GetMaxHealth());
            }
            if (go.GetComponent<ItemDrop>() is ItemDrop drop)
            {
                // The stack is set on the item data and, when the drop has a view and a ZDO, under
                // the ZDO's "stack" key.
                drop.m_itemData.m_stack = count;
                drop.m_nview?.GetZDO()?.Set("stack", count);
            }
            // A creature reports its level and health, an item stack larger than one reports xN,
            // and anything else adds nothing.
            Say("spawned " + args[0] + (go.GetComponent<Character>() is Character c ? " level " + c.GetLevel() + ", health " + c.GetHealth() : count > 1 ? " x" + count : "") + " at " + at);
            GameHost.Frame();
        }

        [Verb("join", "<name> [x z]: a second player of that name joins the world on a peer of their own (played in this process) and stands beside the player (or there)")]
        private static void Join(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "Friend";
            // Player names must be unique, so a second join with a name already present is
            // refused.
            if (Player.GetAllPlayers().Any(p => p.GetPlayerName() == name)) { Say(name + " is already here"); return; }
            // With x and z given, the new player stands at the local player's height there;
            // otherwise 2 m to the local player's right.
            Vector3 at = args.Length > 2 ? new Vector3(Verbs.Float(args, 1, 0f), Me.transform.position.y, Verbs.Float(args, 2, 0f))
                : Me.transform.position + Me.transform.right * 2f;
            Player friend = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity).GetComponent<Player>();
            // The id comes from a stable hash of the name, so the same name gets the same id on
            // every run. Abs plus 1000 keeps it at 1000 or more.
            long id = Math.Abs((long)name.GetStableHashCode()) + 1000;
            friend.SetPlayerID(id, name);
            ZDO zdo = friend.m_nview.GetZDO();
            // The same id is also stored on the new player's ZDO.
            zdo.Set(ZDOVars.s_playerID, id);
            // Adds a peer entry by hand, with uid id + 1 and the character's ZDO id. As finds it
            // by that character id and Leave finds it by name.
            ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = id + 1, m_playerName = name, m_refPos = at, m_characterID = zdo.m_uid });
            Say(name + " joined (player " + id + ") at " + at);
            GameHost.Frame();
        }

        [Verb("press", "<text> / <label>: clicks the button starting with that label in the row (or box) of the window that shows the text")]
        private static void Press(string[] args)
        {
            string line = string.Join(" ", args);
            // Searches for " / " with its spaces, so a slash inside a word does not split the
            // line.
            int slash = line.IndexOf(" / ", StringComparison.Ordinal);
            if (slash < 0) { Say("say: press <text> / <label>"); return; }
            // For example, "press Wood x5 / Take" gives text "Wood x5" and label "Take".
            string text = line.Substring(0, slash), label = line.Substring(slash + 3);
            // The nearest box around a text that holds such a button: a text's own row first.
            UnityEngine.UI.Button found = null;
            // The number of levels up from its text to the box holding the best button so far.
            // Another text replaces that button only with a box fewer levels up, so at equal depth
            // the earlier text wins.
            int nearest = int.MaxValue;
            // Only texts that contain the words (case-sensitive) and are not inside a button
            // anchor the search.
            foreach (var shown in Verbs.Screen().OfType<UnityEngine.UI.Text>().Where(t => t.text.Contains(text) && t.GetComponentInParent<UnityEngine.UI.Button>() == null))
            {
                int depth = 0;
                // Walks up from the text's parent. Once a button is found, nearest equals the
                // current depth, so the loop condition ends the walk at the next step.
                for (Transform box = shown.transform.parent; box != null && depth < nearest; box = box.parent, depth++)
                {
                    // Takes the first active button in the box, anywhere below it, whose label
                    // without tags starts with the given label, ignoring case.
                    var button = box.GetComponentsInChildren<UnityEngine.UI.Button>(false)
                        .FirstOrDefault(b => Verbs.Words(Verbs.Label(b)).StartsWith(label, StringComparison.OrdinalIgnoreCase));
                    if (button == null) continue;
                    found = button;
                    nearest = depth;
                }
            }
            // A disabled button is reported and not clicked.
            if (found != null && !found.interactable) { Say("disabled: " + Verbs.Label(found)); return; }
            if (found != null)
            {
                string clicked = Verbs.Label(found);
                found.onClick.Invoke();
                Say("clicked " + clicked);
                GameHost.Frame();
                return;
            }
            Say("no button " + label + " by " + text);
        }

        [Verb("leave", "<name>: the player of that name (one who joined) leaves the world")]
        private static void Leave(string[] args)
        {
            // The local player is excluded, so only another player can leave.
            Player other = args.Length > 0 ? Player.GetAllPlayers().FirstOrDefault(p => p != Me && p.GetPlayerName() == args[0]) : null;
            if (other == null) { Say("no player " + (args.Length > 0 ? args[0] : "")); return; }
            // Gives 0 when no peer has that name; the ownership loop below then moves nothing.
            long uid = ZNet.instance.m_peers.Where(p => p.m_playerName == args[0]).Select(p => p.m_uid).FirstOrDefault();
            // Removes every peer entry with that name.
            ZNet.instance.m_peers.RemoveAll(p => p.m_playerName == args[0]);
            // What they owned (a chest they opened) is this process's again.
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.Where(z => uid != 0L && z.GetOwner() == uid))
                zdo.SetOwner(ZDOMan.GetSessionID());
            // Destroyed through ZNetScene rather than Object.Destroy.
            ZNetScene.instance.Destroy(other.gameObject);
            Say(args[0] + " left");
            GameHost.Frame();
        }

        [Verb("as", "<player> <line>: the named player (one who joined) does what the line says, as on their own computer, their calls sent from their peer (for example: as Bob hit Boar 30)")]
        private static void As(string[] args)
        {
            // Needs a name and at least one more word, which is the line to run.
            Player other = args.Length > 1 ? Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerName() == args[0]) : null;
            if (other == null) { Say("no player " + (args.Length > 0 ? args[0] : "")); return; }
            Player me = Player.m_localPlayer;
            // The local player and the RPC sender are both saved here and restored in finally,
            // even if the line throws, so the next verb acts as the host's player again.
            long sender = ZRoutedRpc.instance.m_sender;
            // Their calls go with their own peer's id.
            ZNetPeer peer = ZNet.instance.m_peers.FirstOrDefault(p => p.m_characterID == other.m_nview.GetZDO().m_uid);
            // Every verb that reads Player.m_localPlayer, including Me, now sees the other player.
            Player.m_localPlayer = other;
            // Without a matching peer, the sender falls back to this process's own routed-RPC id.
            ZRoutedRpc.instance.m_sender = peer != null ? peer.m_uid : ZRoutedRpc.instance.m_id;
            // The line's frame is theirs too: their screen shows what their own client was sent.
            try { GameHost.Handle(string.Join(" ", args.Skip(1))); GameHost.Frame(); }
            finally { Player.m_localPlayer = me; ZRoutedRpc.instance.m_sender = sender; }
        }

        [Verb("die", ": the player dies")]
        private static void Die(string[] args)
        {
            var hit = new HitData();
            // The damage is the player's health plus 1000, so one hit exceeds it. No attacker is
            // set.
            hit.m_damage.m_damage = Me.GetHealth() + 1000f;
            Me.Damage(hit);
            // The result is read back from IsDead after the hit, not assumed.
            Say(Me.IsDead() ? "you died" : "still alive");
            GameHost.Frame();
        }

        [Verb("respawn", ": the dead player comes back to life, with full health")]
        private static void Respawn(string[] args)
        {
            // Acts only on a dead player.
            if (!Me.IsDead()) { Say("you are alive"); return; }
            // Only health is set; the player is not moved.
            Me.SetHealth(Me.GetMaxHealth());
            Say("respawned");
            GameHost.Frame();
        }

        [Verb("craft", "<item>: crafts the item by its recipe, taking the resources from the inventory")]
        private static void Craft(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "";
            // Takes the first recipe whose item prefab has that name, skipping null entries.
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == name);
            if (recipe == null) { Say("no recipe for " + name); return; }
            InventoryGui gui = InventoryGui.instance;
            // The recipe is set before DoCrafting and cleared in finally. A null upgrade item is
            // set alongside it.
            gui.m_craftRecipe = recipe;
            gui.m_craftUpgradeItem = null;
            // Counts that item's stacks before and after; the difference is what crafting added.
            // For example, 0 before and 1 after prints "crafted Club x1".
            int before = Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name).Sum(i => i.m_stack);
            try { gui.DoCrafting(Me); }
            finally { gui.m_craftRecipe = null; }
            int after = Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name).Sum(i => i.m_stack);
            // On failure, lists every resource in the recipe, not only the ones that are missing.
            Say(after > before ? $"crafted {name} x{after - before}" : "not crafted: missing " + string.Join(", ",
                recipe.m_resources.Where(r => r.m_resItem != null).Select(r => r.m_resItem.name + " x" + r.m_amount)));
            GameHost.Frame();
        }

        [Verb("tame", ": the creature the player looks at is fed until it is tame")]
        private static void Tame(string[] args)
        {
            // Searches the parents, so a target that is a child part of the creature still finds
            // its Tameable.
            Tameable tameable = Verbs.Target != null ? Verbs.Target.GetComponentInParent<Tameable>() : null;
            if (tameable == null) { Say("that cannot be tamed"); return; }
            // A Tameable with no character skips this check.
            if (tameable.m_character != null && tameable.m_character.IsTamed()) { Say("already tame"); return; }
            tameable.Tame();
            Say(Utils.GetPrefabName(tameable.gameObject) + " is tame");
            GameHost.Frame();
        }

        [Verb("sail", "<metres>: the player takes the helm of the ship they look at and sails it that far straight ahead, then lets go")]
        private static void Sail(string[] args)
        {
            Ship ship = Verbs.Target != null ? Verbs.Target.GetComponentInParent<Ship>() : null;
            if (ship == null) { Say("no ship there"); return; }
            // Defaults to 100 m.
            float left = Verbs.Float(args, 0, 100f);
            Vector3 start = ship.transform.position;
            // Set for the whole sail and cleared in finally, even if a frame throws.
            Me.m_standingOnShip = ship;
            Me.m_controlledShip = ship;
            try
            {
                // Runs one frame at the helm before the ship moves.
                GameHost.Frame();
                while (left > 0f)
                {
                    // A ship covers about 10 m in a frame at full sail.
                    float step = Mathf.Min(10f, left);
                    // Moves in steps of 10 m, the last step taking whatever is left: 25 m becomes
                    // 10, 10 and 5 over three frames.
                    left -= step;
                    Vector3 move = ship.transform.forward * step;
                    // The ship and the player get the same offset, through their transforms, so
                    // the player stays on board.
                    ship.transform.position += move;
                    Me.transform.position += move;
                    GameHost.Frame();
                }
            }
            finally
            {
                Me.m_controlledShip = null;
                Me.m_standingOnShip = null;
            }
            // Prints the straight-line distance from start to where the ship is now.
            Say($"sailed {Vector3.Distance(start, ship.transform.position):0} m to {ship.transform.position}");
        }
    }
}
