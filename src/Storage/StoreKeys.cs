namespace ValdeTra.Storage
{
    /// <summary>
    /// The storage layer's own ZDO keys on chests.
    /// </summary>
    internal static class StoreKeys
    {
        /// <summary>Marks a store chest.</summary>
        internal static readonly int Store = StringExtensionMethods.GetStableHashCode("LC_Store");

        /// <summary>The category set by hand (it wins over the automatic one).</summary>
        internal static readonly int Manual = StringExtensionMethods.GetStableHashCode("LC_StoreCat");

        /// <summary>What the automatic categorizing decided.</summary>
        internal static readonly int Auto = StringExtensionMethods.GetStableHashCode("LC_StoreAuto");

        /// <summary>The sorting chest's note.</summary>
        internal static readonly int SortNote = StringExtensionMethods.GetStableHashCode("LC_SortNote");

        /// <summary>
        /// A chest without the flag reads false.
        /// </summary>
        internal static bool IsStore(ZDO zdo)
        {
            return zdo != null && zdo.GetBool(Store);
        }

        /// <summary>The category, and whether it is set by hand.</summary>
        internal static string Category(ZDO zdo, out bool manual)
        {
            // The hand-set category wins. An empty one counts as unset, so clearing it falls back
            // to the automatic one.
            string hand = zdo.GetString(Manual);
            manual = !string.IsNullOrEmpty(hand);
            return manual ? hand : zdo.GetString(Auto);
        }
    }
}
