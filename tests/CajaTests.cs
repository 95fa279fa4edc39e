/*
 * Cash-box checks: opening with a float, cash entries and exits, sales tied to a user's open box,
 * cancellations that refund and restock, the end-of-shift cut with expected cash and difference,
 * lists of open boxes and cuts, and password change with session sign-out. Each test signs in a
 * freshly created user from NuevoCajero, so the box it opens is the only one that user holds.
 * Sales go straight through RegistrarVenta so they are attached to that user and box.
 */
using System;
using System.Linq;
using RenveRen.Core.Dtos;
using RenveRen.Core.Enums;
using RenveRen.Core.Models;
using RenveRen.Services;
using Xunit;

namespace RenveRen.Tests
{
    public class CajaTests
    {
        private static Tienda T => Tienda.Instancia;

        /// <summary>
        /// Creates a user with a unique login, then logs in with the same password and returns the
        /// Usuario from Login, so callers get the id the store assigned.
        /// </summary>
        private static Usuario NuevoCajero(string clave = "Clave2026")
        {
            string usuario = "caja" + Tienda.NuevoCodigo();
            T.S.Usuarios.Crear(new Usuario { Nombre = "Cajero " + usuario, NombreUsuario = usuario, RolId = 3, Activo = true }, clave, null, T.Admin.Id);
            return T.S.Auth.Login(usuario, clave);
        }

        /// <summary>
        /// Records the sale against the given user and open box instead of going through
        /// Tienda.Vender; the 0m argument and the discarded out value are passed as they stand.
        /// </summary>
        private static Venta Vender(Usuario u, CajaSesion caja, Producto p, decimal cantidad, params PagoInput[] pagos)
            => T.S.Ventas.RegistrarVenta(new[] { Tienda.Linea(p, cantidad) }, pagos, 0m, u.Id, caja.Id, out _);

        [Fact]
        public void ConsultarTicketReimprimeYCancelaConReembolsoYReintegro()
        {
            var u = NuevoCajero(); var caja = T.S.Caja.AbrirCaja(u.Id, 100m);
            var p = T.NuevoProducto(precio: 20m, existencia: 10m);
            var v = Vender(u, caja, p, 3m, new PagoInput(MetodoPago.Efectivo, 100m));
            // The sale is found again through today's ticket list by its folio, so the lookup path
            // is tested and not only the returned id.
            var t = T.S.Ventas.ListarTickets(DateTime.Today, DateTime.Today).Single(x => x.Folio == v.Folio);
            var leida = T.S.Ventas.ObtenerPorId(t.Id);
            Assert.Contains(v.Folio, T.S.Ventas.VistaPreviaTicket(T.S.Ventas.ConstruirTicket(leida, leida.UsuarioNombre, leida.Total, 0m)));
            // A motive of only spaces counts as missing.
            Assert.Equal("El motivo de cancelación es obligatorio.",
                Assert.Throws<VentaException>(() => T.S.Ventas.Cancelar(v.Id, u.Id, "  ", true, caja.Id)).Message);

            var r = T.S.Ventas.Cancelar(v.Id, u.Id, "Cliente se arrepintió", true, caja.Id);
            // The cash refund is 60, the sale total of 3 × 20, not the 100 handed over.
            Assert.Equal(60m, r.Efectivo);
            // Stock goes back from 7 to 10.
            Assert.Equal(10m, T.S.Productos.ObtenerPorId(p.Id).Existencia);
            Assert.Equal("cancelada", T.S.Ventas.ObtenerPorId(v.Id).Estado);
            // The refund is written to the box as a "salida" movement of 60.
            Assert.Contains(T.S.Caja.ListarMovimientos(caja.Id), m => m.Tipo == "salida" && m.Monto == 60m);
            Assert.Equal("La venta ya estaba cancelada.",
                Assert.Throws<InvalidOperationException>(() => T.S.Ventas.Cancelar(v.Id, u.Id, "otra vez", true, caja.Id)).Message);
        }

