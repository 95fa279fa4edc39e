using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using RenveRen.Core.Dtos;

namespace RenveRen.Reports
{
    /// <summary>
    /// Exportador de reportes a Excel (.xlsx), una hoja por lista de filas.
    /// </summary>
    public static class XlsxExporter
    {
        /// <summary>
        /// One worksheet. Cells may be null (left empty), text or numbers.
        /// </summary>
        public sealed class Hoja
        {
            public Hoja(string nombre) { Nombre = nombre; }
            public string Nombre { get; }
            public List<object[]> Filas { get; } = new List<object[]>();
            public void Fila(object[] valores) => Filas.Add(valores);
        }

        /// <summary>
        /// Sheet names lose the characters Excel rejects and are cut to 31 characters. The first
        /// row of each sheet is bold. Written through a stream, so any file extension is accepted.
        /// </summary>
        public static void Escribir(string ruta, List<Hoja> hojas)
        {
            using (var libro = new XLWorkbook())
            {
                foreach (var hoja in hojas)
                {
                    string nombre = new string(hoja.Nombre.Where(c => "[]:*?/\\".IndexOf(c) < 0).ToArray()).Trim('\'');
                    var ws = libro.Worksheets.Add(nombre.Length > 31 ? nombre.Substring(0, 31) : nombre);
                    for (int f = 0; f < hoja.Filas.Count; f++)
                        for (int c = 0; c < hoja.Filas[f].Length; c++)
                            if (hoja.Filas[f][c] != null) ws.Cell(f + 1, c + 1).Value = XLCellValue.FromObject(hoja.Filas[f][c]);
                    ws.Row(1).Style.Font.Bold = true;
                }
                using (var archivo = File.Create(ruta)) libro.SaveAs(archivo);
            }
        }

        /// <summary>
        /// A summary sheet followed by one sheet per list of the report. Amounts stay numeric; the
        /// currency symbol is written in the summary.
        /// </summary>
        public static void ExportarReporteVentas(ReporteVentas rep, string monedaSimbolo, string ruta)
        {
            var resumen = new Hoja("Resumen");
            resumen.Fila(new object[] { "Reporte de ventas" });
            resumen.Fila(new object[] { "Desde", rep.Desde.ToString("dd/MM/yyyy HH:mm") });
            resumen.Fila(new object[] { "Hasta", rep.Hasta.ToString("dd/MM/yyyy HH:mm") });
            resumen.Fila(new object[] { "Moneda", string.IsNullOrEmpty(monedaSimbolo) ? "$" : monedaSimbolo });
            resumen.Fila(new object[] { "Número de ventas", rep.NumeroVentas });
            resumen.Fila(new object[] { "Total vendido", rep.TotalVendido });
            resumen.Fila(new object[] { "Total descuentos", rep.TotalDescuentos });
            resumen.Fila(new object[] { "Efectivo", rep.TotalEfectivo });
            resumen.Fila(new object[] { "Tarjeta", rep.TotalTarjeta });
            resumen.Fila(new object[] { "Transferencia", rep.TotalTransferencia });
            resumen.Fila(new object[] { "Utilidad estimada", rep.UtilidadEstimada });
            var ventas = new Hoja("Ventas");
            ventas.Fila(new object[] { "Folio", "Fecha", "Cajero", "Conceptos", "Descuento", "Total", "Estado" });
            foreach (var v in rep.Ventas)
                ventas.Fila(new object[] { v.Folio, v.Fecha.ToString("dd/MM/yyyy HH:mm"), v.UsuarioNombre, v.Conceptos, v.Descuento, v.Total, v.Estado });
            var masVendidos = new Hoja("Más vendidos");
            masVendidos.Fila(new object[] { "Producto", "Cantidad", "Importe", "Utilidad estimada" });
            foreach (var p in rep.MasVendidos)
                masVendidos.Fila(new object[] { p.Nombre, p.CantidadVendida, p.ImporteTotal, p.UtilidadEstimada });
            var promociones = new Hoja("Promociones");
            promociones.Fila(new object[] { "Promoción", "Tipo", "Tickets", "Veces aplicada", "Unidades", "Ingresos", "Ahorro" });
            foreach (var p in rep.Promociones)
                promociones.Fila(new object[] { p.Nombre, p.Tipo, p.Tickets, p.VecesAplicada, p.Unidades, p.Ingresos, p.Ahorro });
            var porUsuario = new Hoja("Por usuario");
            porUsuario.Fila(new object[] { "Usuario", "Ventas", "Total" });
            foreach (var u in rep.PorUsuario)
                porUsuario.Fila(new object[] { u.UsuarioNombre, u.NumeroVentas, u.Total });
            Escribir(ruta, new List<Hoja> { resumen, ventas, masVendidos, promociones, porUsuario });
        }
    }
}
