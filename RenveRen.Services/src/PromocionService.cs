/*
 * Manages promotions: listing them, reading the one in force for a product, and creating or
 * updating after validation. Validar checks the type, price and dates, and for a 2x1 the product
 * through the optional product repository. It then rejects an active promotion whose date range
 * overlaps another active one for the same product.
 */
using System;
using System.Collections.Generic;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Services
{
    public class PromocionService
    {
        private readonly IPromocionRepository _repo;
        private readonly IProductoRepository _productos;
        /// <summary>
        /// The product repository is optional; without it the 2x1 product check is skipped.
        /// </summary>
        public PromocionService(IPromocionRepository repo, IProductoRepository productos = null)
        {
            _repo = repo;
            _productos = productos;
        }

        public List<Promocion> Listar(bool soloActivas = false) => _repo.Listar(soloActivas);

        /// <summary>Precio promocional vigente del producto, o null si no tiene.</summary>
        public decimal? PrecioVigente(int productoId)
        {
            var p = _repo.ObtenerVigentePorProducto(productoId);
            // A dos_por_uno promotion gives null here even while in force; VigentePorProducto
            // returns it whole.
            return (p != null && p.Tipo != "dos_por_uno") ? p.PrecioPromo : (decimal?)null;
        }

        /// <summary>Promoción vigente completa del producto (incluido dos_por_uno), o null.</summary>
        public Promocion VigentePorProducto(int productoId)
        {
            return _repo.ObtenerVigentePorProducto(productoId);
        }

        public int Crear(Promocion x)
        {
            Validar(x);
            return _repo.Crear(x);
        }

        public void Actualizar(Promocion x)
        {
            Validar(x);
            _repo.Actualizar(x);
        }

        public void Eliminar(int id) => _repo.Eliminar(id);

        private void Validar(Promocion x)
        {
            if (x == null) throw new ArgumentNullException(nameof(x));
            if (string.IsNullOrWhiteSpace(x.Nombre)) throw new ArgumentException("El nombre de la promoción es obligatorio.");
            if (x.ProductoId <= 0) throw new ArgumentException("Debe seleccionar un producto.");
            if (x.Tipo != "precio" && x.Tipo != "dos_por_uno") throw new ArgumentException("El tipo de promoción no es válido.");
            if (x.Tipo == "precio" && x.PrecioPromo < 0) throw new ArgumentException("El precio de promoción no puede ser negativo.");
            // A 2x1 needs an existing active product whose unit is not "granel", ignoring case.
            if (x.Tipo == "dos_por_uno" && _productos != null)
            {
                var prod = _productos.ObtenerPorId(x.ProductoId);
                if (prod == null || !prod.Activo || string.Equals(prod.Unidad, "granel", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("El 2x1 requiere un producto activo que se venda por pieza.");
            }
            if (x.Desde.HasValue && x.Hasta.HasValue && x.Desde.Value > x.Hasta.Value)
                throw new ArgumentException("La fecha inicial de la promoción no puede ser posterior a la fecha final.");

            if (x.Activa)
            {
                foreach (var existente in _repo.Listar(false))
                {
                    // The promotion being saved, inactive promotions and other products are
                    // ignored.
                    if (existente.Id == x.Id || !existente.Activa || existente.ProductoId != x.ProductoId) continue;
                    // Ranges overlap when each starts no later than the other ends, with a missing
                    // bound treated as open. Both ends are inclusive, so a promotion ending at the
                    // moment another starts still overlaps.
                    bool traslapa = (!x.Hasta.HasValue || !existente.Desde.HasValue || x.Hasta.Value >= existente.Desde.Value)
                        && (!existente.Hasta.HasValue || !x.Desde.HasValue || existente.Hasta.Value >= x.Desde.Value);
                    if (traslapa)
                        throw new ArgumentException("Ya existe una promoción activa para ese producto en las fechas elegidas.");
                }
            }
        }
    }
}
