/*
 * Aggregates per-row cost and sale figures into report totals, with and without VAT, and checks
 * VAT rates. Each total is recomputed from Filas with LINQ on every read. Adding or changing rows
 * updates the totals at once, and nothing is cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenveRen.Core.Dtos
{
    /// <summary>
    /// Totales de costo y venta con IVA (tasas parametrizables).
    /// </summary>
    public class ReporteCostos
    {
        public const string Alcance = "Utilidad potencial del inventario activo. No representa ventas realizadas ni descuenta gastos o ISR.";

        public string Filtro { get; set; }
        public decimal TasaCosto { get; set; }
        public decimal TasaPrecio { get; set; }
        public DateTime Generado { get; set; } = DateTime.UtcNow;
        public List<CostoBeneficioFila> Filas { get; set; } = new List<CostoBeneficioFila>();

        public decimal TotalCosto => Filas.Sum(x => x.TotalCosto);
        public decimal TotalPrecio => Filas.Sum(x => x.TotalPrecio);
        public decimal IvaCosto => Filas.Sum(x => x.IvaCosto);
        public decimal IvaPrecio => Filas.Sum(x => x.IvaPrecio);
        public decimal CostoSinIva => Filas.Sum(x => x.CostoSinIva);
        public decimal PrecioSinIva => Filas.Sum(x => x.PrecioSinIva);
        public decimal Utilidad => TotalPrecio - TotalCosto;
        public decimal UtilidadSinIva => PrecioSinIva - CostoSinIva;
        /// <summary>
        /// Counts rows whose Costo is zero but whose CantidadValorada is positive. A zero-cost row
        /// with zero or negative quantity is not counted.
        /// </summary>
        public int SinCosto => Filas.Count(x => x.Costo == 0 && x.CantidadValorada > 0);
        public int StockNegativo => Filas.Count(x => x.Existencia < 0);

        /// <summary>
        /// Both bounds are inclusive: 0 and 100 pass, while -0.01 or 100.01 throw. The TasaCosto
        /// and TasaPrecio setters do not apply this check, so callers must invoke it themselves.
        /// </summary>
        public static void ValidarTasas(decimal costo, decimal precio)
        {
            if (costo < 0 || costo > 100 || precio < 0 || precio > 100)
                throw new ArgumentException("Las tasas de IVA deben estar entre 0 y 100 %.");
        }
    }
}
