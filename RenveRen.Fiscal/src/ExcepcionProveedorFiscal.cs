using System;
using System.Net;

namespace RenveRen.Fiscal
{
    /// <summary>
    /// Excepción tipificada de comunicación con el proveedor fiscal.
    /// </summary>
    public sealed class ExcepcionProveedorFiscal : Exception
    {
        /// <summary>
        /// Every flag defaults to false and both codes to null, so callers pass only what they know
        /// about the failure.
        /// </summary>
        public ExcepcionProveedorFiscal(
            string mensaje,
            HttpStatusCode? codigoHttp = null,
            string codigoProveedor = null,
            bool esTiempoEspera = false,
            bool resultadoIncierto = false,
            Exception innerException = null)
            : base(mensaje, innerException)
        {
            CodigoHttp = codigoHttp;
            CodigoProveedor = codigoProveedor;
            EsTiempoEspera = esTiempoEspera;
            ResultadoIncierto = resultadoIncierto;
        }

        public HttpStatusCode? CodigoHttp { get; }

        public string CodigoProveedor { get; }

        /// <summary>
        /// Set independently of ResultadoIncierto; the constructor never derives one flag from the
        /// other.
        /// </summary>
        public bool EsTiempoEspera { get; }

        /// <summary>
        /// Indica que no se puede afirmar si el proveedor alcanzó a procesar la operación.
        /// </summary>
        public bool ResultadoIncierto { get; }
    }
}
