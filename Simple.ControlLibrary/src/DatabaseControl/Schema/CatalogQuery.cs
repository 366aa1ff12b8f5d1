using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Simple.ControlLibrary.DatabaseControl.Schema
{
    /// <summary>
    /// SQL text for a catalog query, built up with its values as parameters. Each value gets a
    /// marker @p0, @p1 ... in the text and an entry in Args at the same index;
    /// SchemaSession.CreateCommand turns the markers into the style the connection needs.
    /// </summary>
    public sealed class CatalogQuery
    {
        private readonly StringBuilder _sql;
        private readonly List<object> _args = new List<object>();

        public CatalogQuery(string sql)
        {
            _sql = new StringBuilder(sql);
        }

        public string Sql { get { return _sql.ToString(); } }

        public IReadOnlyList<object> Args { get { return _args; } }

        public CatalogQuery Append(string sql)
        {
            _sql.Append(sql);
            return this;
        }

        /// <summary>
        /// Appends format with {0} replaced by the marker of a new parameter holding value.
        /// </summary>
        public CatalogQuery AppendWithParam(string format, object value)
        {
            _sql.AppendFormat(CultureInfo.InvariantCulture, format, AddParameter(value));
            return this;
        }

        /// <summary>
        /// As AppendWithParam, but appends nothing when value is blank.
        /// </summary>
        public CatalogQuery AppendIfPresent(string format, string value)
        {
            return string.IsNullOrWhiteSpace(value) ? this : AppendWithParam(format, value);
        }

        /// <summary>
        /// Appends a LIKE clause (format compares against an upper-cased name) that matches names
        /// containing the filter, case-insensitively. A blank filter appends nothing.
        /// </summary>
        public CatalogQuery AppendNameFilter(string format, string nameFilter)
        {
            return string.IsNullOrWhiteSpace(nameFilter)
                ? this
                : AppendWithParam(format, "%" + nameFilter.Trim().ToUpperInvariant() + "%");
        }

        /// <summary>
        /// Appends " AND column NOT IN (...)" with one parameter per value; no values append nothing.
        /// </summary>
        public CatalogQuery AppendNotIn(string column, IEnumerable<string> values)
        {
            List<string> markers = values.Select(v => AddParameter(v)).ToList();
            if (markers.Count > 0)
            {
                _sql.Append(" AND ").Append(column).Append(" NOT IN (").Append(string.Join(", ", markers)).Append(")");
            }

            return this;
        }

        private string AddParameter(object value)
        {
            _args.Add(value);
            return "@p" + (_args.Count - 1).ToString(CultureInfo.InvariantCulture);
        }
    }
}
