/*
 * Adds a console command that finds every active Piece in the scene and removes the ones that pass
 * all its filters. A removed piece must be named with the LC_ prefix and have a valid network
 * view. It must also lie within 400 units of the local player and sit at least 15 units above the
 * terrain. Only an admin or the host can run it. It then prints how many pieces were removed, and
 * any other input prints the help text.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValdeTra.Models
{
    /// <summary>
    /// A per-mod command in Jotunn's console: `lc_pieces cleanup` removes the placed pieces
    /// of this mod near the player that hang high above the ground (claim ownership, then
    /// destroy through ZNetScene).
    /// </summary>
    internal sealed class PiecesCommand : ConsoleCommand
    {
        /// <summary>
        /// This is height above the terrain value from GetGroundHeight. A piece at y 120 over
        /// ground at 100 is 20 up and gets removed, while one at 110 is kept.
        /// </summary>
        private const float FloatingHeight = 15f;
        private const float Reach = 400f;

        public override string Name => "lc_pieces";

        public override string Help => Loc.T(
            "Постройки мода: lc_pieces cleanup — убрать повисшие в небе",
            "Mod pieces: lc_pieces cleanup — remove ones hanging in the sky");

        internal static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new PiecesCommand());
        }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // A missing argument, any word other than cleanup in any letter case, or no local
            // player all fall back to printing the help.
            if (player == null || args.Length == 0 || args[0].ToLowerInvariant() != "cleanup")
            {
                Print(Help);
                return;
            }

            // Only admins and the host may remove pieces
            if (ZNet.instance == null || !ZNet.instance.LocalPlayerIsAdminOrHost())
            {
                Print(Loc.T("Команда только для админов и хоста", "This command is for admins and the host only"));
                return;
            }

            int removed = 0;
            foreach (Piece piece in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                if (piece == null || !piece.name.StartsWith("LC_"))
                {
                    continue;
                }

                if (piece.m_nview == null || !piece.m_nview.IsValid())
                {
                    continue;
                }

                if (Vector3.Distance(piece.transform.position, player.transform.position) > Reach)
                {
                    continue;
                }

                // A piece whose ground height cannot be found is left in place.
                if (!ZoneSystem.instance.GetGroundHeight(piece.transform.position, out float ground))
                {
                    continue;
                }

                if (piece.transform.position.y - ground < FloatingHeight)
                {
                    continue;
                }

                // Claiming ownership first lets the local peer destroy the networked object.
                piece.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(piece.gameObject);
                removed++;
            }

            Print(Loc.T($"Убрано повисших построек: {removed}", $"Hanging pieces removed: {removed}"));
        }

        private static void Print(string text)
        {
            // When Console.instance is null, nothing is printed.
            Console.instance?.Print(text);
        }
    }
}
