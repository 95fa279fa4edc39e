/*
 * Draws the costs report and the sales report as PDFs with PdfSharp, paginating by hand. Each
 * generator keeps a running vertical position y, the current page and its graphics object in
 * locals that its delegates capture. A page-break delegate that swaps the page and graphics is
 * therefore seen by every later drawing call. Before drawing a block, the code compares y plus the
 * block height with the page bottom, starts a new page if needed and repeats table headers.
 * EnvolverConceptos wraps free text to a measured width, and DibujarFila draws one fixed-height
 * table row for the sales report.
 */
using System.Collections.Generic;
using RenveRen.Core.Dtos;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RenveRen.Reports
{
    /// <summary>
    /// Generador de reportes PDF.
    /// </summary>
    public static class PdfReporter
    {
        /// <summary>
        /// Page margin in points, used by the sales report and DibujarFila. GenerarCostos uses its
        /// own fixed 32-point offsets.
        /// </summary>
        const double Margen = 40.0;

        /// <summary>
        /// Runs once before the class is first used, so PdfFuentes.Asegurar is called before any
        /// report is drawn.
        /// </summary>
        static PdfReporter() => PdfFuentes.Asegurar();

        public static void GenerarCostos(ReporteCostos r, string negocio, string ruta)
        {
            using (PdfDocument doc = new PdfDocument())
            {
                doc.Info.Title = "Costos y beneficios";
                XFont normal = new XFont("Arial", 8, XFontStyleEx.Regular);
                XFont bold = new XFont("Arial", 8, XFontStyleEx.Bold);
                XFont title = new XFont("Arial", 14, XFontStyleEx.Bold);
                PdfPage page = null; XGraphics g = null; double y = 0;
                // Starts a page: disposes the previous graphics, adds a landscape page and draws
                // the title and subtitle, leaving y at 79. doc.PageCount is read after AddPage, so
                // it equals the number of the page being drawn.
                System.Action nueva = delegate ()
                {
                    if (g != null) g.Dispose();
                    page = doc.AddPage(); page.Orientation = PdfSharp.PageOrientation.Landscape;
                    g = XGraphics.FromPdfPage(page); y = 32;
                    g.DrawString("Costos y beneficios · " + negocio, title, XBrushes.Black, new XRect(32, y, 770, 22), XStringFormats.TopLeft); y += 27;
                    g.DrawString("Inventario actual · " + r.Generado.ToString("yyyy-MM-dd HH:mm") + " UTC · Página " + doc.PageCount, normal, XBrushes.DimGray, new XRect(32, y, 770, 16), XStringFormats.TopLeft); y += 20;
                };
                nueva();
                // Takes the Resumen rows from Filtro through StockNegativo; the title, timestamp
                // and notes are drawn separately here. Decimal values get N2 formatting, and
                // anything else is concatenated as is.
                foreach (object[] dato in CostosExporter.Resumen(r, negocio).GetRange(2, 13))
                {
                    g.DrawString(dato[0] + ": " + (dato[1] is decimal ? ((decimal)dato[1]).ToString("N2") : "" + dato[1]), normal, XBrushes.Black, new XRect(32, y, 770, 14), XStringFormats.TopLeft);
                    y += 14;
                }
                g.DrawString("Utilidad potencial del inventario activo. No representa ventas realizadas ni descuenta gastos o ISR.", normal, XBrushes.DimGray, new XRect(32, y, 770, 16), XStringFormats.TopLeft);
                y += 18;
                g.DrawString("Las tasas de IVA indicadas se aplican a todos los productos del filtro. % sobre costo capturado.", normal, XBrushes.DimGray, new XRect(32, y, 770, 16), XStringFormats.TopLeft);
                y += 22;
                string[] cab = { "Producto / categoría", "Costo", "Precio", "Exist.", "Unidad", "Util. unid.", "%", "Costo total", "Venta total", (r.TasaCosto > 0m || r.TasaPrecio > 0m) ? "Util. sin IVA" : "Util. potencial" };
                // The widths sum to 738, the width of the header band, so the table spans x 32 to
                // 770. Each width pairs by index with cab and with the row arrays.
                double[] ancho = { 190, 55, 55, 43, 43, 60, 48, 80, 80, 84 };
                System.Action<string[], bool> fila = delegate (string[] valores, bool head)
                {
                    double x = 32;
                    if (head) g.DrawRectangle(XBrushes.LightGray, 32, y, 738, 22);
                    for (int i = 0; i < valores.Length; i++)
                    {
                        XFont f = head ? bold : normal;
                        // The loop below shortens text until it fits the column less 8 points. The
                        // first pass drops two characters and adds an ellipsis, and each later
                        // pass drops that ellipsis plus one more character, e.g. "Abcdef" →
                        // "Abcd…" → "Abc…". It stops at one character.
                        string txt = valores[i] ?? "";
                        while (txt.Length > 1 && g.MeasureString(txt, f).Width > ancho[i] - 8) txt = txt.Substring(0, txt.Length - 2) + "…";
                        g.DrawString(txt, f, XBrushes.Black, new XRect(x + 3, y, ancho[i] - 6, 22), i == 0 ? XStringFormats.CenterLeft : XStringFormats.CenterRight);
                        x += ancho[i];
                    }
                    y += 22;
                };
                fila(cab, true);
                foreach (CostoBeneficioFila f in r.Filas)
                {
                    // A row is 22 points tall. When it would pass 32 points above the page bottom,
                    // a new page is started and the header row repeated.
                    if (y + 22 > page.Height.Point - 32) { nueva(); fila(cab, true); }
                    fila(new string[] { f.Nombre + " / " + f.Categoria, f.Costo.ToString("N2"), f.Precio.ToString("N2"), f.Existencia.ToString("0.###"), f.Unidad, f.UtilidadUnidad.ToString("N2"), f.Porcentaje.HasValue ? f.Porcentaje.Value.ToString("0.##") : "N/D", f.TotalCosto.ToString("N2"), f.TotalPrecio.ToString("N2"), f.UtilidadSinIva.ToString("N2") }, false);
                }
                if (y + 22 > page.Height.Point - 32) { nueva(); fila(cab, true); }
                // The totals row is drawn with head set, so it gets the gray band and bold font.
                fila(new string[] { "TOTALES", "", "", "", "", "", "", r.TotalCosto.ToString("N2"), r.TotalPrecio.ToString("N2"), r.UtilidadSinIva.ToString("N2") }, true);
                g.Dispose(); doc.Save(ruta);
            }
        }


        /// <summary>Reporte de ventas con resumen de totales y detalle por venta.</summary>
        public static void GenerarReporteVentas(ReporteVentas rep, string negocioNombre, string monedaSimbolo, string rutaArchivo)
        {
            string m = string.IsNullOrEmpty(monedaSimbolo) ? "$" : monedaSimbolo;
            PdfDocument doc = new PdfDocument();
            doc.Info.Title = "Reporte de ventas"; doc.Info.Author = negocioNombre ?? "RenveRen";
            XFont fTitulo = new XFont("Arial", 16, XFontStyleEx.Bold);
            XFont fSub = new XFont("Arial", 11, XFontStyleEx.Bold);
            XFont fNormal = new XFont("Arial", 9, XFontStyleEx.Regular);
            XFont fNegrita = new XFont("Arial", 9, XFontStyleEx.Bold);
            PdfPage page = doc.AddPage();
            XGraphics gfx = XGraphics.FromPdfPage(page);
            // The usable width is computed once from the first page and reused for every page.
            double ancho = page.Width.Point - Margen * 2;
            double y = Margen;

            // Nueva página continuando desde el margen superior.
            System.Action nuevaPagina = delegate ()
            {
                // Reassigns the captured gfx, so later DibujarFila calls, which receive gfx as an
                // argument each time, draw on the new page.
                gfx.Dispose(); page = doc.AddPage(); gfx = XGraphics.FromPdfPage(page); y = Margen;
            };
            // True when a block of the given height still ends at or above the bottom margin.
            System.Func<double, bool> cabe = delegate (double alto)
            {
                return y + alto <= page.Height.Point - Margen;
            };

            gfx.DrawString(negocioNombre ?? "RenveRen", fTitulo, XBrushes.Black, new XRect(Margen, y, ancho, 22), XStringFormats.TopLeft);
            y += 24;
            gfx.DrawString("Reporte de ventas", fSub, XBrushes.Black, new XRect(Margen, y, ancho, 16), XStringFormats.TopLeft);
            y += 18;
            gfx.DrawString("Del " + rep.Desde.ToString("dd/MM/yyyy HH:mm") + " al " + rep.Hasta.ToString("dd/MM/yyyy HH:mm"), fNormal, XBrushes.Black, new XRect(Margen, y, ancho, 14), XStringFormats.TopLeft);
            y += 22;

            // Resumen
            System.Action<string, string> linea = delegate (string etq, string val)
            {
                // The label takes the left 60% and the value is right-aligned across the full
                // width on the same line. Each line advances 15 points.
                if (!cabe(14)) nuevaPagina();
                gfx.DrawString(etq, fNormal, XBrushes.Black, new XRect(Margen, y, ancho * 0.6, 14), XStringFormats.TopLeft);
                gfx.DrawString(val, fNegrita, XBrushes.Black, new XRect(Margen, y, ancho, 14), XStringFormats.TopRight);
                y += 15;
            };
            linea("Número de ventas:", rep.NumeroVentas.ToString());
            linea("Total vendido:", m + rep.TotalVendido.ToString("N2"));
            linea("Total descuentos:", m + rep.TotalDescuentos.ToString("N2"));
            linea("Efectivo:", m + rep.TotalEfectivo.ToString("N2"));
            linea("Tarjeta:", m + rep.TotalTarjeta.ToString("N2"));
            linea("Transferencia:", m + rep.TotalTransferencia.ToString("N2"));
            linea("Utilidad estimada:", m + rep.UtilidadEstimada.ToString("N2"));
            y += 10;

            // Detalle de ventas
            if (!cabe(20)) nuevaPagina();
            gfx.DrawString("Detalle de ventas", fSub, XBrushes.Black, new XRect(Margen, y, ancho, 16), XStringFormats.TopLeft);
            y += 18;
            double[] cols = new double[] { 0.20, 0.32, 0.22, 0.13, 0.13 };
            string[] cabV = new string[] { "Folio", "Fecha", "Cajero", "Desc.", "Total" };
            // The sales table header is always drawn, so an empty sale list still yields the
            // heading and the header row.
            DibujarFila(gfx, cabV, cols, ancho, ref y, fNegrita, true);

            foreach (VentaResumen v in rep.Ventas)
            {
                if (!cabe(14)) { nuevaPagina(); DibujarFila(gfx, cabV, cols, ancho, ref y, fNegrita, true); }
                string[] celdas = new string[] {
                    v.Folio, v.Fecha.ToString("dd/MM/yyyy HH:mm"), v.UsuarioNombre,
                    m + v.Descuento.ToString("N2"), m + v.Total.ToString("N2")
                };
                DibujarFila(gfx, celdas, cols, ancho, ref y, fNormal, false);

                // Concept lines go under each sale row, indented to x 48 and wrapped to ancho −
                // 16. Page breaks are checked per line, so a sale row can end one page while its
                // concepts continue on the next under a "continúa ticket" heading.
                string txtC = string.IsNullOrEmpty(v.Conceptos) ? "Sin conceptos registrados" : v.Conceptos;
                foreach (string lineaConcepto in EnvolverConceptos(gfx, txtC, fNormal, ancho - 16))
                {
                    if (!cabe(14)) { nuevaPagina(); gfx.DrawString("Conceptos · continúa ticket " + v.Folio, fNegrita, XBrushes.Black, new XRect(Margen, y, ancho, 14), XStringFormats.TopLeft); y += 16; }
                    gfx.DrawString(lineaConcepto, fNormal, XBrushes.Black, new XRect(48, y, ancho - 16, 14), XStringFormats.TopLeft);
                    y += 14;
                }
                y += 6;
            }
            y += 12;

            // Más vendidos
            if (rep.MasVendidos.Count > 0)
            {
                // This section, like promotions below, is drawn only when its list is non-empty.
                if (!cabe(20)) nuevaPagina();
                gfx.DrawString("Productos más vendidos", fSub, XBrushes.Black, new XRect(Margen, y, ancho, 16), XStringFormats.TopLeft);
                y += 18;
                double[] colsM = new double[] { 0.50, 0.18, 0.16, 0.16 };
                string[] cabM = new string[] { "Producto", "Cantidad", "Importe", "Utilidad" };
                DibujarFila(gfx, cabM, colsM, ancho, ref y, fNegrita, true);
                foreach (ProductoVendido p in rep.MasVendidos)
                {
                    if (!cabe(14)) { nuevaPagina(); DibujarFila(gfx, cabM, colsM, ancho, ref y, fNegrita, true); }
                    string[] celdas = new string[] {
                        p.Nombre, p.CantidadVendida.ToString("0.###"),
                        m + p.ImporteTotal.ToString("N2"), m + p.UtilidadEstimada.ToString("N2")
                    };
                    DibujarFila(gfx, celdas, colsM, ancho, ref y, fNormal, false);
                }
            }

            y += 12;
            if (rep.Promociones.Count > 0)
            {
                if (!cabe(20)) nuevaPagina();
                gfx.DrawString("Promociones", fSub, XBrushes.Black, new XRect(Margen, y, ancho, 16), XStringFormats.TopLeft);
                y += 18;
                double[] colsP = new double[] { 0.40, 0.12, 0.14, 0.17, 0.17 };
                string[] cabP = new string[] { "Promoción", "Tickets", "Unidades", "Ingresos", "Ahorro" };
                DibujarFila(gfx, cabP, colsP, ancho, ref y, fNegrita, true);
                foreach (PromocionVendida p in rep.Promociones)
                {
                    if (!cabe(14)) { nuevaPagina(); DibujarFila(gfx, cabP, colsP, ancho, ref y, fNegrita, true); }
                    // Unlike the CSV export, the PDF omits the promotion type and the 2x1 count
                    // columns.
                    DibujarFila(gfx, new string[] { p.Nombre, p.Tickets.ToString(), p.Unidades.ToString("0.###"), m + p.Ingresos.ToString("N2"), m + p.Ahorro.ToString("N2") }, colsP, ancho, ref y, fNormal, false);
                }
            }

            gfx.Dispose();
            doc.Save(rutaArchivo);
            doc.Dispose();
        }

        /// <summary>
        /// Divide el texto de conceptos en líneas que caben en el ancho indicado,
        /// cortando en espacios cuando es posible.
        /// </summary>
        static System.Collections.Generic.IEnumerable<string> EnvolverConceptos(
            XGraphics graphics, string texto, XFont fuente, double ancho)
        {
            // Line endings are normalized to \n so each original line is wrapped on its own. An
            // empty line yields an empty string, which keeps blank lines.
            string[] renglones = (texto ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            foreach (string renglon in renglones)
            {
                string pendiente = renglon;
                if (pendiente.Length == 0)
                {
                    yield return "";
                    continue;
                }
                while (pendiente.Length > 0)
                {
                    // Binary search for the longest prefix whose measured width fits. corte starts
                    // at 1, so at least one character is emitted even if it does not fit, which
                    // guarantees the loop advances.
                    int lo = 1, hi = pendiente.Length, corte = 1;
                    while (lo <= hi)
                    {
                        int mid = lo + (hi - lo) / 2;
                        if (graphics.MeasureString(pendiente.Substring(0, mid), fuente).Width <= ancho)
                        {
                            corte = mid;
                            lo = mid + 1;
                        }
                        else hi = mid - 1;
                    }
                    if (corte < pendiente.Length)
                    {
                        // Searches indices 0 to corte − 1 backward for a space; one found past
                        // index 0 moves the cut to just after it. Example: for "2 x Refresco" with
                        // 10 characters fitting, corte is 10, the space at index 3 moves it to 4,
                        // "2 x" is returned and "Refresco" remains.
                        int espacio = pendiente.LastIndexOf(' ', corte - 1, corte);
                        if (espacio > 0) corte = espacio + 1;
                    }
                    yield return pendiente.Substring(0, corte).TrimEnd();
                    // Trimming both ends keeps the separating spaces out of both the emitted line
                    // and the remaining text.
                    pendiente = pendiente.Substring(corte).TrimStart();
                }
            }
        }

        /// <summary>
        /// Draws one 14-point row starting at Margen, giving each cell its fraction of ancho with 2
        /// points of padding per side. Only as many cells as both arrays hold are drawn, null cells
        /// are blank, and y advances through the ref parameter. It does not check for space, so
        /// callers test cabe(14) first.
        /// </summary>
        static void DibujarFila(XGraphics gfx, string[] celdas, double[] cols, double ancho, ref double y, XFont fuente, bool encabezado)
        {
            double x = Margen;
            double alto = 14;
            if (encabezado) gfx.DrawRectangle(XBrushes.LightGray, Margen, y, ancho, alto);
            for (int i = 0; i < celdas.Length && i < cols.Length; i++)
            {
                double w = ancho * cols[i];
                XStringFormat fmt = (i == 0) ? XStringFormats.CenterLeft : XStringFormats.CenterRight;
                gfx.DrawString(celdas[i] ?? "", fuente, XBrushes.Black, new XRect(x + 2, y, w - 4, alto), fmt);
                x += w;
            }
            y += alto;
        }
    }
}
