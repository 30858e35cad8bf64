/*
 * Defines the contract scopes and the numbered kinds of game events, board actions and notices. It
 * also defines GameEvent, which records one player action and converts to and from a ZPackage.
 * Write and Read handle the fields in the same fixed order, so a packet written by one side reads
 * back intact on the other.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValdeTra.Contracts
{
    internal enum ContractScope { Personal, Group, Weekly, Chain, Request }

    /// <summary>
    /// Values are explicit because Write sends them as ints; renumbering would make peers misread
    /// each other's events.
    /// </summary>
    internal enum GameEventKind
    {
        Kill = 1, Boss = 2, Deposit = 3, Withdraw = 4, Crafted = 5,
        Pickup = 6, Build = 7, Unbuild = 8, Tame = 9, Explore = 10,
        Sail = 11, Fish = 12, Death = 13
    }

    /// <summary>
    /// Numbered from one like the other networked enums, so zero names no action.
    /// </summary>
    internal enum BoardAction
    {
        Take = 1, Abandon = 2, Reroll = 3, StartChain = 4, AbandonChain = 5,
        Claim = 6, Hello = 7, Decline = 8, HandIn = 9,
    }

    /// <summary>
    /// Numbered from one; zero names no notice.
    /// </summary>
    internal enum NoticeKind
    {
        Completed = 1, GroupCompleted = 2, ChainStep = 3,
        ChainDone = 4, Failed = 5, NewWeekly = 6, Progress = 7,
        NewRequest = 8
    }

    /// <summary>
    /// Strings and the list start non-null, so a fresh event writes without null checks failing.
    /// </summary>
    internal sealed class GameEvent
    {
        public GameEventKind Kind;
        public long PlayerId;
        public string PlayerName = "";
        public string Prefab = "";
        public int Amount = 1;
        public int Stars;
        public bool Night;
        public bool Flag;
        public int Skill;
        public Vector3 Position;
        public List<string> Extra = new List<string>();
        public string Key = "";

        public ZPackage Write()
        {
            var pkg = new ZPackage();
            pkg.Write((int)Kind);
            pkg.Write(PlayerId);
            // A null string is written as empty, so Read always gets a string back.
            pkg.Write(PlayerName ?? "");
            pkg.Write(Prefab ?? "");
            pkg.Write(Amount);
            pkg.Write(Stars);
            pkg.Write(Night);
            pkg.Write(Flag);
            pkg.Write(Skill);
            pkg.Write(Position);
            // The count is written before the items so that Read knows how many strings follow.
            pkg.Write(Extra.Count);
            foreach (string value in Extra)
                pkg.Write(value ?? "");
            pkg.Write(Key ?? "");
            return pkg;
        }

        public static GameEvent Read(ZPackage pkg)
        {
            var e = new GameEvent
            {
                Kind = (GameEventKind)pkg.ReadInt(),
                PlayerId = pkg.ReadLong(),
                PlayerName = pkg.ReadString(),
                Prefab = pkg.ReadString(),
                Amount = pkg.ReadInt(),
                Stars = pkg.ReadInt(),
                Night = pkg.ReadBool(),
                Flag = pkg.ReadBool(),
                Skill = pkg.ReadInt(),
                Position = pkg.ReadVector3()
            };
            // Reads exactly as many strings as Write counted; an empty list writes zero and adds
            // none here.
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++) e.Extra.Add(pkg.ReadString());
            e.Key = pkg.ReadString();
            return e;
        }
    }
}
