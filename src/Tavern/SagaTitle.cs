using System;

namespace ValdeTra.Tavern
{
  /// <summary>
  /// Name, How and Perk are functions, so their text is built on each call.
  /// </summary>
  internal sealed class SagaTitle
  {
    public string Id;
    public SagaStat Stat;
    public int Need;
    public int Rarity;
    public Func<string> Name;
    public Func<string> How;
    public Func<string> Perk;
  }

  /// <summary>
  /// Stored as ints in a player's counts (int[16]); new stats go at the end.
  /// </summary>
  internal enum SagaStat
  {
    Legends, Raids, Bosses, Feasts, Meads, BloodMoons, Contracts, Blessings,
    Trades, NightKills, Toasts, MeadKinds, Hangovers, Builds, Trees, Deaths
  }
}
