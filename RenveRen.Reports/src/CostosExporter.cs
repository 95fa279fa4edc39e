/*
 * Turns a ReporteCostos into label/value summary rows and into a two-sheet workbook. Resumen is
 * the one source of summary rows. Excel copies all of them into the "Resumen" sheet, and
 * PdfReporter.GenerarCostos takes a fixed slice of them, so both depend on the row order here.
 * Labels for cost, price and profit change wording depending on whether the cost or price VAT rate
 * is positive.
 */
using System.Collections.Generic;
using RenveRen.Core.Dtos;

namespace RenveRen.Reports
{
    /// <summary>
    /// Exportador del reporte de costos y beneficios (resumen y Excel).
    /// </summary>
    public static class CostosExporter
    {
        /// <summary>
        /// Each row is a label followed by a value, except the last two, which hold a single note
        /// cell. PdfReporter reads indices 2 to 14 (Filtro through StockNegativo), so inserting or
        /// moving a row before the notes shifts what the PDF prints.
        /// </summary>
        public static List<object[]> Resumen(ReporteCostos r, string negocio)
        {
            var d = new List<object[]>();
            d.Add(new object[] { "Costos y beneficios", negocio });
            d.Add(new object[] { "Generado (UTC)", r.Generado.ToString("yyyy-MM-dd HH:mm") });
            d.Add(new object[] { "Filtro", r.Filtro });
            d.Add(new object[] { "IVA incluido costo (%)", r.TasaCosto });
            d.Add(new object[] { "IVA incluido precio (%)", r.TasaPrecio });
            // A TasaCosto of 0 means the amount carries no VAT, so the label drops the "con IVA"
            // wording. For example, TasaCosto 16 gives "Costo inventario con IVA".
            d.Add(new object[] { r.TasaCosto > 0m ? "Costo inventario con IVA" : "Costo total", r.TotalCosto });
            d.Add(new object[] { r.TasaPrecio > 0m ? "Valor de venta con IVA" : "Venta potencial", r.TotalPrecio });
            d.Add(new object[] { "Diferencia de importes capturados", r.Utilidad });
            d.Add(new object[] { "IVA incluido en costos", r.IvaCosto });
            d.Add(new object[] { "IVA incluido en precios", r.IvaPrecio });
            d.Add(new object[] { r.TasaCosto > 0m ? "Costo sin IVA" : "Costo total", r.CostoSinIva });
            d.Add(new object[] { r.TasaPrecio > 0m ? "Venta potencial sin IVA" : "Venta potencial", r.PrecioSinIva });
            d.Add(new object[] { (r.TasaCosto > 0m || r.TasaPrecio > 0m) ? "Utilidad potencial sin IVA" : "Utilidad potencial", r.UtilidadSinIva });
            d.Add(new object[] { "Productos con stock sin costo", r.SinCosto });
            d.Add(new object[] { "Existencias negativas (valoradas en cero)", r.StockNegativo });
            d.Add(new object[] { "Utilidad potencial del inventario activo. No representa ventas realizadas ni descuenta gastos o ISR." });
            d.Add(new object[] { "Las tasas indicadas se aplican a todos los productos del filtro. Porcentaje calculado sobre costo capturado." });
            return d;
        }

        public static void Excel(ReporteCostos r, string negocio, string ruta)
        {
            var resumen = new XlsxExporter.Hoja("Resumen");
            resumen.Filas.AddRange(Resumen(r, negocio));
            var inventario = new XlsxExporter.Hoja("Inventario");
            // Each header entry matches, by position, one of the 16 values written per product
            // below, so the two arrays must change together.
            inventario.Fila(new object[] { "Código", "Producto", "Categoría", r.TasaCosto > 0m ? "Costo con IVA" : "Costo", r.TasaPrecio > 0m ? "Precio con IVA" : "Precio", "Existencia", "Unidad", "Utilidad por unidad", "Utilidad sobre costo (%)", r.TasaCosto > 0m ? "Total costo con IVA" : "Costo total", r.TasaPrecio > 0m ? "Total precio con IVA" : "Precio total", "IVA costo", "IVA precio", r.TasaCosto > 0m ? "Total costo sin IVA" : "Costo total", r.TasaPrecio > 0m ? "Total precio sin IVA" : "Precio total", (r.TasaCosto > 0m || r.TasaPrecio > 0m) ? "Utilidad potencial sin IVA" : "Utilidad potencial" });
            foreach (var f in r.Filas)
            {
                inventario.Fila(new object[] { f.Codigo, f.Nombre, f.Categoria, f.Costo, f.Precio, f.Existencia, f.Unidad, f.UtilidadUnidad, f.Porcentaje, f.TotalCosto, f.TotalPrecio, f.IvaCosto, f.IvaPrecio, f.CostoSinIva, f.PrecioSinIva, f.UtilidadSinIva });
            }
            // In the totals row, the per-unit columns (cost, price, stock, unit profit,
            // percentage) get null and the text columns get empty strings, so only the summed
            // columns carry values.
            inventario.Fila(new object[] { "", "TOTALES", "", null, null, null, "", null, null, r.TotalCosto, r.TotalPrecio, r.IvaCosto, r.IvaPrecio, r.CostoSinIva, r.PrecioSinIva, r.UtilidadSinIva });
            XlsxExporter.Escribir(ruta, new List<XlsxExporter.Hoja> { resumen, inventario });
        }
    }
}
