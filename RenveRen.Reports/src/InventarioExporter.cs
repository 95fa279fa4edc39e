/*
 * Writes an inventory report either as an Excel sheet through XlsxExporter or as a landscape PDF
 * through PDFsharp. Both outputs list one row per product, showing the code, quantities, unit
 * prices and stock value at cost and at sale price, followed by report totals and the low-stock
 * count. In the PDF, a local page-start action and a recursive row action share the current page,
 * graphics and y position, and a page break repeats the column headers.
 */
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenveRen.Core.Dtos;
using RenveRen.Core.Models;

namespace RenveRen.Reports
{
    /// <summary>
    /// Exportador del inventario (PDF y Excel): una fila por producto y los totales del reporte.
    /// </summary>
    public static class InventarioExporter
    {
        /// <summary>
        /// Runs before the first use of this class, so the PDF font resolver is in place before
        /// ExportarPdf creates any XFont.
        /// </summary>
        static InventarioExporter() => PdfFuentes.Asegurar();

        /// <summary>
        /// ExportarPdf also uses this array's reference identity to recognize the header row.
        /// </summary>
        static readonly string[] Columnas = { "Código", "Producto", "Categoría", "Existencia", "Unidad", "Costo", "Precio", "Valor a costo", "Valor a venta" };

        /// <summary>
        /// An empty or null barcode falls back to Clave.
        /// </summary>
        static string Codigo(Producto p) => string.IsNullOrEmpty(p.CodigoBarras) ? p.Clave : p.CodigoBarras;

        public static void ExportarExcel(ReporteInventario r, string negocio, string moneda, string ruta)
        {
            var hoja = new XlsxExporter.Hoja("Inventario");
            hoja.Fila(new object[] { "Inventario", negocio });
            hoja.Fila(new object[] { "Alcance", r.Alcance });
            hoja.Fila(new object[] { "Generado", r.Generado.ToString("dd/MM/yyyy HH:mm") });
            hoja.Fila(new object[] { "Moneda", string.IsNullOrEmpty(moneda) ? "$" : moneda });
            // An empty row writes no cells and acts as a spacer line.
            hoja.Fila(new object[0]);
            hoja.Fila(Columnas);
            foreach (var p in r.Productos)
                hoja.Fila(new object[] { Codigo(p), p.Nombre, p.CategoriaNombre, p.Existencia, p.Unidad, p.Costo, p.PrecioVenta, p.Existencia * p.Costo, p.Existencia * p.PrecioVenta });
            // Null entries leave the existence, cost and price cells empty on the totals row.
            hoja.Fila(new object[] { "", "TOTALES", "", null, "", null, null, r.ValorCosto, r.ValorVenta });
            hoja.Fila(new object[] { "", "Productos con bajo stock", "", r.BajoStock });
            XlsxExporter.Escribir(ruta, new List<XlsxExporter.Hoja> { hoja });
        }

        /// <summary>
        /// Landscape pages; the column titles repeat on every page.
        /// </summary>
        public static void ExportarPdf(ReporteInventario r, string negocio, string moneda, string ruta)
        {
            string m = string.IsNullOrEmpty(moneda) ? "$" : moneda;
            using (var doc = new PdfDocument())
            {
                doc.Info.Title = "Inventario";
                var normal = new XFont("Arial", 8, XFontStyleEx.Regular);
                var bold = new XFont("Arial", 8, XFontStyleEx.Bold);
                var titulo = new XFont("Arial", 14, XFontStyleEx.Bold);
                // The widths sum to 778 points, the same width as the title and the header
                // background starting at x = 32.
                double[] ancho = { 90, 200, 100, 60, 50, 60, 60, 79, 79 };
                PdfPage page = null; XGraphics g = null; double y = 0;
                // Disposes the previous page's graphics and starts a new page. The page number is
                // PageCount after AddPage, and after the title and subtitle y is 32 + 27 + 22 =
                // 81.
                System.Action nueva = () =>
                {
                    g?.Dispose();
                    page = doc.AddPage(); page.Orientation = PdfSharp.PageOrientation.Landscape;
                    g = XGraphics.FromPdfPage(page); y = 32;
                    g.DrawString("Inventario · " + negocio, titulo, XBrushes.Black, new XRect(32, y, 778, 22), XStringFormats.TopLeft); y += 27;
                    g.DrawString(r.Alcance + " · Generado " + r.Generado.ToString("dd/MM/yyyy HH:mm") + " · Página " + doc.PageCount, normal, XBrushes.DimGray, new XRect(32, y, 778, 16), XStringFormats.TopLeft); y += 22;
                };
                // Declared first and assigned next so that the lambda can call itself to redraw
                // the header after a break.
                System.Action<string[], bool> fila = null;
                fila = (valores, head) =>
                {
                    // Breaks when an 18-point row would cross the 32-point bottom margin. The
                    // headers are redrawn unless this row is the Columnas array itself, so a break
                    // before TOTALES still prints the column titles first.
                    if (y + 18 > page.Height.Point - 32) { nueva(); if (!head || valores != Columnas) fila(Columnas, true); }
                    double x = 32;
                    if (head) g.DrawRectangle(XBrushes.LightGray, 32, y, 778, 18);
                    for (int i = 0; i < valores.Length; i++)
                    {
                        var f = head ? bold : normal;
                        // The trimming loop cuts two characters and adds an ellipsis until the
                        // text fits the column minus 6 points of padding. For example, "Abcdef"
                        // becomes "Abcd…" and then "Abc…".
                        string txt = valores[i] ?? "";
                        while (txt.Length > 1 && g.MeasureString(txt, f).Width > ancho[i] - 6) txt = txt.Substring(0, txt.Length - 2) + "…";
                        // Columns 0, 1, 2 and 4 hold text and align left; the numeric columns
                        // align right.
                        g.DrawString(txt, f, XBrushes.Black, new XRect(x + 3, y, ancho[i] - 6, 18), i < 3 || i == 4 ? XStringFormats.CenterLeft : XStringFormats.CenterRight);
                        x += ancho[i];
                    }
                    y += 18;
                };
                // A page and its graphics must exist before the first row, because the row action
                // uses both.
                nueva();
                fila(Columnas, true);
                foreach (var p in r.Productos)
                    fila(new[] { Codigo(p), p.Nombre, p.CategoriaNombre, p.Existencia.ToString("0.###"), p.Unidad, m + p.Costo.ToString("N2"), m + p.PrecioVenta.ToString("N2"), m + (p.Existencia * p.Costo).ToString("N2"), m + (p.Existencia * p.PrecioVenta).ToString("N2") }, false);
                // Passed as a header row, so totals appear bold on a gray band.
                fila(new[] { "", "TOTALES", "", "", "", "", "", m + r.ValorCosto.ToString("N2"), m + r.ValorVenta.ToString("N2") }, true);
                // Only two values, so this row draws in the first two columns and the label is
                // limited to the 200-point Producto width.
                fila(new[] { "", "Productos con bajo stock: " + r.BajoStock }, false);
                // The last page's graphics are disposed before the document is saved.
                g.Dispose(); doc.Save(ruta);
            }
        }
    }
}
