// Replacement for the members of Aspose.Cells that the daemon report uses (Aspose.Cells needs a paid licence and is
// not used here). The sheet is kept in ClosedXML and written as xlsx by ClosedXML, or drawn as pdf by PdfSharpCore.
using System.Drawing;
using ClosedXML.Excel;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace Aspose.Cells
{
    public enum BackgroundType
    {
        None,
        Solid
    }

    /// <summary>
    /// Only xlsx and pdf exist in this stub, whereas Aspose.Cells' SaveFormat offers many more
    /// output formats.
    /// </summary>
    public enum SaveFormat
    {
        Xlsx,
        Pdf
    }

    public enum PageOrientationType
    {
        Portrait,
        Landscape
    }

    public class Font
    {
        public bool IsBold { get; set; }
    }

    public class Style
    {
        public Font Font { get; } = new Font();
        public BackgroundType Pattern { get; set; }
        public Color ForegroundColor { get; set; }

        /// <summary>
        /// Only bold and a solid fill are carried over to the ClosedXML cell. Aspose.Cells styles
        /// also hold borders, number formats, alignment, and font colour and size, which this stub
        /// has no members for.
        /// </summary>
        internal void ApplyTo(IXLStyle style)
        {
            style.Font.Bold = Font.IsBold;
            if (Pattern == BackgroundType.Solid)
            {
                style.Fill.PatternType = XLFillPatternValues.Solid;
                style.Fill.BackgroundColor = XLColor.FromColor(ForegroundColor);
            }
        }
    }

    public class PdfSaveOptions
    {
        public bool AllColumnsInOnePagePerSheet { get; set; }
    }

    public class PageSetup
    {
        public PageOrientationType Orientation { get; set; }
    }

    public class Workbook
    {
        private readonly XLWorkbook _workbook = new XLWorkbook();

        public Workbook()
        {
            Worksheets = new List<Worksheet> { new Worksheet(_workbook.AddWorksheet("Sheet1")) };
        }

        public List<Worksheet> Worksheets { get; }

        public Style CreateStyle()
        {
            return new Style();
        }

        public void Save(Stream stream, SaveFormat format)
        {
            if (format == SaveFormat.Pdf)
            {
                Save(stream, new PdfSaveOptions());
                return;
            }
            _workbook.SaveAs(stream);
        }

        /// <summary>
        /// Draws every sheet as a table, a page after another; all columns scaled onto the page width when asked.
        /// </summary>
        public void Save(Stream stream, PdfSaveOptions options)
        {
            using var document = new PdfDocument();
            foreach (var sheet in Worksheets)
            {
                sheet.DrawPdf(document, options);
            }
            document.Save(stream, false);
        }
    }

    public class Worksheet
    {
        private const double Margin = 30;
        private readonly IXLWorksheet _sheet;

        internal Worksheet(IXLWorksheet sheet)
        {
            _sheet = sheet;
            Cells = new Cells(sheet);
        }

        public Cells Cells { get; }

        public PageSetup PageSetup { get; } = new PageSetup();

        public void AutoFitColumns()
        {
            _sheet.ColumnsUsed().AdjustToContents();
        }

        internal void DrawPdf(PdfDocument document, PdfSaveOptions options)
        {
            var used = _sheet.RangeUsed(XLCellsUsedOptions.All);
            var landscape = PageSetup.Orientation == PageOrientationType.Landscape;
            var pageWidth = XUnit.FromPoint(landscape ? 842 : 595).Point;
            var pageHeight = XUnit.FromPoint(landscape ? 595 : 842).Point;
            var page = AddPage(document, pageWidth, pageHeight);
            if (used == null)
            {
                return;
            }
            int lastRow = used.LastRow().RowNumber(), lastColumn = used.LastColumn().ColumnNumber();
            // Column widths in points (a character is about 5.6 points wide).
            var widths = Enumerable.Range(1, lastColumn).Select(c => _sheet.Column(c).Width * 5.6).ToArray();
            var scale = 1.0;
            if (options.AllColumnsInOnePagePerSheet)
            {
                scale = Math.Min(1.0, (pageWidth - 2 * Margin) / widths.Sum());
            }
            var gfx = XGraphics.FromPdfPage(page);
            var y = Margin;
            for (int r = 1; r <= lastRow; r++)
            {
                var height = _sheet.Row(r).Height * scale;
                if (y + height > pageHeight - Margin)
                {
                    gfx.Dispose();
                    page = AddPage(document, pageWidth, pageHeight);
                    gfx = XGraphics.FromPdfPage(page);
                    y = Margin;
                }
                var x = Margin;
                for (int c = 1; c <= lastColumn; c++)
                {
                    var cell = _sheet.Cell(r, c);
                    var width = widths[c - 1] * scale;
                    var merged = cell.MergedRange();
                    if (merged != null && merged.FirstCell().Address.ToString() != cell.Address.ToString())
                    {
                        x += width;
                        continue;
                    }
                    if (merged != null)
                    {
                        width = Enumerable.Range(merged.FirstColumn().ColumnNumber(), merged.ColumnCount()).Sum(i => widths[i - 1]) * scale;
                    }
                    var rect = new XRect(x, y, width, height);
                    if (cell.Style.Fill.PatternType == XLFillPatternValues.Solid)
                    {
                        var color = cell.Style.Fill.BackgroundColor.Color;
                        gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(color.A, color.R, color.G, color.B)), rect);
                    }
                    var text = cell.GetFormattedString();
                    if (text.Length > 0)
                    {
                        // Every cell's text is drawn black in DejaVu Sans at 9 points, scaled with
                        // the columns, and only bold is taken from the cell. Aspose.Cells instead
                        // renders each cell with its own font, size and colour.
                        var font = new XFont("DejaVu Sans", Math.Max(4, 9 * scale), cell.Style.Font.Bold ? XFontStyle.Bold : XFontStyle.Regular);
                        gfx.DrawString(text, font, XBrushes.Black, new XRect(rect.X + 1, rect.Y, rect.Width - 2, rect.Height), XStringFormats.CenterLeft);
                    }
                    x += width;
                }
                y += height;
            }
            gfx.Dispose();
        }

        private static PdfPage AddPage(PdfDocument document, double width, double height)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            return page;
        }
    }

    public class Cells
    {
        private readonly IXLWorksheet _sheet;

        internal Cells(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        /// <summary>
        /// Zero-based row and column.
        /// </summary>
        public Cell this[int row, int column] => new Cell(_sheet.Cell(row + 1, column + 1));

        /// <summary>
        /// The last cell holding a value or a style; null on an empty sheet.
        /// </summary>
        public Cell LastCell
        {
            get
            {
                var last = _sheet.LastCellUsed(XLCellsUsedOptions.All);
                return last == null ? null : new Cell(last);
            }
        }

        public void SetRowHeight(int row, double height)
        {
            _sheet.Row(row + 1).Height = height;
        }

        public void Merge(int firstRow, int firstColumn, int totalRows, int totalColumns)
        {
            _sheet.Range(firstRow + 1, firstColumn + 1, firstRow + totalRows, firstColumn + totalColumns).Merge();
        }

        public Range CreateRange(int firstRow, int firstColumn, int totalRows, int totalColumns)
        {
            return new Range(_sheet.Range(firstRow + 1, firstColumn + 1, firstRow + totalRows, firstColumn + totalColumns));
        }
    }

    public class Cell
    {
        private readonly IXLCell _cell;

        internal Cell(IXLCell cell)
        {
            _cell = cell;
        }

        /// <summary>
        /// Zero-based row.
        /// </summary>
        public int Row => _cell.Address.RowNumber - 1;

        public void PutValue(object value)
        {
            _cell.Value = XLCellValue.FromObject(value);
        }

        public void SetStyle(Style style)
        {
            style.ApplyTo(_cell.Style);
        }
    }

    public class Range
    {
        private readonly IXLRange _range;

        internal Range(IXLRange range)
        {
            _range = range;
        }

        /// <summary>
        /// Puts the values into the range's cells row by row.
        /// </summary>
        public object Value
        {
            set
            {
                var values = ((IEnumerable<object>)value).ToList();
                var cells = _range.Cells().ToList();
                for (int i = 0; i < values.Count && i < cells.Count; i++)
                {
                    cells[i].Value = XLCellValue.FromObject(values[i]);
                }
            }
        }

        public void SetStyle(Style style)
        {
            style.ApplyTo(_range.Style);
        }
    }
}
