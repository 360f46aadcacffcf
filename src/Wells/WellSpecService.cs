/*
 * Builds rows of the sewer well schedule from a Revit model. Collect walks every non-type element,
 * keeps those carrying a well number, and merges them into one Row per number, taking each well
 * value from the first element that has it. Each element's product code comes from a parameter or
 * is parsed from its names. It is then normalized and sorted into lid, ladder, waterproofing or a
 * counted column mark. Parameters are looked up under several alias names in order, with Revit
 * internal units converted to millimetres and cubic metres, and rows return in natural well-number
 * order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace VK_Core.Wells
{
    /// <summary>
    /// Модель → ведомость «Колодцы канализации».
    /// Строки группируются по номеру колодца (VK_WellNo), колонки = марки элементов.
    /// </summary>
    public static class WellSpecService
    {
        /// <summary>
        /// Schedule column marks; Collect counts a code only when its normalized form equals one of
        /// these normalized marks.
        /// </summary>
        public static readonly string[] Columns = { "ПН-10", "ПН-15", "КС-10.9", "КС-15.6", "КС-20.6", "КС-25.9", "ПП-10.1", "ПП-15.2", "2ПП-15.2", "2ПП-25.2", "КО-6", "КО-7", "Тип люка", "Стремянка", "Гидроизоляция", "КС-1", "КС-2", "КС-3", "КС-4", "КС-5", "КС-6", "КС-7", "КС-8" };

        /// <summary>
        /// Each alias list is tried in order and the first usable parameter wins, so earlier names
        /// take precedence.
        /// </summary>
        private static readonly string[] P_WellNo = { "VK_WellNo", "Номер колодца", "Номер_колодца", "WellNo", "WELL_NO", "ADSK_Номер_колодца" };
        private static readonly string[] P_WellMark       = { "VK_WellMark", "Марка колодца", "WellMark" };
        private static readonly string[] P_WellMarkByCond = { "VK_WellMarkByCond", "Марка по условиям", "WellMarkByCond" };
        private static readonly string[] P_Htotal  = { "VK_Htotal", "Htotal", "Полная глубина", "Глубина полная" };
        private static readonly string[] P_Dmm     = { "VK_D", "D", "Диаметр", "Dмм", "D_mm" };
        private static readonly string[] P_Htray   = { "VK_Htray", "Htray", "Глубина лотка", "Hлотка" };
        private static readonly string[] P_Hwork   = { "VK_Hwork", "Hwork", "Высота рабочей части", "Hr" };
        private static readonly string[] P_Hneck   = { "VK_Hneck", "Hneck", "Высота горловины", "Hg" };
        private static readonly string[] P_Vconcrete = { "VK_Vconcrete", "Vбетона", "Объём бетона", "Объем бетона", "Vconcrete" };
        private static readonly string[] P_JbiCode = { "VK_JBI_Code", "JBI_Code", "МаркаЖБИ", "КодЖБИ", "Код ЖБИ", "ADSK_Марка_изделия" };
        /// <summary>
        /// These patterns are matched against the normalized code, so case, spaces and Latin K are
        /// already folded; the waterproofing pattern accepts only ГИДРОИЗОЛ or ГИ exactly.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RxLid      = new System.Text.RegularExpressions.Regex("^(С\\d+[-]?\\d*|ЛЮК|Л[0-9-]+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private static readonly System.Text.RegularExpressions.Regex RxLadder   = new System.Text.RegularExpressions.Regex("^(СТРЕМЯН|ЛЕСТНИЦ)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        private static readonly System.Text.RegularExpressions.Regex RxWaterproof = new System.Text.RegularExpressions.Regex("^(ГИДРОИЗОЛ|ГИ)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// One schedule row per well number; scalar fields keep the first value found among that
        /// well's elements.
        /// </summary>
        public class Row
        {
            public string WellNo;
            public string WellMarkByCond;
            public string WellMark;
            public int?   HtotalMM, Dmm, HtrayMM, HworkMM, HneckMM;
            public double? VconcreteM3;
            public string ManholeType;          // «Тип люка»
            public string LadderMark;           // «Стремянка»
            public string Waterproofing;        // «Гидроизоляция»
            /// <summary>
            /// Keyed by the code as the element wrote it, compared case-insensitively.
            /// </summary>
            public Dictionary<string,int> Counts = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
        }

        public static List<Row> Collect(Document doc)
        {
            // Well numbers group case-insensitively, so "k1" and "K1" share a row.
            var rows = new Dictionary<string,Row>(StringComparer.OrdinalIgnoreCase);
            var elems = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements();
            foreach (var el in elems)
            {
                var no = GetFirstString(el, P_WellNo);
                if (string.IsNullOrWhiteSpace(no)) continue;
                var jbi = GetFirstString(el, P_JbiCode);
                // With no code parameter, the code is parsed from the element, type and family
                // names.
                if (string.IsNullOrWhiteSpace(jbi)) jbi = CodeFromNames(el);
                Row r;
                if (!rows.TryGetValue(no, out r)) { r = new Row { WellNo = no }; rows.Add(no, r); }
                // Well data is read before the code check below, so elements without a code still
                // supply it; each field is filled only while it is still null.
                if (r.WellMarkByCond==null) r.WellMarkByCond = GetFirstString(el, P_WellMarkByCond);
                if (r.WellMark==null)       r.WellMark       = GetFirstString(el, P_WellMark);
                if (r.HtotalMM==null) r.HtotalMM = GetFirstIntMM(el, P_Htotal);
                if (r.Dmm==null)      r.Dmm      = GetFirstIntMM(el, P_Dmm);
                if (r.HtrayMM==null)  r.HtrayMM  = GetFirstIntMM(el, P_Htray);
                if (r.HworkMM==null)  r.HworkMM  = GetFirstIntMM(el, P_Hwork);
                if (r.HneckMM==null)  r.HneckMM  = GetFirstIntMM(el, P_Hneck);
                if (r.VconcreteM3==null) r.VconcreteM3 = GetFirstVolumeM3(el, P_Vconcrete);
                if (string.IsNullOrWhiteSpace(jbi)) continue;
                var nc = NormalizeCode(jbi);
                // Order is lid, ladder, then waterproofing, with the full word ГИДРОИЗОЛЯЦИЯ added
                // because the pattern is anchored. Other codes count only if they match a column,
                // e.g. "пп_15.2" normalizes to ПП-15-2, as ПП-15.2 does; unmatched codes are
                // dropped.
                if (RxLid.IsMatch(nc))        r.ManholeType = jbi;
                else if (RxLadder.IsMatch(nc)) r.LadderMark  = jbi;
                else if (RxWaterproof.IsMatch(nc) || string.Equals(nc, "ГИДРОИЗОЛЯЦИЯ", StringComparison.OrdinalIgnoreCase)) r.Waterproofing = jbi;
                else { var hit=false; for (int ic=0; ic<Columns.Length; ic++) if (NormalizeCode(Columns[ic]).Equals(nc, StringComparison.OrdinalIgnoreCase)) { hit=true; break; } if(hit){int c0; if(r.Counts.TryGetValue(jbi,out c0)) r.Counts[jbi]=c0+1; else r.Counts[jbi]=1;} }
            }
            var list = new List<Row>(rows.Values);
            list.Sort((a,b)=>new NaturalWellNoComparer().Compare(a.WellNo,b.WellNo));
            return list;
        }

        /// <summary>
        /// A blank string moves on to the next alias, but an integer or double returns at once,
        /// doubles in Revit internal units formatted with invariant culture; other storage types
        /// are skipped.
        /// </summary>
        private static string GetFirstString(Element el, string[] names)
        {
            foreach (var n in names)
            {
                var p = el.LookupParameter(n);
                if (p==null) continue;
                if (p.StorageType==StorageType.String) { var v=p.AsString(); if (!string.IsNullOrWhiteSpace(v)) return v.Trim(); }
                else if (p.StorageType==StorageType.Integer) return p.AsInteger().ToString();
                else if (p.StorageType==StorageType.Double) return p.AsDouble().ToString(CultureInfo.InvariantCulture);
            }
            return null;
        }
        /// <summary>
        /// Integers return as stored without unit conversion, and strings only if they parse as
        /// whole numbers. Doubles are converted from internal units to mm and rounded, e.g. 1 ft
        /// gives 304.8, which becomes 305.
        /// </summary>
        private static int? GetFirstIntMM(Element el, string[] names)
        {
            foreach (var n in names)
            {
                var p = el.LookupParameter(n);
                if (p==null) continue;
                if (p.StorageType==StorageType.Integer) return p.AsInteger();
                if (p.StorageType==StorageType.String) { int v; if (int.TryParse(p.AsString(), out v)) return v; }
                if (p.StorageType==StorageType.Double) return (int)Math.Round(UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters));
            }
            return null;
        }
        /// <summary>
        /// Text accepts comma or dot decimals, e.g. "0,25" gives 0.25; empty or unparsable text
        /// tries the next alias.
        /// </summary>
        private static double? GetFirstVolumeM3(Element el, string[] names)
        {
            foreach (var n in names)
            {
                var p = el.LookupParameter(n);
                if (p==null) continue;
                if (p.StorageType==StorageType.Double)  return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.CubicMeters);  // фут³ → м³
                if (p.StorageType==StorageType.String)
                {
                    var s = p.AsString();
                    if (!string.IsNullOrEmpty(s))
                    {
                        double v;
                        if (double.TryParse(s.Replace(',', '.'),
                            NumberStyles.Any, CultureInfo.InvariantCulture, out v))
                            return v;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Tries the instance name, then the type name, then the family name, and the first
        /// yielding a code wins; elements that are not family instances offer only their own name.
        /// </summary>
        private static string CodeFromNames(Element el)
        {
            var fi = el as FamilyInstance;
            var fn = el.Name;
            var sn = (fi!=null) ? fi.Symbol.Name : null;
            var ff = (fi!=null) ? fi.Symbol.FamilyName : null;
            return CanonCode(fn) ?? CanonCode(sn) ?? CanonCode(ff);
        }
        private static readonly System.Text.RegularExpressions.Regex RxCodeFromName = new System.Text.RegularExpressions.Regex(@"\b((?:2)?ПП-\d{2}[.\-]\d|\bПН-\d{2}\b|\bКС-\d{2}[.\-]\d\b|\bКО-\d\b|С\d+[-]?\d*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Upper-cases, maps Latin K to Cyrillic К and returns the first code found, e.g. "кс-15.6
        /// кольцо" gives "КС-15.6" with its dot kept; null when nothing matches.
        /// </summary>
        internal static string CanonCode(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            var up = s.ToUpperInvariant().Replace('K','К');
            var m = RxCodeFromName.Match(up);
            return m.Success ? m.Groups[1].Value : null;
        }
        /// <summary>
        /// Builds the comparison form used for classification; blank input is returned unchanged
        /// and the stored code is not altered.
        /// </summary>
        private static string NormalizeCode(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return s;
            s = s.Trim().ToUpperInvariant();
            s = s.Replace('K','К');                    // латинская K → кириллица (в Revit легко ошибка при вводе)
            s = s.Replace('—','-').Replace('_','-');   // тире/нижнее подчёркивание → дефис
            s = System.Text.RegularExpressions.Regex.Replace(s, @"(?<=\d)\.(?=\d)", "-"); // КС-15.6 → КС-15-6
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", "");               // убрать пробелы
            return s;
        }

        /// <summary>
        /// Splits each number into digit and non-digit runs and compares them pair by pair, digit
        /// pairs numerically and others ordinally; if all shared runs tie, fewer runs sort first.
        /// Example: К2 vs К10 gives runs [К,2] and [К,10], and 2 &lt; 10.
        /// </summary>
        private class NaturalWellNoComparer : IComparer<string>
        {
            public int Compare(string a, string b)
            {
                // Null becomes empty, and spaces, case and Latin K are ignored before comparing.
                a = (a ?? "").Trim().ToUpperInvariant().Replace(" ",""); b = (b ?? "").Trim().ToUpperInvariant().Replace(" ","");
                a = a.Replace('K','К');
                b = b.Replace('K','К');
                // Числа сравниваем как числа (иначе «1,2,3,10,11,12» сортируется «1,10,11,12,2,3»)
                var ta = TokenRx.Matches(a).Cast<System.Text.RegularExpressions.Match>().Select(m=>m.Value).ToArray();
                var tb = TokenRx.Matches(b).Cast<System.Text.RegularExpressions.Match>().Select(m=>m.Value).ToArray();
                int n = Math.Min(ta.Length, tb.Length);
                for (int i=0;i<n;i++)
                {
                    int na, nb;
                    // A digit run too long for int fails TryParse and falls back to ordinal
                    // comparison.
                    if (int.TryParse(ta[i], out na) && int.TryParse(tb[i], out nb)) { int c = na.CompareTo(nb); if (c!=0) return c; }
                    else { int c = string.Compare(ta[i], tb[i], StringComparison.Ordinal); if (c!=0) return c; }
                }
                return ta.Length.CompareTo(tb.Length);
            }
            private static readonly System.Text.RegularExpressions.Regex TokenRx =
                new System.Text.RegularExpressions.Regex(@"(\d+|\D+)", System.Text.RegularExpressions.RegexOptions.Compiled);
        }
    }
}
