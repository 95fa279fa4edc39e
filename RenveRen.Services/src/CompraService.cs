using System;
using System.Collections.Generic;
using RenveRen.Core.Dtos;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Services
{
    /// <summary>
    /// Reglas de negocio del módulo de compras: validar el carrito, ensamblar la <see cref="Compra"/>
    /// y registrarla.
    /// </summary>
    public class CompraService
    {
        private readonly ICompraRepository _compras;
        public CompraService(ICompraRepository compras) { _compras = compras; }

        /// <summary>
        /// Registra una compra. Lanza <see cref="ArgumentException"/> si el carrito está vacío o
        /// hay una línea inválida.
        /// </summary>
        public Compra RegistrarCompra(int? proveedorId, IList<CompraLinea> lineas, string nota,
                                      bool actualizarCosto, int usuarioId)
        {
            // A null or empty cart is rejected before a Compra is built, so nothing reaches the
            // repository.
            if (lineas == null || lineas.Count == 0)
                throw new ArgumentException("La compra no tiene productos.");

            decimal total = 0m;
            var compra = new Compra { ProveedorId = proveedorId, UsuarioId = usuarioId, Nota = nota };

            foreach (var l in lineas)
            {
                // Every line is checked while the Compra is assembled, and any bad line throws
                // before Registrar. A cart with one bad line therefore saves nothing.
                if (l.Cantidad <= 0)  throw new ArgumentException("La cantidad de '" + l.Nombre + "' debe ser mayor a cero.");
                if (l.CostoUnitario < 0) throw new ArgumentException("El costo de '" + l.Nombre + "' no puede ser negativo.");

                compra.Detalles.Add(new DetalleCompra
                {
                    ProductoId   = l.ProductoId,
                    Cantidad     = l.Cantidad,
                    CostoUnitario = l.CostoUnitario,
                    Subtotal     = l.Subtotal
                });
                // Total is the sum of each line's Subtotal as given. It is not recalculated here
                // from Cantidad × CostoUnitario.
                total += l.Subtotal;
            }
            compra.Total = total;

            return _compras.Registrar(compra, actualizarCosto);
        }

        public Compra ObtenerPorId(int id) { return _compras.ObtenerPorId(id); }

        /// <summary>Compras en rango (ambos extremos inclusivos por fecha) con filtro de proveedor.</summary>
        public List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId)
        {
            // Both ends are widened to whole days. A hasta of 10:30 on some day becomes
            // 23:59:59.9999999 of that day, so purchases late on the last day are included.
            return _compras.Listar(desde.Date, hasta.Date.AddDays(1).AddTicks(-1), proveedorId);
        }
    }
}
