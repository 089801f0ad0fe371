/*
 * Builds a plain-text comparison report from a finished point correlation, the controller's
 * purification iterations, a settings dictionary and optional grid rows. GenerateReport is the
 * only public entry point and writes sections in a fixed order: header, fit quality with a
 * per-point residual table, iteration history with final parameters and grid rows, then grouped
 * settings. All section writers append to one shared StringBuilder and only read the state
 * captured by the constructor, so the same instance yields the same content apart from the header
 * timestamp. Numbers are formatted with the current culture, so decimal separators follow the
 * machine's locale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using Proc;
using Proc_Data;

namespace ProcUI
{
    /// <summary>
    /// Cls CompReportGenerator: Generátor textových reportů pro porovnání bodů
    /// Generuje textový report bez barev a emoji
    /// </summary>
    public class CompReportGenerator
    {
        /// <summary>
        /// Queried only in AddIterationDetails for the list of purification iterations.
        /// </summary>
        private readonly ProcController _controller;
        /// <summary>
        /// Supplies the model name, the paired reference and test points, and the residual
        /// statistics for the quality section.
        /// </summary>
        private readonly PointPairing.PointCorrelationCoordinator.CorrelationResult _correlationResult;
        /// <summary>
        /// Every key except the filtered internal ones is printed in the criteria section, and
        /// values are written through their default string conversion.
        /// </summary>
        private readonly Dictionary<string, object> _settings;
        /// <summary>
        /// May be null; in that case, or when empty, the removed-points table is skipped entirely.
        /// </summary>
        private readonly IEnumerable<PointGridItem>? _pointGridItems;

        /// <summary>
        /// Pme CompReportGenerator: Konstruktor generátoru reportů
        /// </summary>
        /// <param name="controller">Řídicí prvek procesu</param>
        /// <param name="correlationResult">Výsledek korelace bodů</param>
        /// <param name="settings">Nastavení pro report</param>
        /// <param name="pointGridItems">Body pro zobrazení v tabulce</param>
        public CompReportGenerator(
            ProcController controller,
            PointPairing.PointCorrelationCoordinator.CorrelationResult correlationResult,
            Dictionary<string, object> settings,
            IEnumerable<PointGridItem>? pointGridItems)
        {
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
            _correlationResult = correlationResult ?? throw new ArgumentNullException(nameof(correlationResult));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // No null check here, because a missing grid is a valid state handled later.
            _pointGridItems = pointGridItems;
        }

        /// <summary>
        /// Metoda GenerateReport: Vygeneruje kompletní textový report o porovnání bodů
        /// </summary>
        /// <returns>Textový report</returns>
        public string GenerateReport()
        {
            // Any failure in a section is logged with its message and rethrown with throw; so the
            // caller still sees the original exception and stack trace, and no partial report is
            // returned.
            try
            {
                var report = new StringBuilder();

                // Hlavička reportu
                AddHeader(report);

                // Informace o kvalitě porovnání
                AddProcrustesInfo(report);

                // Detail purifikačních iterací
                AddIterationDetails(report);

                // Přehled nastavení
                AddCriteriaInfo(report);

                return report.ToString();
            }
            catch (Exception ex)
            {
                Log.Error("[CompReportGenerator.GenerateReport] Chyba při generování reportu: " + ex.Message, "Exechange");
                throw;
            }
        }

        /// <summary>
        /// Metoda AddHeader: Přidá hlavičku reportu s verzí aplikace
        /// </summary>
        /// <param name="report">StringBuilder reportu</param>
        private void AddHeader(StringBuilder report)
        {
            // Získání verze aplikace
            string appVersion = "Neznámý";
            // Version lookup falls back in three steps: the file version attribute, then the
            // assembly version, then the default text, and any reflection error also ends at the
            // default.
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var fileVersionAttr = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                appVersion = fileVersionAttr?.Version ?? assembly.GetName().Version?.ToString() ?? "Neznámý";
            }
            catch
            {
                // Fallback to default version on error
                appVersion = "Neznámý";
            }

            report.AppendLine("=====================================");
            report.AppendLine("ZPRÁVA O POROVNÁNÍ GEODETICKÝCH BODŮ");
            report.AppendLine("=====================================");
            // Uses local time, so two reports of the same data differ in this line.
            report.AppendLine($"Datum generování: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
            report.AppendLine($"Verze aplikace: {appVersion}");
            report.AppendLine();
        }

        /// <summary>
        /// Metoda AddCriteriaInfo: Přidá přehled nastavení rozdělený do skupin ve dvou sloupcích
        /// </summary>
        /// <param name="report">StringBuilder reportu</param>
        private void AddCriteriaInfo(StringBuilder report)
        {
            report.AppendLine("KRITÉRIA KVALITY");
            report.AppendLine("-----------------");

            // Hides keys that start with "__" or contain Internal, Debug or Cache; the checks are
            // ordinal and case-sensitive, so "debug" would still be shown.
            var settingsItems = _settings.Where(s => !s.Key.StartsWith("__")
                && !s.Key.Contains("Internal")
                && !s.Key.Contains("Debug")
                && !s.Key.Contains("Cache")).ToList();

            // Groups are filtered independently, so one key can appear in several of them; for
            // example "TransformType" matches KVALITA through StartsWith and TYPY through
            // Contains("Transform").
            PrintTwoColumns(report, "ZÁKLADNÍ", settingsItems.Where(s => s.Key.Contains("_S")
                || s.Key.Contains("_A")
                || s.Key.Contains("_E")
                || s.Key.Contains("_B")
                || s.Key.Contains("_C")
                || s.Key.Contains("_D")));

            PrintTwoColumns(report, "KVALITA", settingsItems.Where(s => s.Key.StartsWith("TransformType")
                || s.Key.Contains("ProcrustesType")
                || s.Key.Contains("PRAH [cm]")));

            PrintTwoColumns(report, "TYPY", settingsItems.Where(s => s.Key.Contains("Translation")
                || s.Key.Contains("Scale")
                || s.Key.Contains("Rotation")
                || s.Key.Contains("Transform")));

            // The negation covers every condition of the three groups above
            // (Contains("TransformType") also covers the StartsWith test), so HODNOTY receives
            // exactly the keys that appeared in no other group.
            PrintTwoColumns(report, "HODNOTY", settingsItems.Where(s => !(s.Key.Contains("_S")
                || s.Key.Contains("TransformType")
                || s.Key.Contains("Translation")
                || s.Key.Contains("Scale")
                || s.Key.Contains("_A")
                || s.Key.Contains("_E")
                || s.Key.Contains("_B")
                || s.Key.Contains("_C")
                || s.Key.Contains("_D")
                || s.Key.Contains("ProcrustesType")
                || s.Key.Contains("PRAH [cm]")
                || s.Key.Contains("Rotation")
                || s.Key.Contains("Transform"))));
        }

        /// <summary>
        /// Metoda AddProcrustesInfo: Přidá informace o kvalitě porovnání bodů
        /// </summary>
        /// <param name="report">StringBuilder reportu</param>
        private void AddProcrustesInfo(StringBuilder report)
        {
            report.AppendLine("INFORMACE O KVALITĚ PORÓVNÁNÍ");
            report.AppendLine("===========================");
            // Prints the runtime class name of the model, or the default text when no model is
            // set.
            report.AppendLine($"Použitý transformační model: {_correlationResult.UsedModel?.GetType().Name ?? "Neznámý"}");
            report.AppendLine($"Počet použitých bodů: {_correlationResult.ReferencePoints.Count}");
            report.AppendLine($"Průměrná reziduální odchylka: {_correlationResult.AverageResidual:F3}");
            report.AppendLine($"Maximální rezidum: {_correlationResult.MaximumResidual:F3}");
            report.AppendLine($"Standardní odchylka reziduí: {_correlationResult.ResidualStdDev:F3}");
            report.AppendLine();

            // The residual table is part of this section, so it always directly follows the
            // summary statistics.
            AddPointResidualsTable(report);
        }

        /// <summary>
        /// Metoda AddPointResidualsTable: Přidá tabulku reziduí jednotlivých bodů ve fixed-width formátu
        /// </summary>
        /// <param name="report">StringBuilder reportu</param>
        private void AddPointResidualsTable(StringBuilder report)
        {
            report.AppendLine("O REZIDUÁ BODŮ");
            report.AppendLine("---------------");

            // Fixed-width tabulka
            report.AppendLine($"{"BOD",-6} {"REF-X",-12} {"REF-Y",-12} {"TEST",-6} {"TEST-X",-12} {"TEST-Y",-12} {"Δ [cm]",-10}");
            report.AppendLine(new string('-', 76));

            // Reference and test points are paired by index, so TestPoints must hold at least as
            // many entries as ReferencePoints or indexing fails here.
            for (int i = 0; i < _correlationResult.ReferencePoints.Count; i++)
            {
                var p = _correlationResult.ReferencePoints[i];
                var t = _correlationResult.TestPoints[i];

                // Each value is left-aligned in a fixed-width field with three decimals; longer
                // values are not truncated and push the following columns right.
                report.AppendLine($"{p.Id,-6} {p.Coordinates.X,-12:F3} {p.Coordinates.Y,-12:F3} {t.Id,-6} {t.Coordinates.X,-12:F3} {t.Coordinates.Y,-12:F3} {p.Residual,-10:F3}");
            }

            report.AppendLine();
        }

        /// <summary>
        /// Metoda AddIterationDetails: Přidá detail purifikačních iterací
        /// </summary>
        /// <param name="report">StringBuilder reportu</param>
        private void AddIterationDetails(StringBuilder report)
        {
            report.AppendLine("DETAIL PURIFIKACE BODŮ");
            report.AppendLine("----------------------");

            var iterations = _controller.GetIterationResults();
            // A null or empty list prints a single notice, and then neither the parameters nor the
            // grid rows are written.
            if (iterations != null && iterations.Count > 0)
            {
                AddIterationsTable(report, iterations);
                // Final parameters are taken from the last list entry, so the list order must end
                // with the concluding iteration.
                AddFinalTransformationParams(report, iterations.Last());
                AddRemovedPointsTable(report);
            }
            else
            {
                report.AppendLine("Informace o purifikačním procesu není dostupná.");
            }
        }

        /// <summary>
        /// Metoda AddIterationsTable: Přidá tabulku iterací purifikace
        /// </summary>
        /// <param name="report">StringBuilder reportu</param>
        /// <param name="iterations">Výsledky iterací</param>
        private void AddIterationsTable(StringBuilder report, List<ProcrustesResult> iterations)
        {
            report.AppendLine("PRŮBĚH ITERACÍ:");
            report.AppendLine("---------------");

            // Fixed-width tabulka
            report.AppendLine($"{"ITE",-4} {"O REZ [cm]",-10} {"SD REZ [cm]",-10} {"MAX REZ [cm]",-10} {"PRAH [cm]",-10} {"ODP. BODY"}");
            report.AppendLine(new string('-', 70));

            foreach (var iter in iterations)
            {
                // An iteration that removed nothing prints "žádné" instead of an empty column.
                string removedPointsStr = iter.RemovedPoints.Count > 0
                    ? string.Join(",", iter.RemovedPoints)
                    : "žádné";

                report.AppendLine($"{iter.IterationNumber,-4} {iter.Mean,-10:F3} {iter.StdDev,-10:F3} {iter.MaxResidual,-10:F3} {iter.FilterThreshold,-10:F3} {removedPointsStr}");
            }

            report.AppendLine();
        }

        /// <summary>
        /// Metoda AddFinalTransformationParams: Přidá finální transformační parametry
        /// </summary>
        /// <param name="report">StringBuilder reportu</param>
        /// <param name="finalIteration">Poslední iterace</param>
        private void AddFinalTransformationParams(StringBuilder report, ProcrustesResult finalIteration)
        {
            report.AppendLine("FINÁLNÍ TRANSFORMAČNÍ PARAMETRY:");
            report.AppendLine("--------------------------------");
            report.AppendLine($"Měřítko (S):          {finalIteration.Scale:F7}");
            report.AppendLine($"Měřítko použité:      {finalIteration.ScaleUsed:F7}");
            // Rotation is stored in radians and shown in both units; for example 0.0174533 rad
            // gives 0.0174533 * 180 / π ≈ 1.000°.
            report.AppendLine($"Rotace (α):           {finalIteration.Rotation * 180.0 / Math.PI:F3}° ({finalIteration.Rotation:F7} rad)");
            report.AppendLine();
            report.AppendLine("Posun pro korigované souřadnice:");
            // TranslationUser and Translation are printed as separate blocks, for corrected and
            // original coordinates respectively, and are never mixed.
            report.AppendLine($"  Posun X:            {finalIteration.TranslationUser.X:F7}");
            report.AppendLine($"  Posun Y:            {finalIteration.TranslationUser.Y:F7}");
            report.AppendLine();
            report.AppendLine("Posun pro původní souřadnice:");
            report.AppendLine($"  Posun X:            {finalIteration.Translation.X:F7}");
            report.AppendLine($"  Posun Y:            {finalIteration.Translation.Y:F7}");
            report.AppendLine();
        }

        /// <summary>
        /// Metoda AddRemovedPointsTable: Přidá tabulku odstraněných bodů
        /// </summary>
        /// <param name="report">StringBuilder reportu</param>
        private void AddRemovedPointsTable(StringBuilder report)
        {
            // Any() and the later foreach each enumerate the sequence, so a lazily built sequence
            // is evaluated twice.
            if (_pointGridItems == null || !_pointGridItems.Any()) return;

            report.AppendLine("TABULKA ODSTRANĚNÝCH BODŮ:");
            report.AppendLine("--------------------------");

            // Fixed-width tabulka
            report.AppendLine($"{"BOD",-6} {"STAV",-10} {"Δ [cm]",-10} {"Δ OBDŮ",-10} {"Δ ODCHYLKA",-12}");
            report.AppendLine(new string('-', 54));

            // One row is written per grid item in its given order, with no filtering by status and
            // no trailing blank line.
            foreach (var row in _pointGridItems)
            {
                report.AppendLine($"{row.Id,-6} {row.Status,-10} {row.Residual,-10:F3} {row.DeltaMean,-10:F3} {row.DeltaStdDev,-12:F3}");
            }
        }

        /// <summary>
        /// Metoda PrintTwoColumns: Výpis dvousloupcového bloku se zarovnáním
        /// </summary>
        /// <param name="report">StringBuilder reportu</param>
        /// <param name="leftTitle">Titul bloku</param>
        /// <param name="settings">Položky bloku</param>
        private void PrintTwoColumns(
            StringBuilder report,
            string leftTitle,
            IEnumerable<KeyValuePair<string, object>> settings)
        {
            // Materialising the sequence lets it be indexed in pairs and counted once; an empty
            // group writes nothing, not even its title.
            var items = settings.ToList();
            if (!items.Any()) return;
            report.AppendLine($"{leftTitle}:");
            // The underline is one character longer than the title so it also spans the appended
            // colon.
            report.AppendLine(new string('-', leftTitle.Length + 1));

            // Items are laid out two per line in their dictionary enumeration order; with 3 items,
            // i = 0 prints items 0 and 1, and i = 2 prints item 2 alone.
            for (int i = 0; i < items.Count; i += 2)
            {
                var left = items[i];
                // The key is padded to 30 and the value to 15 characters so the right-hand pair
                // starts at a stable column, unless a key or value is longer.
                string line = $"{left.Key,-30} {left.Value,-15}";

                if (i + 1 < items.Count)
                {
                    var right = items[i + 1];
                    // The right value gets no padding because nothing follows it on the line.
                    line += $" {right.Key,-30} {right.Value}";
                }
                report.AppendLine(line);
            }

            report.AppendLine();
        }
    }
}
