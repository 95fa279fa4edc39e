/*
 * Defines the cancellation reason codes and the request and result contracts for cancelling a
 * fiscal document; the request names the document by provider identifier, and the result returns
 * its UUID, provider status, timing and acknowledgement.
 */
using System;
using System.Runtime.Serialization;

namespace RenveRen.Fiscal.Contratos
{
    public static class MotivosCancelacionFiscal
    {
        public const string ErroresConRelacion = "01";
        public const string ErroresSinRelacion = "02";
        public const string OperacionNoRealizada = "03";
        public const string OperacionNominativaEnGlobal = "04";
    }

    [DataContract]
    public sealed class SolicitudCancelacionFiscal
    {
        [DataMember(Order = 1)]
        public string IdentificadorProveedor { get; set; }

        /// <summary>
        /// A plain string: nothing here checks it against the MotivosCancelacionFiscal codes, so
        /// callers pass one of those constants.
        /// </summary>
        [DataMember(Order = 2)]
        public string Motivo { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public string UuidSustitucion { get; set; }
    }

    [DataContract]
    public sealed class ResultadoCancelacionFiscal
    {
        [DataMember(Order = 1)]
        public string Uuid { get; set; }

        [DataMember(Order = 2)]
        public string EstadoProveedor { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public DateTime? FechaSolicitud { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public DateTime? FechaRespuesta { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public DateTime? FechaExpiracion { get; set; }

        /// <summary>
        /// Raw acknowledgement bytes, omitted from output when null.
        /// </summary>
        [DataMember(Order = 6, EmitDefaultValue = false)]
        public byte[] AcuseXml { get; set; }
    }
}
