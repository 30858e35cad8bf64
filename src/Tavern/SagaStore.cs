/*
 * Serialises the saga's event entries and per-player records to and from ZPackage in a fixed field
 * order. Each Read has to consume fields in exactly the order its Write produced them. Entries
 * carry a day, a kind, names, a number, a flag, text and a list of people. Player records carry an
 * id, a name, a length-prefixed counter array, a title choice and the id of the title worn.
 */
using System.Collections.Generic;

namespace ValdeTra.Tavern;

/// <summary>
/// Stored as ints in the saga; new kinds go at the end.
/// </summary>
internal enum SagaKind { BloodMoon, RaidRepelled, RaidFailed, LegendSlain, LegendLeft, Boss, Feast, Celebration }

internal sealed class SagaEntry
{
    public int Day;
    public SagaKind Kind;
    public string Id = "", NameRu = "", NameEn = "", Text = "";
    public int Number;
    public bool Solo;
    public List<(long, string)> People = [];

    internal void Write(ZPackage pkg)
    {
        pkg.Write(Day);
        // Stored as an int, so the kind's enum position is what persists.
        pkg.Write((int)Kind);
        pkg.Write(Id ?? "");
        pkg.Write(NameRu ?? "");
        pkg.Write(NameEn ?? "");
        pkg.Write(Number);
        pkg.Write(Solo);
        pkg.Write(Text ?? "");
        // A count followed by pairs of author and name, which Read consumes in the same order.
        pkg.Write(People.Count);
        foreach (var (author, name) in People) { pkg.Write(author); pkg.Write(name ?? ""); }
    }

    internal static SagaEntry Read(ZPackage pkg)
    {
        var e = new SagaEntry { Day = pkg.ReadInt(), Kind = (SagaKind)pkg.ReadInt(),
            Id = pkg.ReadString(), NameRu = pkg.ReadString(), NameEn = pkg.ReadString(),
            Number = pkg.ReadInt(), Solo = pkg.ReadBool(), Text = pkg.ReadString() };
        var n = pkg.ReadInt();
        for (var i = 0; i < n; i++) e.People.Add((pkg.ReadLong(), pkg.ReadString()));
        return e;
    }
}

internal sealed class SagaPlayer
{
    public long Id;
    public string Name = "";
    /// <summary>
    /// Sized to SagaTitles.StatCount.
    /// </summary>
    public int[] Counts = new int[SagaTitles.StatCount];
    public string Choice = "";
    public readonly HashSet<string> Announced = [];
    public readonly HashSet<string> MeadKinds = [];

    internal SagaTitle Worn => SagaTitles.Worn(Choice, Counts);

    internal void Write(ZPackage pkg)
    {
        pkg.Write(Id);
        pkg.Write(Name ?? "");
        pkg.Write(Counts.Length);
        foreach (var c in Counts) pkg.Write(c);
        pkg.Write(Choice ?? "");
        // The id of the title derived from Choice and Counts, or empty when there is none; Read
        // hands it back through worn and does not store it.
        pkg.Write(Worn?.Id ?? "");
    }

    internal static SagaPlayer Read(ZPackage pkg, out string worn)
    {
        var p = new SagaPlayer { Id = pkg.ReadLong(), Name = pkg.ReadString() };
        // All stored counts are read, but only as many as the array holds are kept; for example,
        // five stored with room for four drops the fifth, while fewer stored leaves the rest at
        // zero.
        for (int n = pkg.ReadInt(), i = 0; i < n; i++)
        {
            var c = pkg.ReadInt();
            if (i < p.Counts.Length) p.Counts[i] = c;
        }
        p.Choice = pkg.ReadString();
        worn = pkg.ReadString();
        return p;
    }
}
