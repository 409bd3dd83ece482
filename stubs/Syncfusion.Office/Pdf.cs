// Stand-in for the unserved Syncfusion package: the PDF document, graphics and grid API the
// program calls, writing real PDF files through PdfPig. Helvetica is drawn with the DejaVu Sans
// fonts in Fonts/ (copied to the output), which hold every character of the WinAnsi set.
using System.Drawing;
using Syncfusion.Pdf.Graphics;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Syncfusion.Pdf
{
    public class PdfDocumentInformation
    {
        public string? Title { get; set; }
        public string? Author { get; set; }
        public DateTime CreationDate { get; set; }
    }

    public enum PdfPageOrientation
    {
        Portrait,
        Landscape
    }

    public class PdfPageSettings
    {
        public PdfPageOrientation Orientation { get; set; }
    }

    /// <summary>
    /// A document of A4 pages, portrait unless its page settings say otherwise; positions on a page are points from the top left corner of its
    /// area inside a 40 point margin.
    /// </summary>
    public sealed class PdfDocument : IDisposable
    {
        internal const double Margin = 40;
        internal readonly PdfDocumentBuilder Builder = new();
        private readonly Dictionary<(PdfFontFamily, PdfFontStyle), PdfDocumentBuilder.AddedFont> _fonts = new();

        public PdfDocument()
        {
            Pages = new PdfPageCollection(this);
        }

        public PdfPageCollection Pages { get; }
        public PdfDocumentInformation DocumentInformation { get; } = new();
        public PdfPageSettings PageSettings { get; } = new();

        internal PdfDocumentBuilder.AddedFont FontFor(PdfFont font)
        {
            var key = (font.Family, font.Style);
            if (!_fonts.TryGetValue(key, out var added))
            {
                // Only the Bold flag chooses a file, and the TrueType file is embedded once per
                // family and style; Syncfusion's PdfStandardFont instead uses the built-in
                // standard Helvetica without embedding it.
                string file = font.Style.HasFlag(PdfFontStyle.Bold) ? "DejaVuSans-Bold.ttf" : "DejaVuSans.ttf";
                added = Builder.AddTrueTypeFont(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Fonts", file)));
                _fonts[key] = added;
            }
            return added;
        }

        public void Save(string fileName)
        {
            Builder.DocumentInformation.Title = DocumentInformation.Title;
            Builder.DocumentInformation.Author = DocumentInformation.Author;
            Builder.DocumentInformation.CreationDate = DocumentInformation.CreationDate.ToString("'D:'yyyyMMddHHmmss");
            File.WriteAllBytes(fileName, Builder.Build());
        }

        public void Dispose()
        {
            Builder.Dispose();
        }
    }

    public class PdfPageCollection
    {
        private readonly PdfDocument _document;

        internal PdfPageCollection(PdfDocument document)
        {
            _document = document;
        }

        public PdfPage Add() => new(_document, _document.Builder.AddPage(PageSize.A4, _document.PageSettings.Orientation == PdfPageOrientation.Portrait));
    }

    public class PdfPage
    {
        internal PdfPage(PdfDocument document, PdfPageBuilder builder)
        {
            Document = document;
            Graphics = new PdfGraphics(this, builder);
        }

        internal PdfDocument Document { get; }
        public PdfGraphics Graphics { get; }

        /// <summary>Width and height of the area inside the margins.</summary>
        internal SizeF ClientSize => new((float)(Graphics.Builder.PageSize.Width - 2 * PdfDocument.Margin),
            (float)(Graphics.Builder.PageSize.Height - 2 * PdfDocument.Margin));
    }
}

namespace Syncfusion.Pdf.Graphics
{
    public enum PdfFontFamily
    {
        Helvetica
    }

    [Flags]
    public enum PdfFontStyle
    {
        /// <summary>
        /// Only Regular and Bold exist in this stub; Syncfusion's PdfFontStyle also has Italic,
        /// Underline and Strikeout.
        /// </summary>
        Regular = 0,
        Bold = 1
    }

    public abstract class PdfFont
    {
        protected PdfFont(PdfFontFamily family, float size, PdfFontStyle style)
        {
            Family = family;
            Size = size;
            Style = style;
        }

        public PdfFontFamily Family { get; }
        public float Size { get; }
        public PdfFontStyle Style { get; }
    }

    public class PdfStandardFont : PdfFont
    {
        public PdfStandardFont(PdfFontFamily family, float size, PdfFontStyle style = PdfFontStyle.Regular)
            : base(family, size, style)
        {
        }
    }

    public class PdfBrush
    {
        public PdfBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }

    public static class PdfBrushes
    {
        public static PdfBrush Black => new(Color.Black);
        public static PdfBrush DarkBlue => new(Color.DarkBlue);
        public static PdfBrush Gray => new(Color.Gray);
        public static PdfBrush White => new(Color.White);
    }

    public class PdfPaddings
    {
        public PdfPaddings(float left, float right, float top, float bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }

        public float Left { get; }
        public float Right { get; }
        public float Top { get; }
        public float Bottom { get; }
    }

    public class PdfGraphics
    {
        private readonly PdfPage _page;

        internal PdfGraphics(PdfPage page, PdfPageBuilder builder)
        {
            _page = page;
            Builder = builder;
        }

        internal PdfPageBuilder Builder { get; }

        /// <summary>Draws one line of text with its top left corner at point.</summary>
        public void DrawString(string text, PdfFont font, PdfBrush brush, PointF point)
        {
            Builder.SetTextAndFillColor(brush.Color.R, brush.Color.G, brush.Color.B);
            Builder.AddText(text, font.Size, ToPdf(point.X, point.Y + font.Size), _page.Document.FontFor(font));
            Builder.ResetColor();
        }

        internal void DrawRectangle(RectangleF rect, PdfBrush? fill)
        {
            if (fill != null)
            {
                Builder.SetTextAndFillColor(fill.Color.R, fill.Color.G, fill.Color.B);
                Builder.DrawRectangle(ToPdf(rect.Left, rect.Bottom), rect.Width, rect.Height, 0.5, fill: true);
                Builder.ResetColor();
            }
            Builder.DrawRectangle(ToPdf(rect.Left, rect.Bottom), rect.Width, rect.Height, 0.5);
        }

        internal double MeasureWidth(string text, PdfFont font)
        {
            if (text.Length == 0)
                return 0;
            var letters = Builder.MeasureText(text, font.Size, new PdfPoint(0, 0), _page.Document.FontFor(font));
            return letters[^1].EndBaseLine.X - letters[0].StartBaseLine.X;
        }

        private PdfPoint ToPdf(double x, double y) =>
            new(PdfDocument.Margin + x, Builder.PageSize.Height - PdfDocument.Margin - y);
    }
}

namespace Syncfusion.Pdf.Grid
{
    public class PdfGridCell
    {
        public object? Value { get; set; }
    }

    public class PdfGridCellCollection
    {
        private readonly List<PdfGridCell> _cells = new();

        public PdfGridCell this[int index]
        {
            get
            {
                // Any index creates the missing cells here, while in Syncfusion a row has one cell
                // per grid column and an index outside them throws.
                while (_cells.Count <= index)
                    _cells.Add(new PdfGridCell());
                return _cells[index];
            }
        }
    }

    public class PdfGridRowStyle
    {
        public PdfFont? Font { get; set; }
        public PdfBrush? BackgroundBrush { get; set; }
        public PdfBrush? TextBrush { get; set; }
    }

    public class PdfGridRow
    {
        public PdfGridCellCollection Cells { get; } = new();
        public PdfGridRowStyle Style { get; } = new();
    }

    public class PdfGridRowCollection
    {
        internal readonly List<PdfGridRow> Items = new();

        public PdfGridRow Add()
        {
            var row = new PdfGridRow();
            Items.Add(row);
            return row;
        }

        public PdfGridRow[] Add(int count) => Enumerable.Range(0, count).Select(_ => Add()).ToArray();
    }

    public class PdfGridColumn
    {
        /// <summary>Width in points.</summary>
        public float Width { get; set; }
    }

    public class PdfGridColumnCollection
    {
        internal readonly List<PdfGridColumn> Items = new();

        public PdfGridColumn this[int index] => Items[index];

        public void Add(int count)
        {
            for (int index = 0; index < count; index++)
                Items.Add(new PdfGridColumn());
        }
    }

    public class PdfGridStyle
    {
        public PdfPaddings CellPadding { get; set; } = new(2, 2, 2, 2);
    }

    /// <summary>
    /// A table whose cell text wraps at word boundaries; rows that do not fit on a page go on
    /// new pages, each starting with the header rows. Columns wider than the page are narrowed
    /// in proportion.
    /// </summary>
    public class PdfGrid
    {
        private static readonly PdfFont DefaultFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);

        public PdfGridColumnCollection Columns { get; } = new();
        public PdfGridRowCollection Headers { get; } = new();
        public PdfGridRowCollection Rows { get; } = new();
        public PdfGridStyle Style { get; } = new();

        /// <summary>
        /// Returns nothing in this stub, whereas Syncfusion's PdfGrid.Draw returns a
        /// PdfGridLayoutResult giving the last page used and the drawn bounds.
        /// </summary>
        public void Draw(PdfPage page, PointF location)
        {
            float available = page.ClientSize.Width - location.X;
            float scale = Math.Min(1, available / Math.Max(1, Columns.Items.Sum(c => c.Width)));
            float[] widths = Columns.Items.Select(c => c.Width * scale).ToArray();

            float y = location.Y;
            foreach (var header in Headers.Items)
                y = DrawRow(page, header, widths, location.X, y);
            foreach (var row in Rows.Items)
            {
                if (y + RowHeight(page.Graphics, row, widths) > page.ClientSize.Height)
                {
                    page = page.Document.Pages.Add();
                    y = 0;
                    // Headers are repeated on every new page here; in Syncfusion they are repeated
                    // only when the grid's RepeatHeader is set.
                    foreach (var header in Headers.Items)
                        y = DrawRow(page, header, widths, location.X, y);
                }
                y = DrawRow(page, row, widths, location.X, y);
            }
        }

        private float RowHeight(PdfGraphics graphics, PdfGridRow row, float[] widths)
        {
            PdfFont font = row.Style.Font ?? DefaultFont;
            int lines = Enumerable.Range(0, widths.Length).Max(i => Wrap(graphics, row.Cells[i].Value, font, widths[i]).Count);
            return lines * font.Size * 1.2f + Style.CellPadding.Top + Style.CellPadding.Bottom;
        }

        private float DrawRow(PdfPage page, PdfGridRow row, float[] widths, float x, float y)
        {
            PdfFont font = row.Style.Font ?? DefaultFont;
            float height = RowHeight(page.Graphics, row, widths);
            for (int index = 0; index < widths.Length; index++)
            {
                page.Graphics.DrawRectangle(new RectangleF(x, y, widths[index], height), row.Style.BackgroundBrush);
                float lineY = y + Style.CellPadding.Top;
                foreach (string line in Wrap(page.Graphics, row.Cells[index].Value, font, widths[index]))
                {
                    page.Graphics.DrawString(line, font, row.Style.TextBrush ?? PdfBrushes.Black, new PointF(x + Style.CellPadding.Left, lineY));
                    lineY += font.Size * 1.2f;
                }
                x += widths[index];
            }
            return y + height;
        }

        private List<string> Wrap(PdfGraphics graphics, object? value, PdfFont font, float width)
        {
            float room = width - Style.CellPadding.Left - Style.CellPadding.Right;
            var lines = new List<string>();
            string current = string.Empty;
            foreach (string word in (value?.ToString() ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (current.Length > 0 && graphics.MeasureWidth(candidate, font) > room)
                {
                    lines.Add(current);
                    candidate = word;
                }
                current = candidate;
            }
            lines.Add(current);
            return lines;
        }
    }
}
