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
}
