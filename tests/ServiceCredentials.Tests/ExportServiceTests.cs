/*
 * Exports TargetService rows through ExportService to CSV, Excel, PDF and HTML files in a
 * temporary folder. Each file is read back with its own library to check headers, column order,
 * quoting and escaping. The rows include a name with quotes and a comma, a backslash path, and a
 * row with no state or status, so escapes and empty cells show up in each format. Dispose deletes
 * the folder and its files.
 */
using ClosedXML.Excel;
using ServiceCredentials.Models;
using ServiceCredentials.Services;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace ServiceCredentials.Tests;

public class ExportServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and the two
    /// never share files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly ExportService _export = new(TestDatabase.Log<ExportService>(), null!);

    private static List<TargetService> Rows() =>
    [
        new TargetService { ComputerName = "SRV01", Type = TargetService.ServiceType.Service, DisplayName = "Backup \"Agent\", nightly",
            RunningAs = "CORP\\svc-backup", ServiceState = System.ServiceProcess.ServiceControllerStatus.Running, StatusDisplayText = "Pending" },
        new TargetService { ComputerName = "SRV02", Type = TargetService.ServiceType.ScheduledTask, DisplayName = "Maintenance\\Cleanup",
            RunningAs = "LocalSystem" }
    ];

    [Fact]
    public void CsvAndExcelHoldEveryRowInColumnOrder()
    {
        string csv = Path.Combine(_folder, "list.csv");
        string xlsx = Path.Combine(_folder, "list.xlsx");

        _export.ExportToCsv(Rows(), csv);
        _export.ExportToExcel(Rows(), xlsx);

        string[] lines = File.ReadAllLines(csv);
        Assert.Equal("\"Computer\",\"Type\",\"Name\",\"Running As\",\"State\",\"Status\"", lines[0]);
        // Every field is quoted and inner quotes are doubled: Backup "Agent", nightly becomes
        // "Backup ""Agent"", nightly".
        Assert.Equal("\"SRV01\",\"Service\",\"Backup \"\"Agent\"\", nightly\",\"CORP\\svc-backup\",\"Running\",\"Pending\"", lines[1]);
        // The second row has no state or status, so those fields are written as empty quoted
        // strings; its type is written as Scheduled Task.
        Assert.Equal("\"SRV02\",\"Scheduled Task\",\"Maintenance\\Cleanup\",\"LocalSystem\",\"\",\"\"", lines[2]);

        using var workbook = new XLWorkbook(xlsx);
        var sheet = workbook.Worksheet(1);
        Assert.Equal("Computer", sheet.Cell("A1").GetString());
        Assert.True(sheet.Cell("F1").Style.Font.Bold);
        Assert.Equal("Backup \"Agent\", nightly", sheet.Cell("C2").GetString());
        Assert.Equal("Running", sheet.Cell("E2").GetString());
        Assert.Equal("Scheduled Task", sheet.Cell("B3").GetString());
        // One header row plus two data rows, so row 4 must be empty.
        Assert.True(sheet.Cell("A4").IsEmpty());
    }

    [Fact]
    public void PdfAndHtmlShowTheRowsWithMarkupEscaped()
    {
        var rows = Rows();
        // A third row with non-ASCII letters and an en dash checks that the PDF keeps that text
        // intact.
        rows.Add(new TargetService { ComputerName = "SRV03", DisplayName = "Dienst für Überwachung – Größe" });
        rows[1].DisplayName = "<Cleanup & Reindex>";
        string pdf = Path.Combine(_folder, "list.pdf");
        string html = Path.Combine(_folder, "list.html");

        _export.ExportToPdf(rows, pdf);
        _export.ExportToHtml(rows, html);

        using (var document = PdfDocument.Open(pdf))
        {
            // The text of all pages is joined and each run of whitespace collapses to one space,
            // so line breaks from the page layout cannot split the phrases the checks look for.
            string text = Regex.Replace(string.Join(" ", document.GetPages().Select(page => ContentOrderTextExtractor.GetText(page))), @"\s+", " ");
            Assert.Contains("Service Credentials Manager - Export", text);
            Assert.Contains("SRV02", text);
            Assert.Contains("Dienst für Überwachung – Größe", text);
            Assert.Equal("Service Credentials Report", document.Information.Title);
            // All six columns keep their widths on the page: Status starts 180 + 150 + 60 points after Name.
            var words = document.GetPage(1).GetWords().ToList();
            // Measured between the left edges of the first words Name and Status on page 1, within
            // half a point.
            Assert.Equal(390, words.First(w => w.Text == "Status").BoundingBox.Left - words.First(w => w.Text == "Name").BoundingBox.Left, 0.5);
        }
        string page = File.ReadAllText(html);
        // In HTML cells, <, & and > become entities, and quotes become &quot; as the next check
        // shows.
        Assert.Contains("<td>&lt;Cleanup &amp; Reindex&gt;</td>", page);
        Assert.Contains("<td>Backup &quot;Agent&quot;, nightly</td>", page);
    }

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }
}
