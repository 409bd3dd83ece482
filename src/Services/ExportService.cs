/*
 * Writes a sequence of TargetService records to a file as an Excel workbook, a PDF table, a CSV
 * file or an HTML page. All four use the same six columns in the same order: computer, type, name,
 * running-as account, state and status. Each export method enumerates the services once and writes
 * one row per item, so an empty sequence yields a file with headers only. The Excel export logs
 * and rethrows on failure, while the PDF, CSV and HTML exports log and show an error dialog
 * without throwing. PromptToOpenFile is meant to follow an export and opens the written file only
 * if it exists and the user agrees.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Microsoft.Extensions.Logging;
using ServiceCredentials.Models;
using ServiceCredentials.Dialogs;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Grid;
using Syncfusion.Pdf.Graphics;
using Syncfusion.XlsIO;

namespace ServiceCredentials.Services
{
    /// <summary>
    /// Service for exporting service data to different formats
    /// </summary>
    public class ExportService
    {
        private readonly ILogger<ExportService> _logger;
        /// <summary>
        /// Used by the PDF, CSV and HTML exports to report failures and by PromptToOpenFile to ask
        /// before opening; ExportToExcel never uses it.
        /// </summary>
        private readonly IDialogFacade _dialogService;

        /// <summary>
        /// Constructor with dependency injection
        /// </summary>
        public ExportService(ILogger<ExportService> logger, IDialogFacade dialogService)
        {
            _logger = logger;
            _dialogService = dialogService;
        }

        /// <summary>
        /// Exports services to Excel format using Syncfusion XlsIO
        /// </summary>
        public void ExportToExcel(IEnumerable<TargetService> services, string filePath)
        {
            // Any failure, whether from the engine, a cell write or the save, is logged and
            // rethrown unchanged, so the caller must catch it; no dialog is shown here.
            try
            {
                // Disposing the engine at the end of this block releases the workbook, so the save
                // must happen inside the block.
                using (ExcelEngine excelEngine = new ExcelEngine())
                {
                    // Create a new workbook
                    IApplication application = excelEngine.Excel;
                    application.DefaultVersion = ExcelVersion.Excel2016;

                    // Create(1) makes a workbook with exactly one sheet, which index 0 then
                    // selects.
                    IWorkbook workbook = application.Workbooks.Create(1);
                    IWorksheet worksheet = workbook.Worksheets[0];

                    // Add headers
                    worksheet.Range["A1"].Text = "Computer";
                    worksheet.Range["B1"].Text = "Type";
                    worksheet.Range["C1"].Text = "Name";
                    worksheet.Range["D1"].Text = "Running As";
                    worksheet.Range["E1"].Text = "State";
                    worksheet.Range["F1"].Text = "Status";

                    // Style the headers
                    IRange headerRange = worksheet.Range["A1:F1"];
                    headerRange.CellStyle.Font.Bold = true;
                    // Bold text on a light gray fill marks the header row apart from the data rows
                    // written below it.
                    headerRange.CellStyle.Color = System.Drawing.Color.LightGray;

                    // Add data
                    int row = 2;
                    // Data starts at row 2 because row 1 holds the headers; for three services
                    // rows 2, 3 and 4 are filled. Each value is assigned through Text, so it is
                    // stored as text.
                    foreach (var service in services)
                    {
                        worksheet.Range[$"A{row}"].Text = service.ComputerName;
                        worksheet.Range[$"B{row}"].Text = service.TypeDisplayText;
                        worksheet.Range[$"C{row}"].Text = service.DisplayName;
                        worksheet.Range[$"D{row}"].Text = service.RunningAs;
                        worksheet.Range[$"E{row}"].Text = service.StateDisplayText;
                        worksheet.Range[$"F{row}"].Text = service.StatusDisplayText;
                        // The row counter advances once per service, so the column letters and the
                        // header letters above must stay aligned A to F.
                        row++;
                    }

                    // Auto-fit columns
                    worksheet.UsedRange.AutofitColumns();

                    // Save the workbook
                    workbook.SaveAs(filePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exporting to Excel");
                throw;
            }
        }

        /// <summary>
        /// Exports services to PDF format using Syncfusion PdfDocument using PdfGrid
        /// </summary>
        public void ExportToPdf(IEnumerable<TargetService> services, string filePath)
        {
            // Unlike ExportToExcel, a failure here is logged and shown in a dialog but not
            // rethrown, so the method returns normally even when no file was saved.
            try
            {
                using (PdfDocument pdfDoc = new PdfDocument())
                {
                    // The 680 points of columns beside the 10-point offset need a landscape page.
                    pdfDoc.PageSettings.Orientation = PdfPageOrientation.Landscape;
                    // Add a page to the document
                    PdfPage page = pdfDoc.Pages.Add();
                    // The title and date are drawn straight onto this page at fixed points, the
                    // title at y 10 and the date at y 40, which leaves the grid to start at y 70
                    // below them.
                    PdfGraphics graphics = page.Graphics;

                    // Create fonts
                    PdfFont titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 14, PdfFontStyle.Bold);
                    // The header font is applied to the grid's header row; normalFont is used only
                    // for the date line, so the data rows keep the grid's own default font.
                    PdfFont headerFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
                    PdfFont normalFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);

                    // Set document properties
                    pdfDoc.DocumentInformation.Title = "Service Credentials Report";
                    pdfDoc.DocumentInformation.Author = "Service Credentials Manager";
                    // CreationDate and the drawn "Generated" line both use local time, read
                    // separately.
                    pdfDoc.DocumentInformation.CreationDate = DateTime.Now;

                    // Add title
                    graphics.DrawString("Service Credentials Manager - Export",
                        titleFont, PdfBrushes.DarkBlue, new PointF(10, 10));

                    // Add date
                    graphics.DrawString($"Generated: {DateTime.Now}",
                        normalFont, PdfBrushes.Black, new PointF(10, 40));

                    // Create a PdfGrid
                    PdfGrid pdfGrid = new PdfGrid();

                    // Add columns: Computer, Type, Name, Running As, State, Status
                    pdfGrid.Columns.Add(6);

                    // Add header row
                    PdfGridRow header = pdfGrid.Headers.Add(1)[0];
                    // These six header cells must follow the same index order that each data row
                    // uses below, since both refer to the six columns only by position.
                    header.Cells[0].Value = "Computer";
                    header.Cells[1].Value = "Type";
                    header.Cells[2].Value = "Name";
                    header.Cells[3].Value = "Running As";
                    header.Cells[4].Value = "State";
                    header.Cells[5].Value = "Status";

                    // Style the header
                    header.Style.Font = headerFont;
                    // Gray fill with white text sets the header row apart from the data rows,
                    // which keep the default styling.
                    header.Style.BackgroundBrush = PdfBrushes.Gray;
                    header.Style.TextBrush = PdfBrushes.White;

                    // Add data rows
                    foreach (var service in services)
                    {
                        // One grid row is added per service, with cell indexes 0 to 5 matching the
                        // header order; reordering either list alone would put values under the
                        // wrong heading.
                        PdfGridRow row = pdfGrid.Rows.Add();
                        row.Cells[0].Value = service.ComputerName;
                        row.Cells[1].Value = service.TypeDisplayText;
                        row.Cells[2].Value = service.DisplayName;
                        row.Cells[3].Value = service.RunningAs;
                        row.Cells[4].Value = service.StateDisplayText;
                        row.Cells[5].Value = service.StatusDisplayText;
                    }

                    // Apply grid styles
                    pdfGrid.Style.CellPadding = new PdfPaddings(5, 5, 5, 5);
                    // Each cell has 5 points of padding per side, so its text area is the column
                    // width minus 10; the Name column at 180 leaves 170 points for text.
                    pdfGrid.Columns[0].Width = 80;
                    pdfGrid.Columns[1].Width = 90;
                    pdfGrid.Columns[2].Width = 180;
                    pdfGrid.Columns[3].Width = 150;
                    pdfGrid.Columns[4].Width = 60;
                    pdfGrid.Columns[5].Width = 120;

                    // Draw the grid
                    pdfGrid.Draw(page, new PointF(10, 70));

                    // Save the PDF document
                    pdfDoc.Save(filePath);
                }
            }
            catch (Exception ex)
            {
                // The exception message is passed to the dialog so the user sees the underlying
                // cause.
                _logger?.LogError(ex, "Error exporting to PDF");
                _dialogService.ShowError("Export Error", "Failed to export to PDF: " + ex.Message);
            }
        }

        /// <summary>
        /// Exports services to CSV format
        /// </summary>
        public void ExportToCsv(IEnumerable<TargetService> services, string filePath)
        {
            // Failures are logged and shown in a dialog, not rethrown, as in ExportToPdf.
            try
            {
                // Passing false for append overwrites any existing file, and Encoding.UTF8 makes
                // the writer emit a byte order mark before the header row.
                using (StreamWriter writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8))
                {
                    // Write header row
                    writer.WriteLine("\"Computer\",\"Type\",\"Name\",\"Running As\",\"State\",\"Status\"");

                    // Write data rows
                    foreach (var service in services)
                    {
                        // Every field is wrapped in quotes whatever it holds, with inner quotes
                        // doubled by EscapeCsvField, so commas and line breaks inside a value stay
                        // in one field. A name My "Fast" Svc is written as "My ""Fast"" Svc", and
                        // a null running-as value as "".
                        writer.WriteLine(
                            $"\"{EscapeCsvField(service.ComputerName)}\"," +
                            $"\"{EscapeCsvField(service.TypeDisplayText)}\"," +
                            $"\"{EscapeCsvField(service.DisplayName)}\"," +
                            $"\"{EscapeCsvField(service.RunningAs)}\"," +
                            $"\"{EscapeCsvField(service.StateDisplayText)}\"," +
                            $"\"{EscapeCsvField(service.StatusDisplayText)}\"");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error exporting to CSV");
                _dialogService.ShowError("Export Error", "Failed to export to CSV: " + ex.Message);
            }
        }

        /// <summary>
        /// Exports services to HTML format
        /// </summary>
        public void ExportToHtml(IEnumerable<TargetService> services, string filePath)
        {
            // Only the data cells pass through EscapeHtmlField; the style block, headings and
            // generated date are written as literal text. Failures are logged and shown in a
            // dialog, not rethrown.
            try
            {
                // As in the CSV export, an existing file is overwritten and the output begins with
                // a UTF-8 byte order mark.
                using (StreamWriter writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8))
                {
                    // Write HTML header
                    writer.WriteLine("<!DOCTYPE html>");
                    writer.WriteLine("<html>");
                    writer.WriteLine("<head>");
                    writer.WriteLine("<title>Service Credentials Manager - Export</title>");
                    writer.WriteLine("<style>");
                    writer.WriteLine("body { font-family: Arial, sans-serif; margin: 20px; }");
                    writer.WriteLine("h1 { color: #2c3e50; }");
                    writer.WriteLine("table { border-collapse: collapse; width: 100%; }");
                    writer.WriteLine("th, td { text-align: left; padding: 8px; }");
                    writer.WriteLine("th { background-color: #3498db; color: white; }");
                    writer.WriteLine("tr:nth-child(even) { background-color: #f2f2f2; }");
                    writer.WriteLine("tr:hover { background-color: #ddd; }");
                    writer.WriteLine(".footer { margin-top: 20px; font-size: 12px; color: #7f8c8d; }");
                    writer.WriteLine("</style>");
                    writer.WriteLine("</head>");
                    writer.WriteLine("<body>");
                    writer.WriteLine("<h1>Service Credentials Manager - Export</h1>");
                    // The timestamp is formatted with the current culture, so its layout depends
                    // on the machine's regional settings.
                    writer.WriteLine($"<p>Generated: {DateTime.Now}</p>");
                    writer.WriteLine("<table>");
                    writer.WriteLine("<tr>");
                    writer.WriteLine("<th>Computer</th>");
                    writer.WriteLine("<th>Type</th>");
                    writer.WriteLine("<th>Name</th>");
                    writer.WriteLine("<th>Running As</th>");
                    writer.WriteLine("<th>State</th>");
                    writer.WriteLine("<th>Status</th>");
                    writer.WriteLine("</tr>");

                    // Write data rows
                    foreach (var service in services)
                    {
                        writer.WriteLine("<tr>");
                        // Each value is escaped so that characters such as < and & show as text
                        // rather than markup; a value a<b is written as a&lt;b.
                        writer.WriteLine($"<td>{EscapeHtmlField(service.ComputerName)}</td>");
                        writer.WriteLine($"<td>{EscapeHtmlField(service.TypeDisplayText)}</td>");
                        writer.WriteLine($"<td>{EscapeHtmlField(service.DisplayName)}</td>");
                        writer.WriteLine($"<td>{EscapeHtmlField(service.RunningAs)}</td>");
                        writer.WriteLine($"<td>{EscapeHtmlField(service.StateDisplayText)}</td>");
                        writer.WriteLine($"<td>{EscapeHtmlField(service.StatusDisplayText)}</td>");
                        writer.WriteLine("</tr>");
                    }

                    // Write HTML footer
                    writer.WriteLine("</table>");
                    writer.WriteLine("<div class=\"footer\">");
                    // The footer year is read from the clock separately from the generated
                    // timestamp above.
                    writer.WriteLine($"<p>Service Credentials Manager - &copy; {DateTime.Now.Year}</p>");
                    writer.WriteLine("</div>");
                    writer.WriteLine("</body>");
                    writer.WriteLine("</html>");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error exporting to HTML");
                _dialogService.ShowError("Export Error", "Failed to export to HTML: " + ex.Message);
            }
        }

        /// <summary>
        /// Escapes a field for CSV format
        /// </summary>
        private string EscapeCsvField(string field)
        {
            // Null and empty both become an empty string, which the caller wraps as "". Only
            // quotes are changed, commas and newlines being contained by the surrounding quotes;
            // ab"c becomes ab""c.
            if (string.IsNullOrEmpty(field))
                return string.Empty;

            // Escape quotes by doubling them
            return field.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Escapes a field for HTML format
        /// </summary>
        private string EscapeHtmlField(string field)
        {
            // Null gives an empty cell. The ampersand must be replaced first; otherwise the & of
            // each later entity would be escaped again, turning < into &amp;lt;.
            if (string.IsNullOrEmpty(field))
                return string.Empty;

            // Replace HTML special characters
            return field
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;");
        }

        /// <summary>
        /// Opens a file after export if the user confirms
        /// </summary>
        public void PromptToOpenFile(string filePath)
        {
            // Returns silently when no path is given or the file is absent, for example after a
            // PDF, CSV or HTML export that failed and only showed a dialog, so the user is never
            // asked to open a file that was not written.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            // The file is opened only when the dialog returns true; answering no ends the method
            // with no further action.
            if (_dialogService.ShowYesNoDialog("Open File", "Export completed successfully. Would you like to open the file now?"))
            {
                try
                {
                    // UseShellExecute set to true hands the path to the operating system shell,
                    // which opens it in the application associated with its extension instead of
                    // trying to run it as a program.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = filePath,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    // The path is logged as a structured property, and the message is shown so the
                    // user knows the export itself still succeeded.
                    _logger.LogError(ex, "Error opening file: {FilePath}", filePath);
                    _dialogService.ShowError("Error", "Could not open the file: " + ex.Message);
                }
            }
        }
    }
}
