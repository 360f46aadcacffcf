/*
 * Finds every pipe in the document, across all views, whose system name contains one of the given
 * abbreviations once both sides are normalised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace VK_Core.Pipes
{
    public static class PipeQuery
    {
        /// <summary>Фильтр-коллектор (без view-фильтрации): все трубы с указанной системной аббревиатурой.</summary>
        public static List<Element> CollectBySystemAbbr(Document doc, IEnumerable<string> abbreviations)
        {
            // Abbreviations are uppercased and stripped of spaces, hyphens and underscores; a null
            // list gives no targets and so an empty result.
            var targets = new HashSet<string>(abbreviations ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase).Select(Norm).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (targets.Count == 0) return new List<Element>();
            // Matching is by substring: "k-1" becomes "K1", which matches a system named "K1 Hot"
            // as "K1HOT" and also one named "K10".
            bool Match(string s) => targets.Any(t => !string.IsNullOrEmpty(t) && Norm(s).Contains(t));

            return new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Plumbing.Pipe))
                .WhereElementIsNotElementType()
                .Cast<Autodesk.Revit.DB.Plumbing.Pipe>()
                .Where(p => {
                    string s = "";
                    // A pipe whose system can't be read gets an empty name, which matches no
                    // target.
                    try { s = p.MEPSystem?.Name ?? ""; } catch { }
                    return Match(s);
                })
                .Cast<Element>()
                .ToList();
        }
        private static string Norm(string s) => string.IsNullOrEmpty(s) ? "" : s.ToUpperInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");
    }
}
