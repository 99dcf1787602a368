/*
 * Bundles an evaluated file's name with its value, percentage and per-item compliance lists. Null
 * inputs become empty, so no property is ever null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaNix
{
    /// <summary>
    /// Stores one evaluated file with localized values and percentages.
    /// </summary>
    public sealed class EvaluationFileResult
    {
        public EvaluationFileResult(string fileName, IEnumerable<string> values, IEnumerable<string> percentages, IEnumerable<bool?> compliance = null)
        {
            this.FileName = fileName ?? string.Empty;
            // ToArray copies each sequence once, so later changes to the caller's sources do not
            // reach these lists.
            this.Values = (values ?? Array.Empty<string>()).ToArray();
            this.Percentages = (percentages ?? Array.Empty<string>()).ToArray();
            this.Compliance = (compliance ?? Array.Empty<bool?>()).ToArray();
        }

        public string FileName { get; }

        public IReadOnlyList<string> Values { get; }

        public IReadOnlyList<string> Percentages { get; }

        public IReadOnlyList<bool?> Compliance { get; }
    }
}
