/*
 * Records what an issuance returned: the provider identifier, UUID, series and folio, issue and
 * stamping times, amounts and certificate data. Optional strings and both nullable dates are
 * omitted when null, and amounts are always written.
 */
using System;
using System.Runtime.Serialization;

namespace RenveRen.Fiscal.Contratos
{
    [DataContract]
    public sealed class ResultadoEmisionFiscal
    {
        [DataMember(Order = 1)]
        public string IdentificadorProveedor { get; set; }

        [DataMember(Order = 2)]
        public string Uuid { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public string Serie { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public string Folio { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public DateTime? FechaEmision { get; set; }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public DateTime? FechaTimbrado { get; set; }

        /// <summary>
        /// Decimal amounts are non-nullable, so an unset amount is serialized as 0 rather than left
        /// out.
        /// </summary>
        [DataMember(Order = 7)]
        public decimal Subtotal { get; set; }

        [DataMember(Order = 8)]
        public decimal Descuento { get; set; }

        [DataMember(Order = 9)]
        public decimal Total { get; set; }

        [DataMember(Order = 10, EmitDefaultValue = false)]
        public string NumeroCertificadoSat { get; set; }

        [DataMember(Order = 11, EmitDefaultValue = false)]
        public string RfcProveedorCertificacion { get; set; }
    }
}
