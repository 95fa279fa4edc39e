/*
 * Writes sales reports and generic tables as comma-separated UTF-8 text. Each export builds the
 * whole content in a StringBuilder, passes text fields through Campo for quoting, and hands the
 * result to Escribir, which writes the file in one call. Amounts use invariant-culture formats so
 * they never contain the separator.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RenveRen.Core.Dtos;

namespace RenveRen.Reports
{
    /// <summary>
    /// Exportador de reportes a CSV (texto).
    /// Se usa una coma como separador de campos.
    /// </summary>
    public static class CsvExporter
    {
        /// <summary>
        /// The output is sectioned: a title, the date range and a block of totals, then three
        /// tables (sales, best sellers, promotions). Blank lines separate them, and each table has
        /// its own header row.
        /// </summary>
        public static void ExportarReporteVentas(ReporteVentas rep, string rutaArchivo)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Reporte de ventas");
            sb.AppendLine("Desde," + Campo(rep.Desde.ToString("dd/MM/yyyy HH:mm")));
            sb.AppendLine("Hasta," + Campo(rep.Hasta.ToString("dd/MM/yyyy HH:mm")));
            sb.AppendLine();
            sb.AppendLine("Número de ventas," + rep.NumeroVentas.ToString());
            // Invariant culture with "0.00" always yields a period as the decimal point and no
            // grouping, e.g. 1234.5 becomes "1234.50". That is why amounts skip Campo, while dates
            // and names go through it.
            sb.AppendLine("Total vendido," + rep.TotalVendido.ToString("0.00", CultureInfo.InvariantCulture));
            sb.AppendLine("Total descuentos," + rep.TotalDescuentos.ToString("0.00", CultureInfo.InvariantCulture));
            sb.AppendLine("Efectivo," + rep.TotalEfectivo.ToString("0.00", CultureInfo.InvariantCulture));
            sb.AppendLine("Tarjeta," + rep.TotalTarjeta.ToString("0.00", CultureInfo.InvariantCulture));
            sb.AppendLine("Transferencia," + rep.TotalTransferencia.ToString("0.00", CultureInfo.InvariantCulture));
            sb.AppendLine("Utilidad estimada," + rep.UtilidadEstimada.ToString("0.00", CultureInfo.InvariantCulture));
            sb.AppendLine();
            sb.AppendLine("Folio,Fecha,Cajero,Conceptos (cantidad x descripción; precio unitario = importe de línea),Descuento,Total,Estado");
            foreach (VentaResumen v in rep.Ventas)
            {
                sb.AppendLine(string.Join(",", new string[] {
                    Campo(v.Folio),
                    Campo(v.Fecha.ToString("dd/MM/yyyy HH:mm")),
                    Campo(v.UsuarioNombre),
                    Campo(v.Conceptos),
                    v.Descuento.ToString("0.00", CultureInfo.InvariantCulture),
                    v.Total.ToString("0.00", CultureInfo.InvariantCulture),
                    Campo(v.Estado)
                }));
            }
            sb.AppendLine();
            sb.AppendLine("Productos más vendidos");
            sb.AppendLine("Producto,Cantidad,Importe,Utilidad estimada");
            foreach (ProductoVendido p in rep.MasVendidos)
            {
                // "0.###" keeps up to three decimals and drops trailing zeros, so 2.5 gives "2.5"
                // and 3 gives "3".
                sb.AppendLine(string.Join(",", new string[] {
                    Campo(p.Nombre),
                    p.CantidadVendida.ToString("0.###", CultureInfo.InvariantCulture),
                    p.ImporteTotal.ToString("0.00", CultureInfo.InvariantCulture),
                    p.UtilidadEstimada.ToString("0.00", CultureInfo.InvariantCulture)
                }));
            }
            sb.AppendLine();
            sb.AppendLine("Promociones");
            sb.AppendLine("Promoción,Tipo,Tickets,2x1 usados,Unidades,Ingresos,Ahorro");
            foreach (PromocionVendida p in rep.Promociones)
            {
                // Tickets and VecesAplicada are joined using their default ToString. VecesAplicada
                // fills the "2x1 usados" column.
                sb.AppendLine(string.Join(",", new object[] {
                    Campo(p.Nombre),
                    Campo(p.Tipo),
                    p.Tickets,
                    p.VecesAplicada,
                    p.Unidades.ToString("0.###", CultureInfo.InvariantCulture),
                    p.Ingresos.ToString("0.00", CultureInfo.InvariantCulture),
                    p.Ahorro.ToString("0.00", CultureInfo.InvariantCulture)
                }));
            }
            Escribir(rutaArchivo, sb.ToString());
        }

        /// <summary>
        /// Writes an optional title followed by a blank line, then the header and each row, with
        /// every cell escaped by Campo. Rows are written as given, with no padding to the header's
        /// column count.
        /// </summary>
        public static void ExportarTabla(string titulo, IList<string> encabezados, IEnumerable<IList<string>> filas, string rutaArchivo)
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(titulo)) { sb.AppendLine(Campo(titulo)); sb.AppendLine(); }
            List<string> enc = new List<string>();
            foreach (string e in encabezados) enc.Add(Campo(e));
            sb.AppendLine(string.Join(",", enc));
            foreach (IList<string> fila in filas)
            {
                List<string> celdas = new List<string>();
                foreach (string c in fila) celdas.Add(Campo(c));
                sb.AppendLine(string.Join(",", celdas));
            }
            Escribir(rutaArchivo, sb.ToString());
        }

        static void Escribir(string ruta, string contenido)
        {
            // WriteAllText replaces any existing file at the path.
            File.WriteAllText(ruta, contenido, new UTF8Encoding(true)); // BOM para Excel
        }

        /// <summary>
        /// Escapes one field. Null becomes empty. A value containing a comma, quote, CR or LF is
        /// wrapped in quotes with inner quotes doubled, so Caja, "chica" becomes "Caja, ""chica""".
        /// Other values pass unchanged.
        /// </summary>
        static string Campo(string valor)
        {
            if (valor == null) return "";
            if (valor.Contains(",") || valor.Contains("\"") || valor.Contains("\n") || valor.Contains("\r"))
                return "\"" + valor.Replace("\"", "\"\"") + "\"";
            return valor;
        }
    }
}
