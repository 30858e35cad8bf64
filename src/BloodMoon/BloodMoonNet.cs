/*
 * Client and server exchange the blood moon phase over three routed calls. The state call sets the
 * client's phase, and the notice call shows messages, banners and sounds on each transition. The
 * hello call is registered only on the server and handed to BloodMoonServer. A joining client
 * calls Hello, and the server answers that peer with SendState. The server uses SendState and
 * Notice for broadcasts. RisenHere combines the received phase with the local config switch.
 */
using BepInEx.Bootstrap;
using ConditionalConfigSync;
using Jotunn.Managers;
using UnityEngine;

namespace ValdeTra.BloodMoon
{
    /// <summary>Phase notices and the client's view of the moon. A snapshot at login, then a
    /// broadcast at every transition and a quiet refresh while a phase lasts.</summary>
    internal static class BloodMoonNet
    { 
        private const string StateRpc = "LC_BloodMoonState";
        private const string NoticeRpc = "LC_BloodMoonNotice";
        private const string HelloRpc = "LC_BloodMoonHello";

        internal static MoonPhase ClientPhase { get; private set; }
        /// <summary>
        /// Risen counts only while this machine's BloodMoonEnabled is on, so a client with the
        /// option off treats a risen moon as absent.
        /// </summary>
        internal static bool RisenHere { get { return ClientPhase == MoonPhase.Risen && PackConfig.BloodMoonEnabled.Value; } }

        internal static void Register()
        { 
            var rpc = ZRoutedRpc.instance;
            rpc.Register<int>(StateRpc, delegate (long sender, int phase)
            { 
                ClientPhase = (MoonPhase)phase;
            });
            rpc.Register<int, int>(NoticeRpc, RPC_Notice);
            // Clients never answer hellos; only the server needs to reply with its current phase.
            if (ZNet.instance.IsServer())
            {
                rpc.Register(HelloRpc, delegate (long sender)
                { 
                    BloodMoonServer.Instance?.OnHello(sender);
                });
            }
            // Each registration starts from None, so a phase from a previous session does not
            // linger until the first state message arrives.
            ClientPhase = MoonPhase.None;
            BloodMoonFx.Ensure();
            BloodMoonFx.ResetWorld();
        }

        internal static void Hello()
        { 
            var rpc = ZRoutedRpc.instance;
            // The server never sends a hello to itself, and the null checks let this be called
            // before or after networking exists.
            if (rpc == null || ZNet.instance == null || ZNet.instance.IsServer()) return;
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), HelloRpc);
        }

        internal static void SendState(long peer, MoonPhase phase)
        { 
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, StateRpc, (int)phase);
        }

        internal static void Notice(MoonPhase before, MoonPhase after)
        { 
            // Both phases are sent so receivers can tell a dawn (Risen to None) from other changes
            // to None.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, NoticeRpc, (int)before, (int)after);
        }

        private static void RPC_Notice(long sender, int before, int after)
        { 
            // Machines without a local player or message HUD, such as a dedicated server, show
            // nothing.
            if (Player.m_localPlayer == null || MessageHud.instance == null) return;
            var icon = Storage.StorageWindow.ItemIcon("TrophyWolf");
            switch ((MoonPhase)after)
            { 
            case MoonPhase.Announced:
                MessageHud.instance.QueueUnlockMsg(icon, Loc.T("Луна наливается кровью", "The moon fills with blood"),
                    Loc.T("Этой ночью взойдёт кровавая луна: мобы злее, но добыча и трофеи богаче. Уснуть не выйдет.",
                        "A blood moon rises tonight: creatures are fiercer, but loot and trophies are richer. Nobody will sleep it away."));
                UI.Banner.Show(Loc.T("КРОВАВАЯ ЛУНА", "BLOOD MOON"),
                    Loc.T("взойдёт этой ночью", "rises tonight"), UI.BannerStyle.Threat, UI.BannerSound.Howl);
                break;
            case MoonPhase.Risen:
                BloodMoonMusic.Play();
                MessageHud.instance.QueueUnlockMsg(icon, Loc.T("Кровавая луна взошла", "The blood moon has risen"),
                    Loc.T("До рассвета: мобы бьют сильнее и чаще со звёздами; добыча двойная, убийства для контрактов — вдвойне, трофеи для богов — втрое.",
                        "Until dawn: creatures hit harder and more often have stars; loot is doubled, kills count double for contracts, trophies triple for the gods."));
                UI.Banner.Show(Loc.T("КРОВАВАЯ ЛУНА", "BLOOD MOON"),
                    Loc.T("взошла — до рассвета", "has risen — until dawn"), UI.BannerStyle.Threat, UI.BannerSound.None);
                break;
            // Any other target phase shows the dawn message only when leaving Risen; for example
            // Announced to None, a night stopped before it rose, shows nothing.
            default:
                if (before == (int)MoonPhase.Risen)
                {
                    UI.SoundFx.Play("dawn");
                    MessageHud.instance.QueueUnlockMsg(icon, Loc.T("Рассвет", "Dawn"),
                        Loc.T("Кровавая луна зашла.", "The blood moon has set."));
                }
                break;
            }
        }
    }
}
