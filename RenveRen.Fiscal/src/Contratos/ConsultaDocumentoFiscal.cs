/*
 * Carries the data returned when a fiscal document is looked up, shaped for DataContract
 * serialization with members written in their Order sequence. Optional strings and the nullable
 * date are left out when null, while the three decimal amounts are always written.
 */
using System;
using System.Runtime.Serialization;

namespace RenveRen.Fiscal.Contratos
{
    [DataContract]
    public sealed class ConsultaDocumentoFiscal
    {
        [DataMember(Order = 1)]
        public string IdentificadorProveedor { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string Uuid { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public string EstadoProveedor { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public string TipoComprobante { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public string Serie { get; set; }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public string Folio { get; set; }

        [DataMember(Order = 7, EmitDefaultValue = false)]
        public DateTime? FechaEmision { get; set; }

        [DataMember(Order = 8, EmitDefaultValue = false)]
        public string RfcEmisor { get; set; }

        [DataMember(Order = 9, EmitDefaultValue = false)]
        public string RfcReceptor { get; set; }

        [DataMember(Order = 10)]
        public decimal Subtotal { get; set; }

        [DataMember(Order = 11)]
        public decimal Descuento { get; set; }

        [DataMember(Order = 12)]
        public decimal Total { get; set; }

        [DataMember(Order = 13, EmitDefaultValue = false)]
        public string NumeroOrden { get; set; }

        /// <summary>
        /// Not a DataMember, so it is never serialized; it is recomputed from Uuid on each read,
        /// and a Uuid of only spaces counts as no stamp.
        /// </summary>
        public bool TieneTimbre
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Uuid);
            }
        }
    }
}
