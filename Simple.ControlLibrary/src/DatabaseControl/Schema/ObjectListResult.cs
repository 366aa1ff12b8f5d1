using System.Collections.Generic;

namespace Simple.ControlLibrary.DatabaseControl.Schema
{
    /// <summary>
    /// The objects one strategy listed. Truncated is set when more objects matched than the
    /// requested limit; Source names the strategy that produced the list.
    /// </summary>
    public sealed class ObjectListResult
    {
        public static readonly ObjectListResult Empty = new ObjectListResult(new List<DbObjectInfo>(), false, string.Empty);

        public ObjectListResult(IReadOnlyList<DbObjectInfo> objects, bool truncated, string source)
        {
            Objects = objects;
            Truncated = truncated;
            Source = source;
        }

        public IReadOnlyList<DbObjectInfo> Objects { get; private set; }

        public bool Truncated { get; private set; }

        public string Source { get; private set; }
    }
}
