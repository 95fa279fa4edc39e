/*
 * Contract for string key-value settings, read singly or all at once and saved singly or in
 * batches. ConfigKeys holds the key names.
 */
using System.Collections.Generic;

namespace RenveRen.Core.Interfaces
{
    public interface IConfiguracionRepository
    {
        string Obtener(string clave);
        Dictionary<string, string> ObtenerTodos();
        void Guardar(string clave, string valor);
        void GuardarVarios(IDictionary<string, string> valores);
    }
}
