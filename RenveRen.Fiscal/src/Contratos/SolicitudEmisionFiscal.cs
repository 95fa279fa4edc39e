/*
 * Describes everything needed to request a fiscal document: the header fields, an optional
 * related-document link and global-invoice data, the receiver, and a list of line concepts, each
 * with its own taxes. The constructors set default codes and create empty lists, so a new request
 * can be filled in without null checks. Amounts at document and line level are plain fields that
 * the caller fills in; nothing here derives them from the concepts or taxes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RenveRen.Fiscal.Contratos
{
    [DataContract]
    public sealed class SolicitudEmisionFiscal
    {
        /// <summary>
        /// These defaults only apply to objects built with new: DataContractSerializer creates
        /// instances without running constructors, so a deserialized request missing
        /// TipoComprobante, Moneda, Exportacion, MetodoPago or Conceptos gets null, and a missing
        /// Decimales gets 0.
        /// </summary>
        public SolicitudEmisionFiscal()
        {
            TipoComprobante = "I";
            Moneda = "MXN";
            Decimales = 2;
            Exportacion = "01";
            MetodoPago = "PUE";
            Conceptos = new List<ConceptoFiscal>();
        }

        /// <summary>
        /// Omitted when null; the other optional strings, TipoCambio, Relacion and
        /// InformacionGlobal follow the same rule.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string IdentificadorProveedorPrevio { get; set; }

        [DataMember(Order = 2)]
        public string TipoComprobante { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public DateTime? FechaEmisionLocal { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public string Serie { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public string Folio { get; set; }

        [DataMember(Order = 6)]
        public string LugarExpedicion { get; set; }

        [DataMember(Order = 7)]
        public string FormaPago { get; set; }

        [DataMember(Order = 8)]
        public string MetodoPago { get; set; }

        [DataMember(Order = 9)]
        public string Moneda { get; set; }

        /// <summary>
        /// Always serialized, even when 0, unlike the nullable TipoCambio, which is left out when
        /// it has no value.
        /// </summary>
        [DataMember(Order = 10)]
        public int Decimales { get; set; }

        [DataMember(Order = 11, EmitDefaultValue = false)]
        public decimal? TipoCambio { get; set; }

        [DataMember(Order = 12)]
        public string Exportacion { get; set; }

        [DataMember(Order = 13, EmitDefaultValue = false)]
        public string CondicionesPago { get; set; }

        [DataMember(Order = 14, EmitDefaultValue = false)]
        public string Observaciones { get; set; }

        [DataMember(Order = 15, EmitDefaultValue = false)]
        public string NumeroOrden { get; set; }

        [DataMember(Order = 16, EmitDefaultValue = false)]
        public RelacionCfdiFiscal Relacion { get; set; }

        [DataMember(Order = 17, EmitDefaultValue = false)]
        public InformacionGlobalFiscal InformacionGlobal { get; set; }

        [DataMember(Order = 18)]
        public ReceptorFiscal Receptor { get; set; }

        /// <summary>
        /// The setter allows null, and because this member is always serialized, a null list is
        /// written as a nil element rather than skipped.
        /// </summary>
        [DataMember(Order = 19)]
        public List<ConceptoFiscal> Conceptos { get; set; }

        [DataMember(Order = 20)]
        public decimal Subtotal { get; set; }

        [DataMember(Order = 21)]
        public decimal Descuento { get; set; }

        [DataMember(Order = 22)]
        public decimal Total { get; set; }
    }

    [DataContract]
    public sealed class InformacionGlobalFiscal
    {
        [DataMember(Order = 1)]
        public string Periodicidad { get; set; }

        [DataMember(Order = 2)]
        public string Meses { get; set; }

        [DataMember(Order = 3)]
        public int Anio { get; set; }
    }

    [DataContract]
    public sealed class ReceptorFiscal
    {
        [DataMember(Order = 1)]
        public string Rfc { get; set; }

        [DataMember(Order = 2)]
        public string Nombre { get; set; }

        [DataMember(Order = 3)]
        public string UsoCfdi { get; set; }

        [DataMember(Order = 4)]
        public string RegimenFiscal { get; set; }

        [DataMember(Order = 5)]
        public string CodigoPostalFiscal { get; set; }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public string ResidenciaFiscal { get; set; }

        [DataMember(Order = 7, EmitDefaultValue = false)]
        public string RegistroTributario { get; set; }
    }

    [DataContract]
    public sealed class ConceptoFiscal
    {
        /// <summary>
        /// Starts each concept with an empty tax list, and the same constructor-only caveat applies
        /// as for the request.
        /// </summary>
        public ConceptoFiscal()
        {
            Impuestos = new List<ImpuestoFiscal>();
        }

        [DataMember(Order = 1)]
        public decimal Cantidad { get; set; }

        [DataMember(Order = 2)]
        public string ClaveProductoServicio { get; set; }

        [DataMember(Order = 3)]
        public string ClaveUnidad { get; set; }

        [DataMember(Order = 4)]
        public string Unidad { get; set; }

        [DataMember(Order = 5)]
        public string Descripcion { get; set; }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public string NumeroIdentificacion { get; set; }

        [DataMember(Order = 7)]
        public decimal ValorUnitario { get; set; }

        [DataMember(Order = 8)]
        public decimal Subtotal { get; set; }

        [DataMember(Order = 9)]
        public decimal Descuento { get; set; }

        [DataMember(Order = 10)]
        public string ObjetoImpuesto { get; set; }

        [DataMember(Order = 11)]
        public List<ImpuestoFiscal> Impuestos { get; set; }

        /// <summary>
        /// Subtotal, Descuento and Total per concept are set by the caller; nothing here computes
        /// Total from Cantidad, ValorUnitario or the taxes.
        /// </summary>
        [DataMember(Order = 12)]
        public decimal Total { get; set; }
    }

    [DataContract]
    public sealed class ImpuestoFiscal
    {
        [DataMember(Order = 1)]
        public string Nombre { get; set; }

        [DataMember(Order = 2)]
        public decimal Base { get; set; }

        [DataMember(Order = 3)]
        public decimal TasaOCuota { get; set; }

        [DataMember(Order = 4)]
        public decimal Importe { get; set; }

        /// <summary>
        /// EsRetencion and EsCuota are separate flags, and both default to false.
        /// </summary>
        [DataMember(Order = 5)]
        public bool EsRetencion { get; set; }

        [DataMember(Order = 6)]
        public bool EsCuota { get; set; }

        /// <summary>
        /// The initializer makes new taxes federal, but deserialization skips initializers, so
        /// input without this element yields false; since the member is always written, a
        /// serialized value round-trips unchanged.
        /// </summary>
        [DataMember(Order = 7)]
        public bool EsFederal { get; set; } = true;
    }

    [DataContract]
    public sealed class RelacionCfdiFiscal
    {
        /// <summary>
        /// Starts with an empty UUID list, while TipoRelacion stays null until set.
        /// </summary>
        public RelacionCfdiFiscal()
        {
            Uuids = new List<string>();
        }

        [DataMember(Order = 1)]
        public string TipoRelacion { get; set; }

        [DataMember(Order = 2)]
        public List<string> Uuids { get; set; }
    }
}
