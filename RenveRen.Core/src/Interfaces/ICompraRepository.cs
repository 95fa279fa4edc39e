/*
 * Contract for purchases. Registrar returns a Compra and takes an actualizarCosto flag. Purchases
 * are read by id or listed by date range and optional supplier.
 */
using System;
using System.Collections.Generic;
using RenveRen.Core.Models;

namespace RenveRen.Core.Interfaces
{
    public interface ICompraRepository
    {
        Compra Registrar(Compra compra, bool actualizarCosto);
        Compra ObtenerPorId(int id);
        List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId);
    }
}
