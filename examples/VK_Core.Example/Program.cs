/*
 * Reads a pipe Dn and a depth in millimetres from the command line, solves a water well and a
 * sewer well for them and prints each result or its error. It exits with 1 on bad arguments or
 * when the water well has no solution. For the water well it then builds a document with one
 * generic-model type per element name and looks those types up through SymbolSearch.EnsureSymbols.
 * Inside one transaction it places each found type as many times as its count, all at the origin
 * on one level, and reports the count and the names not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using VK_Core.Compat;
using VK_Core.Wells;

namespace VK_Core.Example
{
    /// <summary>Solves the wells for a pipe Dn and a depth (mm), then places the water well in a stand-in document.</summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int dn) || !int.TryParse(args[1], out int depth))
            {
                Console.Error.WriteLine("Использование: VK_Core.Example <Dn, мм> <глубина, мм>");
                return 1;
            }
            var water = WaterWellSolver.SolveOne(dn, depth, null, null, false);
            var sewer = SewerWellSolver.SolveOne(dn, depth, null, null, false);
            Print("Водопроводный колодец", water.Error, water.MhDia, water.Delta, water.Elems);
            Print("Канализационный колодец", sewer.Error, sewer.MhDia, sewer.Delta, sewer.Elems);
            // Only the water well is placed, so an error for the sewer well alone does not stop
            // the run.
            if (water.Error != null) return 1;

            // A generic-model family type for each element name of the water well.
            var doc = new Document();
            foreach (string name in water.Elems.Keys)
                new FamilySymbol(doc, new Family(doc, name.StartsWith("Люк") ? "Люк" : name.Substring(0, 2)), name, new Category(BuiltInCategory.OST_GenericModel));
            var level = new Level(doc, "Уровень 1");

            var symbols = SymbolSearch.EnsureSymbols(doc, water.Elems.Keys.ToList(), out var missing, out _);
            int placed = 0;
            using (var tx = new Transaction(doc, "Разместить колодец"))
            {
                tx.Start();
                foreach (var kv in symbols)
                    for (int i = 0; i < water.Elems[kv.Key]; i++, placed++)
                        RevitCompat.NewFamilyInstanceOnLevel(doc, XYZ.Zero, kv.Value, level, StructuralType.NonStructural);
                tx.Commit();
            }
            Console.WriteLine($"Размещено экземпляров: {placed}; не найдены: {(missing.Count == 0 ? "нет" : string.Join(", ", missing))}");
            return 0;
        }

        private static void Print(string title, string error, int dia, int delta, Dictionary<string, int> elems)
            => Console.WriteLine($"{title}: " + (error ?? $"Ø{dia}, отклонение {delta} мм, {string.Join(", ", elems.Select(kv => $"{kv.Key}×{kv.Value}"))}"));
    }
}