        [Fact]
        public void DevolucionSinReintegroReembolsaTarjetaYExigeCajaParaEfectivo()
        {
            var u = NuevoCajero(); var caja = T.S.Caja.AbrirCaja(u.Id, 0m);
            var p = T.NuevoProducto(precio: 15m, existencia: 10m);
            var tarjeta = Vender(u, caja, p, 2m, new PagoInput(MetodoPago.Tarjeta, 30m));
            var efectivo = Vender(u, caja, p, 1m, new PagoInput(MetodoPago.Efectivo, 15m));

            // The card sale is cancelled with false and no box: its 30 comes back as a card refund
            // and no cash leaves any box.
            var r = T.S.Ventas.Cancelar(tarjeta.Id, u.Id, "Devolución", false, null);
            Assert.Equal(30m, r.Tarjeta);
            Assert.Equal(0m, r.Efectivo);
            // 10 − 2 − 1 = 7 before the cancellation, and it stays 7, so with false the two units
            // are not put back in stock.
            Assert.Equal(7m, T.S.Productos.ObtenerPorId(p.Id).Existencia);
            Assert.DoesNotContain(T.S.Caja.ListarMovimientos(caja.Id), m => m.Tipo == "salida");

            Assert.Equal("Abra su caja antes de devolver el efectivo de esta venta.",
                Assert.Throws<InvalidOperationException>(() => T.S.Ventas.Cancelar(efectivo.Id, u.Id, "Devolución", true, null)).Message);
            Assert.Equal("completada", T.S.Ventas.ObtenerPorId(efectivo.Id).Estado);
        }

        [Fact]
        public void NotificacionesListanProductosQueBajanDelMinimo()
        {
            var p = T.NuevoProducto(precio: 10m, existencia: 3m);
            // At 3 units the product is not listed; after selling 2 it drops to 1 and is.
            Assert.DoesNotContain(T.S.Productos.ListarBajoStock(), x => x.Id == p.Id);
            T.Vender(new[] { Tienda.Linea(p, 2m) }, new PagoInput(MetodoPago.Efectivo, 20m));
            Assert.Contains(T.S.Productos.ListarBajoStock(), x => x.Id == p.Id);
        }

        [Fact]
        public void AperturaConFondoYMovimientosDeEfectivo()
        {
            var u = NuevoCajero();
            // A negative float is rejected before any box is opened.
            Assert.Equal("El monto inicial no puede ser negativo.", Assert.Throws<ArgumentException>(() => T.S.Caja.AbrirCaja(u.Id, -1m)).Message);
            var caja = T.S.Caja.AbrirCaja(u.Id, 300m);
            Assert.Equal(300m, T.S.Caja.ObtenerAbiertaDeUsuario(u.Id).MontoInicial);
            // A user may hold only one open box at a time.
            Assert.Equal("Usted ya tiene una caja abierta.", Assert.Throws<InvalidOperationException>(() => T.S.Caja.AbrirCaja(u.Id, 10m)).Message);

            T.S.Caja.RegistrarEntrada(caja.Id, 100m, "Cambio", u.Id);
            // The motive is given with surrounding spaces; the movement list below shows it stored
            // trimmed.
            T.S.Caja.RegistrarSalida(caja.Id, 40m, " Pago de garrafones ", u.Id);
            Assert.Equal("El monto debe ser mayor a cero.", Assert.Throws<ArgumentException>(() => T.S.Caja.RegistrarEntrada(caja.Id, 0m, "x", u.Id)).Message);
            Assert.Equal("El motivo es obligatorio.", Assert.Throws<ArgumentException>(() => T.S.Caja.RegistrarSalida(caja.Id, 5m, " ", u.Id)).Message);
            // Another user, here the admin, can't record movements on this user's box.
            Assert.Throws<InvalidOperationException>(() => T.S.Caja.RegistrarEntrada(caja.Id, 5m, "Ajeno", T.Admin.Id));
            var movs = T.S.Caja.ListarMovimientos(caja.Id);
            // Opening is itself recorded as the first movement, and the rejected calls above left
            // no rows.
            Assert.Equal(new[] { "apertura", "entrada", "salida" }, movs.Select(m => m.Tipo));
            Assert.Equal("Pago de garrafones", movs[2].Motivo);
        }

