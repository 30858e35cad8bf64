// The example host's player verbs: what a player does with mouse and keys, typed as words. Each verb
// is a static method marked [Verb]; GameHost finds them all in this assembly, so an area adds its
// verbs in a file of its own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeTra.Host
{
    /// <summary>
    /// Marks a static method as a player verb: All uses Name as the word typed and Help as the line
    /// that help prints. All passes the method the words after the verb as one string[] argument,
    /// so the method must take exactly that one parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class VerbAttribute : Attribute
    {
        public VerbAttribute(string name, string help) { Name = name; Help = help; }

        public string Name { get; }

        public string Help { get; }
    }

    /// <summary>
    /// Shared helpers that every verb file uses: the local player and its target, output, argument
    /// parsing, nearest-by-name lookup, one strike, and reading the on-screen UI. The basic verbs
    /// live here too.
    /// </summary>
    public static class Verbs
    {
        /// <summary>
        /// Built on the first read of All and kept for the rest of the process. It is filled from
        /// the static methods of every type in this assembly. ToDictionary throws if two verbs
        /// share a name. Each run invokes its method through reflection, so an exception thrown
        /// inside a verb comes out wrapped in a TargetInvocationException.
        /// </summary>
        private static Dictionary<string, (VerbAttribute verb, Action<string[]> run)> _all;

        /// <summary>Every [Verb] method of the host, by name.</summary>
        public static Dictionary<string, (VerbAttribute verb, Action<string[]> run)> All => _all ??=
            typeof(Verbs).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, verb: m.GetCustomAttribute<VerbAttribute>()))
                .Where(p => p.verb != null)
                .ToDictionary(p => p.verb.Name, p => (p.verb, (Action<string[]>)(args => p.m.Invoke(null, new object[] { args }))));

        /// <summary>
        /// Most verbs read this without a null check, so they expect a local player to be in the
        /// world.
        /// </summary>
        public static Player Me => Player.m_localPlayer;

        /// <summary>What the player looks at: the object under the cursor.</summary>
        public static GameObject Target => Me != null ? Me.m_hovering : null;

        /// <summary>
        /// All verb output goes to the console, each line prefixed with "[Host] ".
        /// </summary>
        public static void Say(string text) => System.Console.WriteLine("[Host] " + text);

        /// <summary>
        /// A missing or unparsable word gives fallback. For example, Int(["Wood"], 1, 1) is 1
        /// because there is no second word. Parsing uses the current culture.
        /// </summary>
        public static int Int(string[] args, int index, int fallback) =>
            args.Length > index && int.TryParse(args[index], out int value) ? value : fallback;

        /// <summary>
        /// Parsing uses the invariant culture, so "2.5" always means two and a half whatever the
        /// machine's locale. A missing word or "abc" gives fallback.
        /// </summary>
        public static float Float(string[] args, int index, float fallback) =>
            args.Length > index && float.TryParse(args[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;

        /// <summary>The live objects whose name (without "(Clone)") is the given prefab name, nearest first.</summary>
        public static IEnumerable<GameObject> Named(string name) =>
            UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Select(t => t.gameObject)
                .Where(go => go.activeInHierarchy && go.transform.parent == null && Utils.GetPrefabName(go) == name)
                .OrderBy(go => Vector3.Distance(go.transform.position, Me.transform.position));

        /// <summary>
        /// One swing of the player at a creature, as the player's attack builds it: the weapon's
        /// damage, the player as attacker, then the player's own status effects change the hit
        /// before it lands through the game's own damage call. Returns the damage the hit carried.
        /// </summary>
        public static float Strike(Character target, float damage, Skills.SkillType skill = Skills.SkillType.Swords)
        {
            // The direction runs from the player to the target, taken from their positions.
            var hit = new HitData
            {
                m_point = target.GetCenterPoint(),
                m_dir = (target.transform.position - Me.transform.position).normalized,
                m_attacker = Me.m_nview.GetZDO().m_uid,
                m_skill = skill,
            };
            // All of the damage is slash, whatever skill is passed. The skill only selects which
            // status-effect modifiers apply, and it is stored on the hit.
            hit.m_damage.m_slash = damage;
            Me.GetSEMan().ModifyAttack(skill, ref hit);
            // The total is read before Damage, so the returned number is what the hit carried
            // after the player's effects, not what the target's own resistances leave of it.
            float dealt = hit.GetTotalDamage();
            target.Damage(hit);
            return dealt;
        }

        [Verb("help", "lists the verbs")]
        private static void Help(string[] args)
        {
            // Sorted by verb name. Each line is the verb name followed by its help text.
            foreach (var pair in All.OrderBy(p => p.Key)) Say(pair.Key + " " + pair.Value.verb.Help);
        }

        [Verb("goto", "<x> <z>: moves the player there")]
        private static void Goto(string[] args)
        {
            // Missing coordinates fall back to 0, so "goto" alone moves the player to x 0, z 0.
            var at = new Vector3(Float(args, 0, 0f), 0f, Float(args, 1, 0f));
            // Overwrites at.y with the ground height at that x and z, so the player lands on the
            // ground rather than at height 0.
            ZoneSystem.instance.GetGroundHeight(at, out at.y);
            // Moves the player by setting the transform directly, without a game teleport call.
            Me.transform.position = at;
            Say("at " + Me.transform.position);
        }

        [Verb("place", "<piece> [distance]: places a piece from the hammer this far in front of the player (default 2 m)")]
        private static void Place(string[] args)
        {
            // Looks the name up among the network prefabs. A prefab without a Piece component is
            // rejected the same way as an unknown name.
            GameObject prefab = args.Length > 0 ? ZNetScene.instance.GetPrefab(args[0]) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) { Say("no piece " + (args.Length > 0 ? args[0] : "")); return; }
            // The ghost is a copy of the piece, as the game's is, made without a network object.
            ZNetView.m_forceDisableInit = true;
            // The flag is reset in finally, so an Instantiate that throws cannot leave later
            // objects created with it still set.
            GameObject ghost;
            // The ghost goes 2 m ahead along the player's facing unless a distance is given, and
            // takes the player's rotation.
            try { ghost = UnityEngine.Object.Instantiate(prefab, Me.transform.position + Me.transform.forward * Float(args, 1, 2f), Me.transform.rotation); }
            finally { ZNetView.m_forceDisableInit = false; }
            // Set before the two placement calls below and cleared in finally after them.
            Me.m_placementGhost = ghost;
            try
            {
                // Runs the placement check on the ghost first. When placing fails, the printed
                // reason is m_placementStatus.
                Me.UpdatePlacementGhost(false);
                bool placed = Me.TryPlacePiece(piece);
                Say(placed ? "placed " + args[0] + " at " + ghost.transform.position : "not placed: " + Me.m_placementStatus);
            }
            finally
            {
                // Runs even when placing throws, so no ghost remains in the world or on the
                // player.
                Me.m_placementGhost = null;
                UnityEngine.Object.Destroy(ghost);
            }
            GameHost.Frame();
        }

        [Verb("look", "<name>: looks at the nearest object of that prefab name")]
        private static void Look(string[] args)
        {
            // Sets the target directly: the nearest object with that prefab name, or null when
            // there is none, which clears the target.
            Me.m_hovering = args.Length > 0 ? Named(args[0]).FirstOrDefault() : null;
            Say(Me.m_hovering != null ? "looking at " + Me.m_hovering.name + " at " + Me.m_hovering.transform.position : "nothing called that");
        }

        [Verb("hover", ": the hover text of what the player looks at")]
        private static void Hover(string[] args)
        {
            // Searches the target and its children, so a Hoverable on a child object is found too.
            Hoverable hoverable = Target != null ? Target.GetComponentInChildren<Hoverable>() : null;
            // The hover text is passed through Localize before it is printed.
            Say(hoverable != null ? Localization.instance.Localize(hoverable.GetHoverText()) : "nothing to read");
        }

        [Verb("use", ": uses what the player looks at")]
        private static void Use(string[] args) => Interact(false);

        [Verb("altuse", ": alt-uses what the player looks at")]
        private static void AltUse(string[] args) => Interact(true);

        /// <summary>
        /// Shared by use and altuse; alt selects the alternate action. Prints the result that
        /// Interact returns.
        /// </summary>
        private static void Interact(bool alt)
        {
            Interactable interactable = Target != null ? Target.GetComponentInChildren<Interactable>() : null;
            if (interactable == null) { Say("nothing to use"); return; }
            Say((alt ? "alt-used: " : "used: ") + interactable.Interact(Me, false, alt));
            GameHost.Frame();
        }

        [Verb("remove", ": dismantles the piece the player looks at")]
        private static void Remove(string[] args)
        {
            // Prints what RemovePiece returns; no target is checked first.
            Say("removed: " + Me.RemovePiece());
            GameHost.Frame();
        }

        [Verb("give", "<item> [amount]: puts items into the player's inventory")]
        private static void Give(string[] args)
        {
            // Item prefabs come from ObjectDB here, whereas place looks in ZNetScene.
            GameObject prefab = args.Length > 0 ? ObjectDB.instance.GetItemPrefab(args[0]) : null;
            if (prefab == null) { Say("no item " + (args.Length > 0 ? args[0] : "")); return; }
            // The amount defaults to 1. Whatever AddItem returns is printed.
            Say("given: " + Me.GetInventory().AddItem(prefab, Int(args, 1, 1)));
        }

        [Verb("items", ": lists the player's inventory")]
        private static void Items(string[] args)
        {
            // The name falls back to the shared item name when the item has no drop prefab.
            foreach (ItemDrop.ItemData item in Me.GetInventory().GetAllItems())
                Say($"{item.m_dropPrefab?.name ?? item.m_shared.m_name} x{item.m_stack} at {item.m_gridPos.x},{item.m_gridPos.y}");
            // Shows the total weight with at most one decimal and the carry limit as a whole
            // number.
            Say($"weight {Me.GetInventory().GetTotalWeight():0.#} of {Me.GetMaxCarryWeight():0}");
        }

        [Verb("window", ": lists the texts, fields and buttons on screen")]
        private static void Window(string[] args)
        {
            foreach (Component c in Screen())
            {
                // A text inside a button is skipped because it is already printed as that button's
                // label. Blank texts are skipped too.
                if (c is Button button) Say("[button] " + Label(button) + (button.interactable ? "" : " (disabled)"));
                else if (c is InputField field) Say("[field] " + field.text);
                else if (c is Text text && text.GetComponentInParent<Button>() == null && !string.IsNullOrWhiteSpace(text.text)) Say(text.text);
            }
        }

        [Verb("click", "<label>: clicks the button with that label (the first one that starts with it)")]
        private static void Click(string[] args)
        {
            // The label is all arguments joined by single spaces, so "click Start game" matches a
            // two-word label.
            string label = string.Join(" ", args);
            // First looks for an exact, case-sensitive match on the label without tags, and only
            // then for a case-insensitive prefix. For example, "click Start" picks a button
            // "Start" over "Start game" even when "Start game" comes first.
            Button button = Screen().OfType<Button>().FirstOrDefault(b => Words(Label(b)) == label)
                ?? Screen().OfType<Button>().FirstOrDefault(b => Words(Label(b)).StartsWith(label, StringComparison.OrdinalIgnoreCase));
            if (button == null) { Say("no button " + label); return; }
            // A disabled button is reported and not clicked.
            if (!button.interactable) { Say("disabled: " + label); return; }
            // The label is read first: a click may rebuild the window and its texts with it.
            string clicked = Label(button);
            // Calls the onClick listeners directly, with no pointer events.
            button.onClick.Invoke();
            Say("clicked " + clicked);
            GameHost.Frame();
        }

        [Verb("type", "[n] <text>: types into the first (or n-th) text field on screen")]
        private static void Type(string[] args)
        {
            List<InputField> fields = Screen().OfType<InputField>().ToList();
            // With two or more words and a numeric first word, that number is a 1-based field
            // index: "type 2 hello" writes "hello" into the second field. A single word, even a
            // number, is the text itself: "type 5" types "5" into the first field.
            int index = args.Length > 1 && int.TryParse(args[0], out int n) ? n - 1 : 0;
            // The leading number is dropped from the text only when it was taken as an index.
            string text = string.Join(" ", index > 0 || (args.Length > 1 && int.TryParse(args[0], out _)) ? args.Skip(1) : args);
            // "type 0 x" gives index -1 and is rejected, like an index past the last field or a
            // screen with no fields.
            if (index < 0 || index >= fields.Count) { Say("no field"); return; }
            // Sets the text property directly.
            fields[index].text = text;
            Say("typed " + text);
            GameHost.Frame();
        }

        /// <summary>The active UI components of the open windows, in the order they are laid out.</summary>
        public static IEnumerable<Component> Screen()
        {
            // Only the children of Jotunn's custom GUI front are read; when it is absent, nothing
            // is returned.
            GameObject front = Jotunn.Managers.GUIManager.CustomGUIFront;
            if (front == null) yield break;
            // Passing false leaves out inactive objects.
            foreach (Component c in front.GetComponentsInChildren<Component>(false))
                if (c is Button || c is InputField || c is Text) yield return c;
        }

        /// <summary>
        /// Joins every non-empty child text with a space, rich-text tags included. Callers wrap the
        /// result in Words when matching.
        /// </summary>
        public static string Label(Button button) =>
            string.Join(" ", button.GetComponentsInChildren<Text>(false).Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)));

        /// <summary>A label's words alone, without the rich-text tags (colours) it is drawn with.</summary>
        public static string Words(string label) => System.Text.RegularExpressions.Regex.Replace(label, "<[^>]*>", "");
    }
}
