using System.Collections.Generic;
using UnityEngine;

namespace ValdeTra.Contracts
{
    // Виды игровых событий для учёта прогресса контрактов.
    internal enum GameEventKind
    {
        None,
        Kill,
        Mine,
        EatFood,
        Harvest,
        BuildPiece,
        TameCreature,
        SmithUpgrade,
        Enchant,
        TameComplete,
        CraftItem,
        SetRespawn,
        PortalUse,
        TraderTrade,
        SkillLevelUp,
        SailStart,
        BossDefeat,
        TrophyPickup,
        RestSleep,
        DealerBuy,
        DealerSell,
        AdventureTravel,
        PickupPiece
    }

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
            pkg.Write(PlayerName ?? "");
            pkg.Write(Prefab ?? "");
            pkg.Write(Amount);
            pkg.Write(Stars);
            pkg.Write(Night);
            pkg.Write(Flag);
            pkg.Write(Skill);
            pkg.Write(Position);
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
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++) e.Extra.Add(pkg.ReadString());
            e.Key = pkg.ReadString();
            return e;
        }
    }
}
