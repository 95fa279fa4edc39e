/*
 * Defines the result of a fiscal validation: a serializable list of field and message pairs, plus
 * an EsValido flag that is true exactly when that list is empty. It also defines an
 * ArgumentException that carries the whole result. That exception's message joins every error as
 * "Campo: Mensaje", separated by "; ".
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RenveRen.Fiscal.Validacion
{
    [DataContract]
    public sealed class ErrorValidacionFiscal
    {
        public ErrorValidacionFiscal()
        {
        }

        public ErrorValidacionFiscal(string campo, string mensaje)
        {
            Campo = campo;
            Mensaje = mensaje;
        }

        [DataMember(Order = 1)]
        public string Campo { get; set; }

        [DataMember(Order = 2)]
        public string Mensaje { get; set; }
    }

    [DataContract]
    public sealed class ResultadoValidacionFiscal
    {
        public ResultadoValidacionFiscal()
        {
            Errores = new List<ErrorValidacionFiscal>();
        }

        [DataMember(Order = 1)]
        public List<ErrorValidacionFiscal> Errores { get; set; }

        /// <summary>
        /// Computed from Errores and not marked as a data member, so it is not written when the
        /// result is serialized.
        /// </summary>
        public bool EsValido
        {
            get { return Errores.Count == 0; }
        }
    }

    public sealed class ExcepcionValidacionFiscal : ArgumentException
    {
        public ExcepcionValidacionFiscal(ResultadoValidacionFiscal resultado)
            : base(ConstruirMensaje(resultado))
        {
            Resultado = resultado ?? throw new ArgumentNullException("resultado");
        }

        public ResultadoValidacionFiscal Resultado { get; }

        /// <summary>
        /// Runs as the base constructor argument, before the body's null check, so it must accept a
        /// null result itself. The ArgumentNullException then comes from the constructor body.
        /// </summary>
        private static string ConstruirMensaje(ResultadoValidacionFiscal resultado)
        {
            if (resultado == null || resultado.Errores == null || resultado.Errores.Count == 0)
            {
                return "La solicitud fiscal no es válida.";
            }

            return "La solicitud fiscal no es válida: " + string.Join("; ",
                System.Linq.Enumerable.Select(resultado.Errores, e => e.Campo + ": " + e.Mensaje));
        }
    }
}
