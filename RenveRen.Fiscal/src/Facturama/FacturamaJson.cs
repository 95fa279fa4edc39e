/*
 * Converts between objects and JSON bytes using DataContractJsonSerializer. A new serializer is
 * built for each call, and it writes dictionaries as plain JSON objects. Deserializar throws a
 * SerializationException for null or empty input before it tries to parse.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace RenveRen.Fiscal.Facturama
{
    internal static class FacturamaJson
    {
        public static byte[] Serializar<T>(T valor)
        {
            DataContractJsonSerializer serializador = CrearSerializador(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializador.WriteObject(stream, valor);
                return stream.ToArray();
            }
        }

        public static T Deserializar<T>(byte[] contenido)
        {
            if (contenido == null || contenido.Length == 0)
            {
                throw new SerializationException("Facturama devolvió una respuesta vacía.");
            }

            DataContractJsonSerializer serializador = CrearSerializador(typeof(T));
            using (var stream = new MemoryStream(contenido, false))
            {
                return (T)serializador.ReadObject(stream);
            }
        }

        /// <summary>
        /// With UseSimpleDictionaryFormat, a dictionary is written as {"key": value} rather than as
        /// an array of Key/Value entries, and it is read back the same way.
        /// </summary>
        private static DataContractJsonSerializer CrearSerializador(Type tipo)
        {
            var settings = new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true
            };
            return new DataContractJsonSerializer(tipo, settings);
        }
    }
}
