/*
 * Keeps per-user cash drawer sessions through ICajaRepository, adding the checks the repository is
 * not given: non-negative opening and counted cash, one open session per user, and positive
 * movements with a reason. A session is opened with AbrirCaja, receives entries and exits through
 * RegistrarMovimiento, is summarized by CalcularResumen and closed by CerrarCaja, which returns
 * the cut.
 */
using System;
using System.Collections.Generic;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;
using RenveRen.Core.Dtos;

namespace RenveRen.Services
{
    /// <summary>
    /// Caja como sesión por usuario: varios cajeros con caja abierta a la vez,
    /// cada uno su fondo y su corte; la caja es de la sesión, no de "el sistema".
    /// </summary>
    public class CajaService
    {
        private readonly ICajaRepository _caja;

        public CajaService(ICajaRepository caja)
        {
            _caja = caja;
        }

        public CajaSesion ObtenerAbierta() => _caja.ObtenerAbierta();

        public CajaSesion ObtenerAbiertaDeUsuario(int usuarioId) => _caja.ObtenerAbiertaPorUsuario(usuarioId);

        public List<CajaSesion> ListarAbiertas() => _caja.ListarAbiertas();

        /// <summary>Abre una caja para el usuario; falla si ya tiene una abierta.</summary>
        public CajaSesion AbrirCaja(int usuarioId, decimal montoInicial)
        {
            // Zero is allowed, so a drawer can open with no float.
            if (montoInicial < 0) throw new ArgumentException("El monto inicial no puede ser negativo.");

            if (_caja.ObtenerAbiertaPorUsuario(usuarioId) != null)
                throw new InvalidOperationException("Usted ya tiene una caja abierta.");

            // The session is read back by its new id so the caller gets what the repository
            // stored.
            int id = _caja.AbrirCaja(usuarioId, montoInicial);
            return _caja.ObtenerPorId(id);
        }

        public void RegistrarEntrada(int cajaSesionId, decimal monto, string motivo, int usuarioId)
        {
            RegistrarMovimiento(cajaSesionId, "entrada", monto, motivo, usuarioId);
        }

        public void RegistrarSalida(int cajaSesionId, decimal monto, string motivo, int usuarioId)
        {
            RegistrarMovimiento(cajaSesionId, "salida", monto, motivo, usuarioId);
        }

        private void RegistrarMovimiento(int cajaSesionId, string tipo, decimal monto, string motivo, int usuarioId)
        {
            // Zero and negative amounts are rejected; the direction comes from the tipo text, so
            // Monto is always positive.
            if (monto <= 0) throw new ArgumentException("El monto debe ser mayor a cero.");
            if (string.IsNullOrWhiteSpace(motivo)) throw new ArgumentException("El motivo es obligatorio.");

            // The reason is stored trimmed and the date uses local time.
            _caja.RegistrarMovimiento(new MovimientoCaja
            {
                CajaSesionId = cajaSesionId,
                Tipo = tipo,
                Monto = monto,
                Motivo = motivo.Trim(),
                UsuarioId = usuarioId,
                Fecha = DateTime.Now
            });
        }

        public List<MovimientoCaja> ListarMovimientos(int cajaSesionId)
        {
            return _caja.ListarMovimientos(cajaSesionId);
        }

        public ResumenCorte CalcularResumen(int cajaSesionId)
        {
            return _caja.CalcularResumen(cajaSesionId);
        }

        public CorteCaja CerrarCaja(int cajaSesionId, decimal efectivoReal, int usuarioId)
        {
            // Zero is allowed for an empty drawer.
            if (efectivoReal < 0) throw new ArgumentException("El efectivo contado no puede ser negativo.");
            return _caja.CerrarCaja(cajaSesionId, efectivoReal, usuarioId);
        }

        /// <summary>
        /// Widens to whole days: desde at 15:30 on day 5 and hasta on day 7 become 00:00 of day 5
        /// up to 23:59:59.9999999 of day 7.
        /// </summary>
        public List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta)
            => _caja.ListarCortes(desde.Date, hasta.Date.AddDays(1).AddTicks(-1));
    }
}
