using System.Linq;
using System.Collections.Generic;

namespace ValdeTra.Storage
{
    /// <summary>
    /// One thing a base needs brought in.
    /// </summary>
    internal sealed class RequestLine
    {
        public string Prefab;
        public int Needed;
        /// <summary>
        /// Only meaningful for the day in ReservedOnDay.
        /// </summary>
        public int Reserved;
        public string DisplayName => ItemNames.Get(Prefab);
    }

    /// <summary>
    /// A base's whole want-list.
    /// </summary>
    internal sealed class BaseRequest
    {
        public int Id;
        public string Title;
        public long AuthorId;
        public string AuthorName;
        public List<RequestLine> Lines = new List<RequestLine>();
        /// <summary>
        /// The day the reserved amounts below belong to; -1 when there is none.
        /// </summary>
        public int ReservedOnDay = -1;

        /// <summary>
        /// Reserves count only while they belong to a day, so leftover numbers with day -1 are
        /// ignored.
        /// </summary>
        public bool HasReserve => ReservedOnDay >= 0 && Lines.Any(l => l.Reserved > 0);
    }
}
