/*
 * Describes a provider's fiscal profile: tax ID, fiscal name, regime, issuing postal code and the
 * TieneCsd flag; every member is always serialized, nulls included.
 */
using System.Runtime.Serialization;

namespace RenveRen.Fiscal.Contratos
{
    [DataContract]
    public sealed class PerfilFiscalProveedor
    {
        [DataMember(Order = 1)]
        public string Rfc { get; set; }

        [DataMember(Order = 2)]
        public string NombreFiscal { get; set; }

        [DataMember(Order = 3)]
        public string RegimenFiscal { get; set; }

        [DataMember(Order = 4)]
        public string CodigoPostalExpedicion { get; set; }

        [DataMember(Order = 5)]
        public bool TieneCsd { get; set; }
    }
}
