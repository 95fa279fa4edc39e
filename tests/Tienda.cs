/*
 * Lazily builds one shared store for every test: the services are created with a thermal ticket
 * printer, the admin user is ensured and logged in, and the logged-in admin acts for every later
 * call. Helpers take unique codes from one counter to create products, build sale lines that copy
 * a product's prices, reuse or open the admin's cash session, and register sales against that
 * session.
 */
using System;
using System.Collections.Generic;
using RenveRen.App;
using RenveRen.Core.Dtos;
using RenveRen.Core.Enums;
using RenveRen.Core.Models;
using RenveRen.Printing;
using Xunit;

// The classes share one store, one sandbox home and its per-user keys: they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenveRen.Tests
{
    /// <summary>One store for the whole run, joined by AppServices.Crear as the program does, on the
    /// fresh data folder that tests/run.sh leaves beside the tests (portable.flag).</summary>
    public sealed class Tienda
    {
        /// <summary>
        /// Lazy builds the store once, on the first read of Instancia, even if several threads ask
        /// at once.
        /// </summary>
        private static readonly Lazy<Tienda> _instancia = new Lazy<Tienda>(() => new Tienda());
        /// <summary>
        /// Every NuevoCodigo call shares this counter, so no two calls in a run return the same
        /// code.
        /// </summary>
        private static int _codigo;

        public static Tienda Instancia => _instancia.Value;
        public AppServices S { get; }
        public Usuario Admin { get; }

        private Tienda()
        {
            S = AppServices.Crear(new ThermalTicketPrinter());
            S.Auth.AsegurarUsuarioAdmin();
            Admin = S.Auth.Login("admin", "admin123");
        }

        /// <summary>
        /// The counter starts at zero and is incremented first, so the first call returns "75010" +
        /// "00000001", which is 13 digits.
        /// </summary>
        public static string NuevoCodigo() => "75010" + System.Threading.Interlocked.Increment(ref _codigo).ToString("D8");

        public Producto NuevoProducto(decimal precio, decimal existencia, decimal costo = 5m, string unidad = "pieza")
        {
            // A granel product gets no barcode. The barcode, clave and name each call NuevoCodigo
            // separately, so they get different numbers.
            var p = new Producto
            {
                CodigoBarras = unidad == "granel" ? null : NuevoCodigo(), Clave = "C" + NuevoCodigo(),
                Nombre = "Producto " + NuevoCodigo(), Costo = costo, PrecioVenta = precio, Existencia = existencia,
                StockMinimo = 1, Unidad = unidad, Activo = true
            };
            p.Id = S.Productos.Crear(p, Admin.Id);
            // The product is read back so the caller gets the stored record, with its new Id,
            // instead of the object it built.
            return S.Productos.ObtenerPorId(p.Id);
        }

        /// <summary>
        /// PrecioUnitario and PrecioNormal both start at the sale price. PrecioMayoreo is copied so
        /// the line can switch to it later.
        /// </summary>
        public static VentaLinea Linea(Producto p, decimal cantidad) => new VentaLinea
        {
            ProductoId = p.Id, CodigoBarras = p.CodigoBarras, Nombre = p.Nombre, Unidad = p.Unidad,
            PrecioUnitario = p.PrecioVenta, PrecioNormal = p.PrecioVenta, PrecioMayoreo = p.PrecioMayoreo, Cantidad = cantidad
        };

        /// <summary>
        /// Reuses the admin's open session if there is one; otherwise it opens a new session with
        /// 500m.
        /// </summary>
        public CajaSesion CajaAbierta() => S.Caja.ObtenerAbiertaDeUsuario(Admin.Id) ?? S.Caja.AbrirCaja(Admin.Id, 500m);

        public Venta Vender(IList<VentaLinea> lineas, params PagoInput[] pagos)
        {
            // The general discount is zero and the change amount is thrown away.
            return S.Ventas.RegistrarVenta(lineas, pagos, 0m, Admin.Id, CajaAbierta().Id, out _);
        }
    }
}
