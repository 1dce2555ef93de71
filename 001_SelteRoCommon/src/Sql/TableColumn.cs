using System;

namespace SelteRo.Common.Sql
{
    /// <summary>
    /// A column of a table by name: Name is plain, SafeName bracketed for SQL text. Two columns are
    /// equal when their names are, ignoring case and brackets.
    /// </summary>
    public class TableColumn
    {
        public TableColumn(string name)
        {
            Name = (name ?? "").Trim().TrimStart('[').TrimEnd(']');
        }

        public string Name { get; private set; }

        public string SafeName => "[" + Name.Replace("]", "]]") + "]";

        public override bool Equals(object obj) => obj is TableColumn other && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name);

        public override string ToString() => Name;
    }
}
