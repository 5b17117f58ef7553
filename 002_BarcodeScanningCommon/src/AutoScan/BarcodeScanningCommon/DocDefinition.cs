using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoScan.BarcodeScanningCommon
{
    /// <summary>
    /// A document type from the ini file, given as "code,heightMM", e.g. "A,297".
    /// </summary>
    public class DocDefinition
    {
        public DocDefinition(string value)
        {
            var parts = value.Split(',');
            Code = parts[0].Trim();
            HeightMM = parts.Length > 1 && Int32.TryParse(parts[1].Trim(), out int height) ? height : 0;
        }

        public string Code { get; }
        public int HeightMM { get; }
    }

    public static class DocDefinitionExtensions
    {
        /// <summary>
        /// The code of the definition whose height is nearest the measured one; empty when there is none.
        /// </summary>
        public static string BestMatch(this IEnumerable<DocDefinition> definitions, int heightMM)
        {
            var best = definitions.OrderBy(d => Math.Abs(d.HeightMM - heightMM)).FirstOrDefault();
            return best == null ? string.Empty : best.Code;
        }
    }
}
