// The player verbs of the plug-in's start and settings: the configuration screen (a setting changed
// through its entry, so SettingChanged fires), the game's language, whether this process plays the
// host or a player without admin rights, climbing (to build high up), and the menu and hide-HUD keys.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;

namespace ValdeTra.Host
{
    public static class VerbsCore
    {
        [Verb("setting", "[key] [value]: lists the plug-in's settings, shows one, or changes it as the configuration screen does")]
        private static void Setting(string[] args)
        {
            // The plug-in's own BepInEx config file.
            ConfigFile config = GameHost.Plugin.Config;
            if (args.Length == 0)
            {
                // With no arguments, prints every setting, one line each.
                foreach (ConfigDefinition d in config.Keys) Verbs.Say(Show(config[d]));
                return;
            }
            // Matched by key alone, ignoring case and section. If two sections share a key, the
            // first one wins.
            ConfigDefinition definition = config.Keys.FirstOrDefault(d => string.Equals(d.Key, args[0], StringComparison.OrdinalIgnoreCase));
            if (definition == null) { Verbs.Say("no setting " + args[0]); return; }
            ConfigEntryBase entry = config[definition];
            if (args.Length > 1)
            {
                // The remaining words are joined with spaces, so a value may contain spaces.
                string text = string.Join(" ", args.Skip(1));
                if (!TryParse(text, entry.SettingType, out object value)) { Verbs.Say($"not a {entry.SettingType.Name} value: {text}"); return; }
                object before = entry.BoxedValue;
                // Set through the entry's BoxedValue, so SettingChanged fires.
                entry.BoxedValue = value;
                // A frame runs before the value is read back.
                GameHost.Frame();
                // The read-back equals the old value although a different one was asked for, so
                // the entry did not take it. For example, a setting at 5 asked for 500 that stays
                // 5 prints "(unchanged)".
                if (Equals(entry.BoxedValue, before) && !Equals(value, before)) { Verbs.Say(Show(entry) + " (unchanged)"); return; }
            }
            Verbs.Say(Show(entry));
        }

        /// <summary>
        /// Formatted with the invariant culture, so decimals print with a dot.
        /// </summary>
        private static string Show(ConfigEntryBase entry) =>
            $"{entry.Definition.Section} / {entry.Definition.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}";

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (type.IsEnum)
            {
                // Enum names are matched ignoring case. IsDefined rejects a number that names no
                // member, such as "99" for an enum with three members.
                bool ok = Enum.TryParse(type, text, true, out object parsed) && Enum.IsDefined(type, parsed);
                value = ok ? parsed : null;
                return ok;
            }
            // Other types go through Convert.ChangeType with the invariant culture, so "0.5"
            // becomes a float. A format, overflow or cast failure leaves value null.
            try { value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException) { }
            // A null value means parsing failed.
            return value != null;
        }

        [Verb("cost", "<piece>: the piece's build cost, as the hammer's build menu shows it")]
        private static void Cost(string[] args)
        {
            UnityEngine.GameObject prefab = args.Length > 0 ? ZNetScene.instance.GetPrefab(args[0]) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) { Verbs.Say("no piece " + (args.Length > 0 ? args[0] : "")); return; }
            // Lists each resource's item name and amount, skipping entries with no item.
            Verbs.Say(args[0] + ": " + string.Join(", ", piece.m_resources
                .Where(r => r.m_resItem != null).Select(r => r.m_resItem.gameObject.name + " x" + r.m_amount)));
        }

        [Verb("language", "[name]: shows or picks the game's language (English, Russian, Belarusian, Ukrainian, French, German, Polish, ...)")]
        private static void Language(string[] args)
        {
            // The name is stored as given; the printed language is read back from
            // GetSelectedLanguage.
            if (args.Length > 0) Localization.instance.m_language = args[0];
            Verbs.Say("game language " + Localization.instance.GetSelectedLanguage());
            GameHost.Frame();
        }

        [Verb("role", "<host|player>: this process hosts the world with the player as admin (the start), or plays a client of a server, without admin rights")]
        private static void Role(string[] args)
        {
            // Lowercased, so "Host" works too.
            string role = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (role != "host" && role != "player") { Verbs.Say("role host or role player"); return; }
            // Only the server flag changes. The printed role is read back from IsServer.
            ZNet.instance.m_isServer = role == "host";
            Verbs.Say(ZNet.instance.IsServer() ? "hosting, admin" : "a player on a server, no admin");
            GameHost.Frame();
        }

        [Verb("climb", "<metres>: climbs that high above the ground where the player stands, as on a scaffold (0: back down)")]
        private static void Climb(string[] args)
        {
            var at = Verbs.Me.transform.position;
            // Looks up the ground height at the player's x and z.
            ZoneSystem.instance.GetGroundHeight(at, out float ground);
            // A negative height becomes 0: "climb -5" puts the player on the ground, and "climb
            // 10" puts them 10 m above it.
            Verbs.Me.transform.position = new UnityEngine.Vector3(at.x, ground + Math.Max(0f, Verbs.Float(args, 0, 0f)), at.z);
            Verbs.Say("at " + Verbs.Me.transform.position);
        }

        [Verb("menu", ": presses the menu key (opens or closes the game menu)")]
        private static void Menu(string[] args)
        {
            // Sets the flag and runs a frame; the menu state is read only after that frame.
            global::Menu.instance.m_menuKeyPressed = true;
            GameHost.Frame();
            Verbs.Say(global::Menu.IsVisible() ? "menu open" : "menu closed");
        }

        [Verb("hidehud", ": presses the hide-HUD key (hides or shows the HUD)")]
        private static void HideHud(string[] args)
        {
            // Flips the flag, so each call toggles the HUD; the state is read after a frame.
            Hud.instance.m_userHidden = !Hud.instance.m_userHidden;
            GameHost.Frame();
            Verbs.Say(Hud.IsUserHidden() ? "HUD hidden" : "HUD shown");
        }
    }
}
