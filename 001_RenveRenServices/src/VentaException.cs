using System;
using RenveRen.Core.Entrenamiento;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;
using RenveRen.Fiscal;
using RenveRen.Fiscal.Cfdi33;
using RenveRen.Fiscal.Cfdi40;
using RenveRen.Fiscal.Security;
using RenveRen.Fiscal.Timbrado;
using RenveRen.Fiscal.XmlSig;
using RenveRen.Services.Entrenamiento;
using RenveRen.Services.Security;

namespace RenveRen.Services
{
    /// <summary>
    /// Sale errors carry only a message; there is no constructor taking an inner exception.
    /// </summary>
    public class VentaException : Exception
    {
        public VentaException(string mensaje) : base(mensaje) { }
    }
}
