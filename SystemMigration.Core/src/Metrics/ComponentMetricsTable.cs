using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DrasaZa;
using SystemMigration.Core.Components;

namespace SystemMigration.Core.Metrics;

/// <summary>
/// The metrics of a migration's components as a table, one row per component, kept beside the log
/// as a CSV file.
/// </summary>
public class ComponentMetricsTable(List<IComponent> components)
{
    public static readonly string CsvPath = Path.Combine(Path.GetTempPath(), "SystemMigrationComponentMetrics.csv");

    public void WriteToCsv()
    {
        var lines = components.Select(component => (component, metrics: component.GetMetrics())).Select(row => string.Join(",",
            Field(row.component.Type), Field(row.metrics.Source), Field(row.component.Name),
            row.metrics.Size, row.metrics.Count,
            row.metrics.ExportTime.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture),
            row.metrics.TransferTime?.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture) ?? "",
            row.metrics.ExceptionCount));

        File.WriteAllLines(CsvPath, lines.Prepend("Type,Source,Name,Size,Count,ExportSeconds,TransferSeconds,Exceptions"));
        Logging.Log($"Wrote metrics of {components.Count} components to {CsvPath}");
    }

    /// <summary>
    /// Quotes a text field, doubling its quotes, so commas in names keep the columns.
    /// </summary>
    private static string Field(string value)
    {
        return value == null ? "" : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