        [Fact]
        public void CorteCalculaEsperadoDiferenciaYCierraLaCaja()
        {
            var u = NuevoCajero(); var caja = T.S.Caja.AbrirCaja(u.Id, 200m);
            var p = T.NuevoProducto(precio: 40m, existencia: 20m);
            // 2 × 40 = 80 paid with 30 on card and 100 in cash, so 50 in cash stays for this sale.
            Vender(u, caja, p, 2m, new PagoInput(MetodoPago.Tarjeta, 30m), new PagoInput(MetodoPago.Efectivo, 100m));
            var cancelada = Vender(u, caja, p, 1m, new PagoInput(MetodoPago.Efectivo, 40m));
            T.S.Ventas.Cancelar(cancelada.Id, u.Id, "Error", true, caja.Id);
            T.S.Caja.RegistrarEntrada(caja.Id, 20m, "Cambio", u.Id);
            T.S.Caja.RegistrarSalida(caja.Id, 10m, "Hielo", u.Id);

            var r = T.S.Caja.CalcularResumen(caja.Id);
            // The cancelled sale is left out of the count and of the 80 total; the 90 in cash fits
            // the 50 of the first sale plus the 40 of the cancelled one.
            Assert.Equal((1, 80m, 90m, 30m), (r.NumeroVentas, r.TotalVentas, r.TotalEfectivo, r.TotalTarjeta));
            // 200 float + 90 cash + 20 entry − 40 refund − 10 exit = 260.
            Assert.Equal(260m, r.EfectivoEsperado);
            Assert.Equal("El efectivo contado no puede ser negativo.", Assert.Throws<ArgumentException>(() => T.S.Caja.CerrarCaja(caja.Id, -1m, u.Id)).Message);
            var corte = T.S.Caja.CerrarCaja(caja.Id, 250m, u.Id);
            // The difference is counted minus expected: 250 − 260 = −10.
            Assert.Equal(-10m, corte.Diferencia);
            Assert.Null(T.S.Caja.ObtenerAbiertaDeUsuario(u.Id));
            // A closed box can't be closed again.
            Assert.Throws<InvalidOperationException>(() => T.S.Caja.CerrarCaja(caja.Id, 250m, u.Id));
        }

        [Fact]
        public void TurnosListanCortesDelDiaYCajasAbiertas()
        {
            var u = NuevoCajero(); var caja = T.S.Caja.AbrirCaja(u.Id, 150m);
            Assert.Contains(T.S.Caja.ListarAbiertas(), c => c.Id == caja.Id && c.UsuarioNombre == u.Nombre);
            var corte = T.S.Caja.CerrarCaja(caja.Id, 150m, u.Id);
            var fila = T.S.Caja.ListarCortes(DateTime.Today, DateTime.Today).Single(c => c.Id == corte.Id);
            // Nothing moved in this box, so expected cash equals the 150 float and the difference
            // is zero.
            Assert.Equal((u.Nombre, 150m, 150m, 0m), (fila.UsuarioNombre, fila.MontoInicial, fila.EfectivoEsperado, fila.Diferencia));
            Assert.DoesNotContain(T.S.Caja.ListarAbiertas(), c => c.Id == caja.Id);
            // A range that ends yesterday leaves out today's cut.
            Assert.DoesNotContain(T.S.Caja.ListarCortes(DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-1)), c => c.Id == corte.Id);
        }

        [Fact]
        public void CambioDePasswordInicialYCierreDeSesionVuelveAlLogin()
        {
            // The admin's initial password still works here and marks the account as needing a new
            // one.
            Assert.True(T.S.Auth.Login("admin", "admin123").RequiereCambioPassword);
            // The initial password is refused in any letter case.
            Assert.Equal("Elija una contraseña diferente a la contraseña inicial.", Assert.Throws<ArgumentException>(() => AuthService.ValidarPasswordNueva("ADMIN123")).Message);
            Assert.Equal("La contraseña debe tener al menos 8 caracteres.", Assert.Throws<ArgumentException>(() => T.S.Auth.CambiarPassword(T.Admin.Id, "corta")).Message);

            var u = NuevoCajero("Inicial2026");
            T.S.Auth.CambiarPassword(u.Id, "Nueva2026x");
            Assert.Null(T.S.Auth.Login(u.NombreUsuario, "Inicial2026"));
            // A separate AppSession, so the shared store's session is left untouched.
            var otra = new AppSession();
            // The box is opened before this login, so opening does not depend on a session.
            var caja = T.S.Caja.AbrirCaja(u.Id, 50m);
            var entra = T.S.Auth.Login(u.NombreUsuario, "Nueva2026x");
            Assert.False(entra.RequiereCambioPassword);
            otra.Iniciar(entra, T.S.Auth.ObtenerPermisos(entra.Id));
            // The session's box is taken from the user's open box in the database.
            otra.CajaActual = T.S.Caja.ObtenerAbiertaDeUsuario(entra.Id);
            Assert.Equal(caja.Id, otra.CajaActual.Id);
            otra.Cerrar();
            Assert.False(otra.Autenticado);
            Assert.Null(otra.CajaActual);
            // Cerrar only clears the session; the box stays open in the database.
            Assert.NotNull(T.S.Caja.ObtenerAbiertaDeUsuario(u.Id));
        }
    }
}
