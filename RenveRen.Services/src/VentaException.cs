/*
 * Exception that carries only a message, with no code or inner exception.
 */
using System;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;
using RenveRen.Fiscal;
using RenveRen.Services.Security;

namespace RenveRen.Services
{
    public class VentaException : Exception
    {
        public VentaException(string mensaje) : base(mensaje) { }
    }
}
