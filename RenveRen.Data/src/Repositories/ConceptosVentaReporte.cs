/*
 * Fills each sale summary with a multi-line text describing the items it sold. Cargar runs one
 * query for all detail rows of completed sales dated in the range, groups them by sale id and
 * joins each group's formatted lines with newlines. Each VentaResumen is then matched to its group
 * by Id, and summaries with no rows get a fixed placeholder.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using RenveRen.Core.Dtos;

namespace RenveRen.Data.Repositories
{
    internal static class ConceptosVentaReporte
    {
        public static void Cargar(IDbConnection connection, System.DateTime desde, System.DateTime hasta,
            IList<VentaResumen> ventas)
        {
            // Null or empty input returns at once, without querying.
            if (ventas == null || ventas.Count == 0) return;

            // Ordering by sale and then by detail id keeps each sale's lines in the order they
            // were inserted. The REAL casts are read into decimal properties.
            var filas = connection.Query<Fila>(
                "SELECT d.venta_id AS VentaId, d.descripcion AS Descripcion, CAST(d.cantidad AS REAL) AS Cantidad, CAST(d.precio_unitario AS REAL) AS Precio, CAST(d.subtotal AS REAL) AS Importe FROM detalle_ventas d JOIN ventas v ON v.id=d.venta_id WHERE v.estado='completada' AND v.fecha BETWEEN @desde AND @hasta ORDER BY d.venta_id,d.id",
                new { desde, hasta });

            var porVenta = filas.GroupBy(x => x.VentaId).ToDictionary(g => g.Key,
                g => string.Join("\n", g.Select(Texto)));
            foreach (var venta in ventas)
            {
                venta.Conceptos = porVenta.TryGetValue(venta.Id, out var texto)
                    ? texto : "Sin conceptos registrados";
            }
        }

        private static string Texto(Fila fila)
        {
            var descripcion = string.IsNullOrWhiteSpace(fila.Descripcion)
                ? "Concepto sin descripción registrada" : fila.Descripcion;
            // "0.###" keeps up to three decimals and drops trailing zeros. With a culture that
            // uses '.' for decimals, quantity 2.5, description "Café", price 30 and amount 75 give
            // "2.5 × Café · 30.00 = 75.00".
            return string.Format(CultureInfo.CurrentCulture, "{0:0.###} × {1} · {2:N2} = {3:N2}",
                fila.Cantidad, descripcion, fila.Precio, fila.Importe);
        }

        private sealed class Fila
        {
            public int VentaId { get; set; }
            public string Descripcion { get; set; }
            public decimal Cantidad { get; set; }
            public decimal Precio { get; set; }
            public decimal Importe { get; set; }
        }
    }
}
