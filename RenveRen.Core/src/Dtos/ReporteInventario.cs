/*
 * Builds a fixed inventory snapshot. The constructor walks the given products once and stores the
 * result of each product's Copiar in a read-only list. It accumulates the cost value, sale value
 * and low-stock count from those copies.
 */
using System;
using System.Collections.Generic;
using RenveRen.Core.Models;

namespace RenveRen.Core.Dtos
{
    public sealed class ReporteInventario
    {
        public IReadOnlyList<Producto> Productos { get; }
        public string Alcance { get; }
        public DateTime Generado { get; }
        public decimal ValorCosto { get; }
        public decimal ValorVenta { get; }
        public int BajoStock { get; }

        public ReporteInventario(IEnumerable<Producto> productos, string alcance, DateTime generado)
        {
            if (productos == null) throw new ArgumentNullException("productos");
            var copia = new List<Producto>();
            foreach (var p in productos)
            {
                if (p == null) throw new ArgumentException("El inventario contiene una fila vacía.", "productos");
                var c = p.Copiar();
                copia.Add(c);
                // Each product adds its Existencia times its unit price. A product with Existencia
                // 3 and Costo 10 adds 30, and negative stock lowers the totals.
                ValorCosto += c.Existencia * c.Costo;
                ValorVenta += c.Existencia * c.PrecioVenta;
                if (c.BajoStock) BajoStock++;
            }
            Productos = copia.AsReadOnly();
            Alcance = alcance ?? "Todo el inventario activo";
            Generado = generado;
        }
    }
}
