/*
 * Holds one row of table cell strings in a read-only list. A null array becomes an empty row.
 */
using System;
using System.Collections.Generic;

namespace PelvaNix
{
    /// <summary>
    /// Represents one row in a template-backed evaluation table.
    /// </summary>
    public sealed class EvaluationTableRow
    {
        public EvaluationTableRow(params string[] cells)
        {
            this.Cells = cells ?? Array.Empty<string>();
        }

        public IReadOnlyList<string> Cells { get; }
    }
}
