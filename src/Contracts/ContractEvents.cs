/*
 * Names the kinds of game events that can count toward contract progress; None is the first member
 * and so the default value.
 */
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
}
