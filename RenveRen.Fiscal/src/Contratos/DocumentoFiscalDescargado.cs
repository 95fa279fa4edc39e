/*
 * Holds the bytes of a downloaded fiscal document with its format and, when known, its content
 * type and encoding; those last two are omitted from output when null.
 */
using System.Runtime.Serialization;

namespace RenveRen.Fiscal.Contratos
{
    public enum FormatoDocumentoFiscal
    {
        Xml = 0,
        Pdf = 1,
        Html = 2
    }

    [DataContract]
    public sealed class DocumentoFiscalDescargado
    {
        [DataMember(Order = 1)]
        public FormatoDocumentoFiscal Formato { get; set; }

        [DataMember(Order = 2)]
        public byte[] Contenido { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public string TipoContenido { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public string Codificacion { get; set; }
    }
}
