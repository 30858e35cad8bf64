/*
 * Holds a table's request list and next id, and converts them to and from a ZPackage byte array.
 * Serialize writes a version number, then NextId, then each request's fields followed by its
 * lines. Deserialize must read the same fields with the same types in the same order. A null or
 * empty array, or an unknown version, yields an empty TableData whose NextId is 1.
 */
using System.Collections.Generic;

namespace ValdeTra.Storage
{
    /// <summary>
    /// What a storage table keeps: requests and their reservations, as a byte blob.
    /// </summary>
    internal sealed class TableData
    {
        private const int FormatVersion = 1;

        /// <summary>
        /// Starts at 1 and is not changed in this class.
        /// </summary>
        public int NextId = 1;
        public List<BaseRequest> Requests = new List<BaseRequest>();

        public byte[] Serialize()
        {
            var p = new ZPackage();
            p.Write(FormatVersion);
            p.Write(NextId);
            p.Write(Requests.Count);
            foreach (var r in Requests)
            {
                p.Write(r.Id);
                // Null titles and author names are written as empty strings, so they come back as
                // "" rather than null.
                p.Write(r.Title ?? "");
                p.Write(r.AuthorId);
                p.Write(r.AuthorName ?? "");
                p.Write(r.ReservedOnDay);
                p.Write(r.Lines.Count);
                foreach (var l in r.Lines)
                {
                    p.Write(l.Prefab);
                    p.Write(l.Needed);
                    p.Write(l.Reserved);
                }
            }
            return p.GetArray();
        }

        public static TableData Deserialize(byte[] bytes)
        {
            var data = new TableData();
            if (bytes == null || bytes.Length == 0) return data;
            var p = new ZPackage(bytes);
            int version = p.ReadInt();
            // On a version mismatch it logs a warning and returns empty data, so none of the
            // stored requests are read.
            if (version != FormatVersion)
            {
                Plugin.Log.LogWarning($"Storage table: unknown data version {version}, requests not read");
                return data;
            }
            data.NextId = p.ReadInt();
            int requestCount = p.ReadInt();
            for (int i = 0; i < requestCount; i++)
            {
                // Object initializers run in textual order, so the reads follow the write order:
                // id, title, author id as a long, author name, then day.
                var r = new BaseRequest
                {
                    Id = p.ReadInt(),
                    Title = p.ReadString(),
                    AuthorId = p.ReadLong(),
                    AuthorName = p.ReadString(),
                    ReservedOnDay = p.ReadInt()
                };
                int lineCount = p.ReadInt();
                for (int j = 0; j < lineCount; j++)
                    r.Lines.Add(new RequestLine { Prefab = p.ReadString(), Needed = p.ReadInt(), Reserved = p.ReadInt() });
                data.Requests.Add(r);
            }
            return data;
        }
    }
}
