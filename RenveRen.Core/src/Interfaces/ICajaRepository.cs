/*
 * Contract for cash sessions. A session is opened with a starting amount, which returns an int.
 * Movements are recorded and listed, and a session is summarised into a ResumenCorte and closed
 * with the counted cash into a CorteCaja. Open sessions can be looked up globally, per user or as
 * a list.
 */
using System;
using System.Collections.Generic;
using RenveRen.Core.Dtos;
using RenveRen.Core.Models;

namespace RenveRen.Core.Interfaces
{
    public interface ICajaRepository
    {
        CajaSesion ObtenerAbierta();
        CajaSesion ObtenerAbiertaPorUsuario(int usuarioId);
        List<CajaSesion> ListarAbiertas();
        CajaSesion ObtenerPorId(int id);
        int AbrirCaja(int usuarioId, decimal montoInicial);
        void RegistrarMovimiento(MovimientoCaja movimiento);
        List<MovimientoCaja> ListarMovimientos(int cajaSesionId);
        ResumenCorte CalcularResumen(int cajaSesionId);
        CorteCaja CerrarCaja(int cajaSesionId, decimal efectivoReal, int usuarioId);
        List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta);
    }
}
