/*
 * Finds and activates Revit family types in the Generic Model category that match well part names
 * such as "КС10.6". FindSymbolLike turns a requested name into spelling variants from NAME_MAP,
 * normalizes them with Norm, limits candidate families through ExpectedFamilyToken and
 * FAMILY_ALIASES, and returns the first type whose type name or "ADSK_Наименование краткое"
 * parameter contains a variant. EnsureSymbols runs that search once per distinct name inside one
 * transaction, activates what it finds, and reports the rest as missing with up to eight
 * look-alike "family / type" hints. Failures while reading one type's names inside the search loop
 * are caught, so that type is skipped and the search goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace VK_Core.Wells
{
    public static class SymbolSearch
    {
        /// <summary>
        /// Maps each requested name to the spellings it accepts before normalizing. A name not
        /// listed here is matched by its own spelling only. All four lid names accept any type
        /// containing "Люк", so they can resolve to the same symbol. "ПП15" and "ПП20" also accept
        /// their "-1" forms.
        /// </summary>
        static readonly Dictionary<string, List<string>> NAME_MAP = new Dictionary<string, List<string>>
        {
            { "ПН10", new List<string> { "ПН10", "ПН 10" } },
            { "ПН15", new List<string> { "ПН15", "ПН 15" } },
            { "ПН20", new List<string> { "ПН20", "ПН 20" } },
            { "ПП10", new List<string> { "ПП10", "ПП 10" } },
            { "ПП15", new List<string> { "ПП15", "ПП 15", "ПП 15-1" } },
            { "ПП20", new List<string> { "ПП20", "ПП 20", "ПП 20-1" } },
            { "ПП 15-1", new List<string> { "ПП 15-1" } },
            { "ПП 20-1", new List<string> { "ПП 20-1" } },
            { "КС10.6", new List<string> { "КС10.6", "КС 10.6", "КС10-6", "КС 10-6" } },
            { "КС10.9", new List<string> { "КС10.9", "КС 10.9", "КС10-9", "КС 10-9" } },
            { "КС15.6", new List<string> { "КС15.6", "КС 15.6", "КС15-6", "КС 15-6" } },
            { "КС15.9", new List<string> { "КС15.9", "КС 15.9", "КС15-9", "КС 15-9" } },
            { "КС20.6", new List<string> { "КС20.6", "КС 20.6", "КС20-6", "КС 20-6" } },
            { "КС20.9", new List<string> { "КС20.9", "КС 20.9", "КС20-9", "КС 20-9" } },
            { "КС7.3", new List<string> { "КС7.3", "КС 7.3", "КС7-3", "КС 7-3", "КС7,3" } },
            { "КС7.9", new List<string> { "КС7.9", "КС 7.9", "КС7-9", "КС 7-9", "КС7,9" } },
            { "КС10.3", new List<string> { "КС10.3", "КС 10.3", "КС10-3", "КС 10-3", "КС10,3" } },
            { "КО", new List<string> { "КО", "KO", "КО6", "Коб", "КОб" } },
            { "ПО", new List<string> { "ПО" } },
            { "Люк Т", new List<string> { "Люк" } },
            { "Люк Л", new List<string> { "Люк" } },
            { "Люк ПТМ", new List<string> { "Люк" } },
            { "Люк", new List<string> { "Люк" } }
        };

        /// <summary>
        /// For each family token, the names that a candidate's own family name must equal exactly
        /// after Norm. For example, a type in family "КС" passes for "КС10.6", but one in family
        /// "КС-1" (normalized "кс1") does not.
        /// </summary>
        static readonly Dictionary<string, List<string>> FAMILY_ALIASES = new Dictionary<string, List<string>>
        {
            { "КС", new List<string> { "КС" } },
            { "ПН", new List<string> { "ПН" } },
            { "ПП", new List<string> { "ПП" } },
            { "Люк", new List<string> { "Люк" } },
            { "КО", new List<string> { "КО", "КО6", "КОб", "Коб" } },
            { "ПО", new List<string> { "ПО" } }
        };

        /// <summary>
        /// Picks the family token by name prefix. A name with none of these prefixes yields "",
        /// which has no FAMILY_ALIASES entry, so FindSymbolLike then applies no family filter.
        /// </summary>
        static string ExpectedFamilyToken(string expectedName)
        {
            if (expectedName.StartsWith("КС")) return "КС";
            if (expectedName.StartsWith("ПН")) return "ПН";
            if (expectedName.StartsWith("ПП")) return "ПП";
            if (expectedName.StartsWith("Люк")) return "Люк";
            if (expectedName.StartsWith("КО")) return "КО";
            if (expectedName.StartsWith("ПО")) return "ПО";
            return "";
        }

        /// <summary>
        /// Makes names compare equally despite case, spaces, underscores, dashes and a decimal
        /// comma. For example, "КС 10-6" becomes "кс106", but the dot stays, so "КС10.6" becomes
        /// "кс10.6", and that does not equal "кс106".
        /// </summary>
        static string Norm(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            s = s.Trim().ToLowerInvariant();
            // En and em dashes are dropped too, so typographic dashes in type names match plain
            // hyphens.
            foreach (var x in new[] { " ", "_", "-", "–", "—" }) s = s.Replace(x, "");
            s = s.Replace(",", ".");
            return s;
        }

        /// <summary>
        /// Prefers the type-name built-in parameter and falls back to Name when that parameter is
        /// absent, empty or throws. It returns "" instead of null.
        /// </summary>
        static string SafeTypeName(FamilySymbol fs)
        {
            try
            {
                Parameter p = fs.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                string s = p != null ? p.AsString() : null;
                return !string.IsNullOrEmpty(s) ? s : (fs.Name ?? "");
            }
            catch
            {
                return fs.Name ?? "";
            }
        }

        /// <summary>
        /// Returns "" when the type has no family or reading it throws, so such types fail the
        /// family filter whenever one is active.
        /// </summary>
        static string SafeFamilyName(FamilySymbol fs)
        {
            try
            {
                return fs.Family == null ? "" : (fs.Family.Name ?? "");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reads the first parameter named exactly "ADSK_Наименование краткое" as a string. A
        /// missing parameter, a null value or any error all give "", which FindSymbolLike treats as
        /// having no alternative name.
        /// </summary>
        static string AltShortName(FamilySymbol fs)
        {
            try
            {
                foreach (Parameter p in fs.Parameters)
                {
                    if (p.Definition != null && p.Definition.Name == "ADSK_Наименование краткое")
                    {
                        string s = p.AsString();
                        return s ?? "";
                    }
                }
            }
            catch
            {
            }
            return "";
        }

        // Revit 2024 uses 64-bit ElementId values, and IntegerValue is missing/obsolete there.
        static int IdValue(ElementId id)
        {
            // A null id counts as 0. Otherwise the id is read through reflection, so the same
            // build works whether the property is Value (long) or IntegerValue (int). A long
            // outside the int range throws OverflowException from the checked cast. If neither
            // property exists, it parses ToString(), and as a last resort it returns the hash
            // code.
            if (id == null) return 0;

            PropertyInfo valueProp = typeof(ElementId).GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
            if (valueProp != null)
            {
                object val = valueProp.GetValue(id, null);
                if (val is long asLong)
                    return checked((int)asLong);
                if (val is int asInt)
                    return asInt;
                if (val is IConvertible conv)
                    return conv.ToInt32(null);
            }

            PropertyInfo intProp = typeof(ElementId).GetProperty("IntegerValue", BindingFlags.Instance | BindingFlags.Public);
            if (intProp != null)
            {
                object val = intProp.GetValue(id, null);
                if (val is int asInt)
                    return asInt;
                if (val is IConvertible conv)
                    return conv.ToInt32(null);
            }

            if (int.TryParse(id.ToString(), out int parsed))
                return parsed;
            return id.GetHashCode();
        }

        /// <summary>
        /// Lazily keeps each FamilySymbol whose category id number equals the Generic Model enum
        /// value, and drops types with no category. Every enumeration reruns the collector, so each
        /// FindSymbolLike call and each hint search scans the document again.
        /// </summary>
        static IEnumerable<FamilySymbol> AllGeneric(Document doc)
        {
            int gmId = (int)BuiltInCategory.OST_GenericModel;
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(fs => {
                    Category c = fs.Category;
                    if (c == null || c.Id == null) return false;
                    return IdValue(c.Id) == gmId;
                });
        }

        /// <summary>
        /// Returns the first match in collector order, or null. Example for "КС10.6": the accepted
        /// forms normalize to "кс10.6" and "кс106", and the family name must normalize to "кс". A
        /// type named "КС 10-6" (normalized "кс106") matches. Matching is by containment, so a
        /// longer type name that includes a form also matches.
        /// </summary>
        public static FamilySymbol FindSymbolLike(Document doc, string expectedName)
        {
            List<string> wanted = NAME_MAP.ContainsKey(expectedName) ? NAME_MAP[expectedName] : new List<string> { expectedName };
            var acceptance = wanted.Select(Norm).Where(a => !string.IsNullOrEmpty(a)).ToList();
            string family = ExpectedFamilyToken(expectedName);
            // An empty alias list means no family filter at all.
            var acceptedFamilies = FAMILY_ALIASES.ContainsKey(family) ? FAMILY_ALIASES[family].Select(Norm).ToList() : new List<string>();

            foreach (var fs in AllGeneric(doc))
            {
                try
                {
                    string tn = Norm(SafeTypeName(fs));
                    string alt = Norm(AltShortName(fs));
                    string fn = Norm(SafeFamilyName(fs));

                    // Exact ПП 1000 neck rings must not collapse back to normal ПП10/ПП15/ПП20.
                    if (expectedName == "ПП 15-1" || expectedName == "ПП 20-1")
                    {
                        // For the "-1" names the FAMILY_ALIASES check is bypassed. Only families
                        // whose normalized name contains "пп1000" or "pp1000" are candidates.
                        if (!(fn.Contains("пп1000") || fn.Contains("pp1000")))
                            continue;
                    }
                    else
                    {
                        // The plain ПП names skip those families, so the "-1" search and the plain
                        // search never share a family.
                        if ((expectedName == "ПП10" || expectedName == "ПП15" || expectedName == "ПП20")
                            && (fn.Contains("пп1000") || fn.Contains("pp1000")))
                        {
                            continue;
                        }
                        if (acceptedFamilies.Count > 0 && !acceptedFamilies.Contains(fn))
                        {
                            continue;
                        }
                    }

                    foreach (var a in acceptance)
                    {
                        // A form counts when it occurs anywhere in the normalized type name or, if
                        // one is present, in the normalized short name.
                        if (!string.IsNullOrEmpty(a) && (a == tn || tn.Contains(a) || (!string.IsNullOrEmpty(alt) && (a == alt || alt.Contains(a)))))
                            return fs;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Opens and commits its own transaction, so doc must have no other transaction open.
        /// Duplicate names are resolved once. Found types are activated, and the document is
        /// regenerated before commit so they are ready for placement. The result is keyed by the
        /// requested name, and missing names are absent from it.
        /// </summary>
        public static Dictionary<string, FamilySymbol> EnsureSymbols(Document doc, IList<string> names, out List<string> missing, out Dictionary<string, List<string>> hints)
        {
            var result = new Dictionary<string, FamilySymbol>();
            missing = new List<string>();
            hints = new Dictionary<string, List<string>>();

            using (Transaction t = new Transaction(doc, "Активировать типы колодца"))
            {
                t.Start();
                foreach (string nm in names.Distinct())
                {
                    FamilySymbol fs = FindSymbolLike(doc, nm);
                    if (fs == null)
                    {
                        missing.Add(nm);
                        // The hint key is the first two normalized characters; for example,
                        // "КС7.3" gives "кс". No hints entry is made when no family/type string
                        // contains the key.
                        string shortKey = Norm(nm);
                        if (shortKey.Length >= 2) shortKey = shortKey.Substring(0, 2);
                        var similar = AllGeneric(doc)
                            .Select(fs0 => SafeFamilyName(fs0) + " / " + SafeTypeName(fs0))
                            .Where(s => Norm(s).Contains(shortKey))
                            .Take(8)
                            .ToList();
                        if (similar.Count > 0) hints[nm] = similar;
                        continue;
                    }
                    if (!fs.IsActive) fs.Activate();
                    result[nm] = fs;
                }
                doc.Regenerate();
                t.Commit();
            }
            return result;
        }
    }
}
