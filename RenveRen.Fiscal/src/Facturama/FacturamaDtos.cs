/*
 * Plain data-contract types that carry invoice data to and from the Facturama service: one request
 * graph for issuing a CFDI (header, receiver, line items with their taxes, optional global
 * information and related CFDIs) and several response shapes for issued CFDIs, tax entities,
 * downloaded files, cancellations, mail sends and errors. The request types fix wire names and
 * element order with Order values, while the response types only map names, since they are read
 * rather than written. Every type is internal and sealed, so it is visible only inside this
 * assembly and carries no behaviour of its own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RenveRen.Fiscal.Facturama
{
    /// <summary>
    /// Root of the issue request. Members marked EmitDefaultValue = false are left out of the
    /// payload when null. All other members are always written, so an unset string or list goes out
    /// as null and an unset number goes out as 0.
    /// </summary>
    [DataContract]
    internal sealed class FacturamaEmisionRequest
    {
        /// <summary>
        /// An int with no EmitDefaultValue setting, so a value of 0 is still sent rather than
        /// omitted.
        /// </summary>
        [DataMember(Name = "NameId", Order = 1)]
        public int NameId { get; set; }

        [DataMember(Name = "Date", Order = 2, EmitDefaultValue = false)]
        public string Date { get; set; }

        [DataMember(Name = "Serie", Order = 3, EmitDefaultValue = false)]
        public string Serie { get; set; }

        /// <summary>
        /// Nullable so the rate can be omitted entirely. A null value drops the member, but an
        /// explicit 0 is still written because only null counts as the default here.
        /// </summary>
        [DataMember(Name = "CurrencyExchangeRate", Order = 4, EmitDefaultValue = false)]
        public decimal? CurrencyExchangeRate { get; set; }

        [DataMember(Name = "Currency", Order = 5)]
        public string Currency { get; set; }

        /// <summary>
        /// Always written. Leaving it unset sends 0 instead of omitting the member.
        /// </summary>
        [DataMember(Name = "Decimals", Order = 6)]
        public int Decimals { get; set; }

        [DataMember(Name = "ExpeditionPlace", Order = 7)]
        public string ExpeditionPlace { get; set; }

        [DataMember(Name = "Exportation", Order = 8)]
        public string Exportation { get; set; }

        [DataMember(Name = "PaymentConditions", Order = 9, EmitDefaultValue = false)]
        public string PaymentConditions { get; set; }

        /// <summary>
        /// Optional block that disappears from the payload when null. When set, all three of its
        /// members are written, including a Year of 0.
        /// </summary>
        [DataMember(Name = "GlobalInformation", Order = 10, EmitDefaultValue = false)]
        public FacturamaGlobalInformation GlobalInformation { get; set; }

        /// <summary>
        /// Omitted when null. When present, Type and the Cfdis list are both written, and an unset
        /// list is sent as null.
        /// </summary>
        [DataMember(Name = "Relations", Order = 11, EmitDefaultValue = false)]
        public FacturamaRelations Relations { get; set; }

        [DataMember(Name = "IdCfdi", Order = 12, EmitDefaultValue = false)]
        public string IdCfdi { get; set; }

        [DataMember(Name = "Folio", Order = 13, EmitDefaultValue = false)]
        public string Folio { get; set; }

        [DataMember(Name = "CfdiType", Order = 14)]
        public string CfdiType { get; set; }

        [DataMember(Name = "PaymentForm", Order = 15)]
        public string PaymentForm { get; set; }

        [DataMember(Name = "PaymentMethod", Order = 16)]
        public string PaymentMethod { get; set; }

        /// <summary>
        /// Required parts of the request. Receiver and Items are written even when null because
        /// they lack EmitDefaultValue = false.
        /// </summary>
        [DataMember(Name = "Receiver", Order = 17)]
        public FacturamaReceiver Receiver { get; set; }

        [DataMember(Name = "Items", Order = 18)]
        public List<FacturamaItem> Items { get; set; }

        [DataMember(Name = "Observations", Order = 19, EmitDefaultValue = false)]
        public string Observations { get; set; }

        [DataMember(Name = "OrderNumber", Order = 20, EmitDefaultValue = false)]
        public string OrderNumber { get; set; }
    }

    /// <summary>
    /// Nested value for GlobalInformation. Its members carry their own Order values, which apply
    /// within this object only.
    /// </summary>
    [DataContract]
    internal sealed class FacturamaGlobalInformation
    {
        [DataMember(Name = "Periodicity", Order = 1)]
        public string Periodicity { get; set; }

        [DataMember(Name = "Months", Order = 2)]
        public string Months { get; set; }

        [DataMember(Name = "Year", Order = 3)]
        public int Year { get; set; }
    }

    /// <summary>
    /// Receiver block. Its first five members are always written. TaxResidence and
    /// TaxRegistrationNumber are dropped when null, so a domestic receiver can leave them unset.
    /// </summary>
    [DataContract]
    internal sealed class FacturamaReceiver
    {
        [DataMember(Name = "Rfc", Order = 1)]
        public string Rfc { get; set; }

        [DataMember(Name = "Name", Order = 2)]
        public string Name { get; set; }

        [DataMember(Name = "CfdiUse", Order = 3)]
        public string CfdiUse { get; set; }

        [DataMember(Name = "FiscalRegime", Order = 4)]
        public string FiscalRegime { get; set; }

        [DataMember(Name = "TaxZipCode", Order = 5)]
        public string TaxZipCode { get; set; }

        [DataMember(Name = "TaxResidence", Order = 6, EmitDefaultValue = false)]
        public string TaxResidence { get; set; }

        [DataMember(Name = "TaxRegistrationNumber", Order = 7, EmitDefaultValue = false)]
        public string TaxRegistrationNumber { get; set; }
    }

    /// <summary>
    /// One invoice line. Every member except IdentificationNumber is always written. The serializer
    /// copies the amounts exactly as set and does not compute or check Subtotal, Discount or Total
    /// against UnitPrice and Quantity.
    /// </summary>
    [DataContract]
    internal sealed class FacturamaItem
    {
        [DataMember(Name = "ProductCode", Order = 1)]
        public string ProductCode { get; set; }

        [DataMember(Name = "IdentificationNumber", Order = 2, EmitDefaultValue = false)]
        public string IdentificationNumber { get; set; }

        [DataMember(Name = "Description", Order = 3)]
        public string Description { get; set; }

        [DataMember(Name = "Unit", Order = 4)]
        public string Unit { get; set; }

        [DataMember(Name = "UnitCode", Order = 5)]
        public string UnitCode { get; set; }

        [DataMember(Name = "UnitPrice", Order = 6)]
        public decimal UnitPrice { get; set; }

        [DataMember(Name = "Quantity", Order = 7)]
        public decimal Quantity { get; set; }

        [DataMember(Name = "Subtotal", Order = 8)]
        public decimal Subtotal { get; set; }

        /// <summary>
        /// Sent as 0 when no discount applies, never omitted.
        /// </summary>
        [DataMember(Name = "Discount", Order = 9)]
        public decimal Discount { get; set; }

        [DataMember(Name = "TaxObject", Order = 10)]
        public string TaxObject { get; set; }

        /// <summary>
        /// Taxes for this line. A null list is written as null, and an empty list is written as an
        /// empty array.
        /// </summary>
        [DataMember(Name = "Taxes", Order = 11)]
        public List<FacturamaTax> Taxes { get; set; }

        [DataMember(Name = "Total", Order = 12)]
        public decimal Total { get; set; }
    }

    /// <summary>
    /// Single tax entry on an item. Its amounts and flags are copied verbatim into the payload, and
    /// nothing here relates Total to Base and Rate.
    /// </summary>
    [DataContract]
    internal sealed class FacturamaTax
    {
        [DataMember(Name = "Total", Order = 1)]
        public decimal Total { get; set; }

        [DataMember(Name = "Name", Order = 2)]
        public string Name { get; set; }

        [DataMember(Name = "Base", Order = 3)]
        public decimal Base { get; set; }

        [DataMember(Name = "Rate", Order = 4)]
        public decimal Rate { get; set; }

        /// <summary>
        /// The three flags are plain bools, so an unset flag is sent as false rather than left out.
        /// </summary>
        [DataMember(Name = "IsRetention", Order = 5)]
        public bool IsRetention { get; set; }

        [DataMember(Name = "IsQuota", Order = 6)]
        public bool IsQuota { get; set; }

        [DataMember(Name = "IsFederalTax", Order = 7)]
        public bool IsFederalTax { get; set; }
    }

    /// <summary>
    /// Related-CFDI block. Each related document is identified only by its Uuid string.
    /// </summary>
    [DataContract]
    internal sealed class FacturamaRelations
    {
        [DataMember(Name = "Type", Order = 1)]
        public string Type { get; set; }

        [DataMember(Name = "Cfdis", Order = 2)]
        public List<FacturamaRelatedCfdi> Cfdis { get; set; }
    }

    [DataContract]
    internal sealed class FacturamaRelatedCfdi
    {
        [DataMember(Name = "Uuid", Order = 1)]
        public string Uuid { get; set; }
    }

    /// <summary>
    /// Response for an issued CFDI. Members have no Order, so field order in the incoming data does
    /// not matter. Any member absent from the data keeps its type default: null for strings and
    /// objects, 0 for decimals.
    /// </summary>
    [DataContract]
    internal sealed class FacturamaCfdiResponse
    {
        [DataMember(Name = "Id")]
        public string Id { get; set; }

        [DataMember(Name = "Uuid")]
        public string Uuid { get; set; }

        [DataMember(Name = "CfdiType")]
        public string CfdiType { get; set; }

        [DataMember(Name = "Status")]
        public string Status { get; set; }

        /// <summary>
        /// Nullable, so a response without IsActive reads as null and can be told apart from an
        /// explicit false.
        /// </summary>
        [DataMember(Name = "IsActive")]
        public bool? IsActive { get; set; }

        [DataMember(Name = "Serie")]
        public string Serie { get; set; }

        [DataMember(Name = "Folio")]
        public string Folio { get; set; }

        [DataMember(Name = "OrderNumber")]
        public string OrderNumber { get; set; }

        [DataMember(Name = "Date")]
        public string Date { get; set; }

        /// <summary>
        /// Non-nullable amounts read as 0 when missing, so a 0 here does not prove the service sent
        /// 0.
        /// </summary>
        [DataMember(Name = "Subtotal")]
        public decimal Subtotal { get; set; }

        [DataMember(Name = "Discount")]
        public decimal Discount { get; set; }

        [DataMember(Name = "Total")]
        public decimal Total { get; set; }

        [DataMember(Name = "Issuer")]
        public FacturamaEntityResponse Issuer { get; set; }

        [DataMember(Name = "Receiver")]
        public FacturamaEntityResponse Receiver { get; set; }

        [DataMember(Name = "Rfc")]
        public string Rfc { get; set; }

        [DataMember(Name = "TaxName")]
        public string TaxName { get; set; }

        /// <summary>
        /// The stamp details sit two levels down, under Complement.TaxStamp, and either level can
        /// be null if the response omits it.
        /// </summary>
        [DataMember(Name = "Complement")]
        public FacturamaComplementResponse Complement { get; set; }
    }

    [DataContract]
    internal sealed class FacturamaEntityResponse
    {
        [DataMember(Name = "Rfc")]
        public string Rfc { get; set; }

        [DataMember(Name = "Name")]
        public string Name { get; set; }

        [DataMember(Name = "TaxName")]
        public string TaxName { get; set; }
    }

    /// <summary>
    /// Tax-entity response. Both address members use FacturamaAddressResponse, which only keeps
    /// ZipCode, so any other address fields in the data are ignored.
    /// </summary>
    [DataContract]
    internal sealed class FacturamaTaxEntityResponse
    {
        [DataMember(Name = "FiscalRegime")]
        public string FiscalRegime { get; set; }

        [DataMember(Name = "Rfc")]
        public string Rfc { get; set; }

        [DataMember(Name = "TaxName")]
        public string TaxName { get; set; }

        [DataMember(Name = "TaxAddress")]
        public FacturamaAddressResponse TaxAddress { get; set; }

        [DataMember(Name = "IssuedIn")]
        public FacturamaAddressResponse IssuedIn { get; set; }

        [DataMember(Name = "Csd")]
        public FacturamaCsdResponse Csd { get; set; }
    }

    [DataContract]
    internal sealed class FacturamaAddressResponse
    {
        [DataMember(Name = "ZipCode")]
        public string ZipCode { get; set; }
    }

    /// <summary>
    /// Both members are mapped as plain strings, and no decoding is done in this type.
    /// </summary>
    [DataContract]
    internal sealed class FacturamaCsdResponse
    {
        [DataMember(Name = "Certificate")]
        public string Certificate { get; set; }

        [DataMember(Name = "PrivateKey")]
        public string PrivateKey { get; set; }
    }

    [DataContract]
    internal sealed class FacturamaComplementResponse
    {
        [DataMember(Name = "TaxStamp")]
        public FacturamaTaxStampResponse TaxStamp { get; set; }
    }

    /// <summary>
    /// Stamp details nested under the complement. Date is kept as the raw string, so any parsing
    /// happens in the caller.
    /// </summary>
    [DataContract]
    internal sealed class FacturamaTaxStampResponse
    {
        [DataMember(Name = "Uuid")]
        public string Uuid { get; set; }

        [DataMember(Name = "Date")]
        public string Date { get; set; }

        [DataMember(Name = "SatCertNumber")]
        public string SatCertNumber { get; set; }

        [DataMember(Name = "RfcProvCertif")]
        public string RfcProvCertif { get; set; }
    }

    /// <summary>
    /// File download response. Content stays a string exactly as received, and ContentEncoding
    /// describes how it has to be read.
    /// </summary>
    [DataContract]
    internal sealed class FacturamaFileResponse
    {
        [DataMember(Name = "ContentEncoding")]
        public string ContentEncoding { get; set; }

        [DataMember(Name = "ContentType")]
        public string ContentType { get; set; }

        /// <summary>
        /// A long, which reads as 0 when the member is missing.
        /// </summary>
        [DataMember(Name = "ContentLength")]
        public long ContentLength { get; set; }

        [DataMember(Name = "Content")]
        public string Content { get; set; }
    }

    /// <summary>
    /// Cancellation result. All dates are kept as unparsed strings, and the acknowledgment is held
    /// as a single string.
    /// </summary>
    [DataContract]
    internal sealed class FacturamaCancellationResponse
    {
        [DataMember(Name = "Status")]
        public string Status { get; set; }

        [DataMember(Name = "Uuid")]
        public string Uuid { get; set; }

        [DataMember(Name = "RequestDate")]
        public string RequestDate { get; set; }

        [DataMember(Name = "ResponseDate")]
        public string ResponseDate { get; set; }

        [DataMember(Name = "ExpirationDate")]
        public string ExpirationDate { get; set; }

        /// <summary>
        /// The name indicates Base64 text, but the value is stored as received and nothing in this
        /// type decodes it.
        /// </summary>
        [DataMember(Name = "AcuseXmlBase64")]
        public string AcuseXmlBase64 { get; set; }
    }

    /// <summary>
    /// Mail-send result. Its member names differ in case and spelling from the property names.
    /// </summary>
    [DataContract]
    internal sealed class FacturamaMailResponse
    {
        /// <summary>
        /// Bound to the lowercase key "msj". Renaming the property is harmless, but changing Name
        /// would stop the message from binding.
        /// </summary>
        [DataMember(Name = "msj")]
        public string Message { get; set; }

        [DataMember(Name = "success")]
        public bool Success { get; set; }
    }

    /// <summary>
    /// Error body. Any member absent from the data stays null.
    /// </summary>
    [DataContract]
    internal sealed class FacturamaErrorResponse
    {
        [DataMember(Name = "Message")]
        public string Message { get; set; }

        [DataMember(Name = "ExceptionMessage")]
        public string ExceptionMessage { get; set; }

        [DataMember(Name = "ErrorCode")]
        public string ErrorCode { get; set; }

        /// <summary>
        /// Maps each key to an array of strings, one entry per message reported for that key, and
        /// stays null when ModelState is missing.
        /// </summary>
        [DataMember(Name = "ModelState")]
        public Dictionary<string, string[]> ModelState { get; set; }
    }
}
