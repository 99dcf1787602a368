/*
 * Holds evaluation output as immutable objects: a table row made of string cells, and a per-file
 * result with values, percentages and optional compliance flags. Null arguments become empty
 * collections, and EvaluationFileResult copies each given sequence into its own array, so later
 * changes to the caller's collections do not reach it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace PelvaNix
{
    public sealed class EvaluationTableRow
    {
        public EvaluationTableRow(params string[] cells)
        {
            // The params array is stored as passed, so a caller that passes an existing array
            // shares it with this row.
            Cells = cells ?? Array.Empty<string>();
        }

        public IReadOnlyList<string> Cells { get; }
    }

    public sealed class EvaluationFileResult
    {
        public EvaluationFileResult(
            string fileName,
            IEnumerable<string> values,
            IEnumerable<string> percentages,
            IEnumerable<bool?> compliance = null)
        {
            FileName = fileName ?? String.Empty;
            Values = (values ?? Array.Empty<string>()).ToArray();
            Percentages = (percentages ?? Array.Empty<string>()).ToArray();
            Compliance = (compliance ?? Array.Empty<bool?>()).ToArray();
        }

        public string FileName { get; }

        public IReadOnlyList<string> Values { get; }

        public IReadOnlyList<string> Percentages { get; }

        /// <summary>Null means "not evaluated/not available", true means compliant, false means non-compliant.</summary>
        public IReadOnlyList<bool?> Compliance { get; }
    }
}
