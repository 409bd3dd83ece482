// Stand-in for the unserved Syncfusion package: the XlsIO workbook API the program calls, writing
// real .xlsx files through ClosedXML.
using System.Drawing;
using ClosedXML.Excel;

namespace Syncfusion.XlsIO;

public enum ExcelVersion
{
    Excel2016
}

public interface IApplication
{
    ExcelVersion DefaultVersion { get; set; }
    IWorkbooks Workbooks { get; }
}

public interface IWorkbooks
{
    IWorkbook Create(int worksheetCount);
}

public interface IWorkbook
{
    IReadOnlyList<IWorksheet> Worksheets { get; }
    void SaveAs(string fileName);
}

public interface IWorksheet
{
    /// <summary>The whole sheet; index it with an address such as "A1" or "A1:F1".</summary>
    IRange Range { get; }
    IRange UsedRange { get; }
}

public interface IRange
{
    IRange this[string address] { get; }
    string Text { get; set; }
    IStyle CellStyle { get; }
    void AutofitColumns();
}

public interface IStyle
{
    IFont Font { get; }
    Color Color { get; set; }
}

public interface IFont
{
    bool Bold { get; set; }
}

/// <summary>
/// Entry point of the workbook API; only .xlsx is written, whatever DefaultVersion says.
/// </summary>
public sealed class ExcelEngine : IDisposable
{
    public IApplication Excel { get; } = new Application();

    /// <summary>
    /// Does nothing in this stub; Syncfusion's ExcelEngine.Dispose releases its application and the
    /// workbooks it opened.
    /// </summary>
    public void Dispose()
    {
    }

    private sealed class Application : IApplication, IWorkbooks
    {
        public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Excel2016;
        public IWorkbooks Workbooks => this;

        public IWorkbook Create(int worksheetCount)
        {
            var workbook = new XLWorkbook();
            for (int index = 1; index <= worksheetCount; index++)
                workbook.AddWorksheet($"Sheet{index}");
            return new Workbook(workbook);
        }
    }

    private sealed class Workbook(XLWorkbook workbook) : IWorkbook
    {
        public IReadOnlyList<IWorksheet> Worksheets { get; } = workbook.Worksheets.Select(s => new Worksheet(s)).ToList();

        public void SaveAs(string fileName) => workbook.SaveAs(fileName);
    }

    private sealed class Worksheet(IXLWorksheet sheet) : IWorksheet
    {
        public IRange Range => new Range(sheet, null);
        public IRange UsedRange => new Range(sheet, sheet.RangeUsed());
    }

    private sealed class Range(IXLWorksheet sheet, IXLRange? range) : IRange, IStyle, IFont
    {
        private IXLRange Cells => range ?? sheet.Range(sheet.FirstCell(), sheet.LastCell());

        public IRange this[string address] => new Range(sheet, sheet.Range(address));

        public string Text
        {
            get => Cells.FirstCell().GetString();
            set => Cells.Value = value;
        }

        public IStyle CellStyle => this;
        public IFont Font => this;

        public bool Bold
        {
            get => Cells.Style.Font.Bold;
            set => Cells.Style.Font.Bold = value;
        }

        public Color Color
        {
            get => Cells.Style.Fill.BackgroundColor.Color;
            set => Cells.Style.Fill.BackgroundColor = XLColor.FromColor(value);
        }

        public void AutofitColumns()
        {
            // An empty sheet has no used range and nothing to fit.
            if (range != null)
                sheet.Columns(range.FirstColumn().ColumnNumber(), range.LastColumn().ColumnNumber()).AdjustToContents();
        }
    }
}
