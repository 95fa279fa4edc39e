/*
 * Reads and writes key/value settings in the configuracion table. Reads return one value or every
 * pair, and writes upsert one key or several keys inside one transaction.
 */
using System.Collections.Generic;
using Dapper;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Data.Repositories
{
    public class ConfiguracionRepository : RepositoryBase, IConfiguracionRepository
    {
        public ConfiguracionRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Returns null when no row has that key.
        /// </summary>
        public string Obtener(string clave)
        {
            using (var conn = Open())
                return conn.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = @clave", new { clave });
        }

        public Dictionary<string, string> ObtenerTodos()
        {
            var dict = new Dictionary<string, string>();
            using (var conn = Open())
                foreach (var item in conn.Query<ConfiguracionItem>("SELECT clave, valor FROM configuracion"))
                    dict[item.Clave] = item.Valor;
            return dict;
        }

        public void Guardar(string clave, string valor)
        {
            // SQLite's ON CONFLICT upsert needs a unique constraint on clave. excluded.valor is
            // the value from the attempted insert, so an existing key has its value replaced.
            const string sql = "INSERT INTO configuracion (clave, valor) VALUES (@clave, @valor) " +
                               "ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor";
            using (var conn = Open())
                conn.Execute(sql, new { clave, valor });
        }

        public void GuardarVarios(IDictionary<string, string> valores)
        {
            const string sql = "INSERT INTO configuracion (clave, valor) VALUES (@clave, @valor) " +
                               "ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor";
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                foreach (var kv in valores)
                    conn.Execute(sql, new { clave = kv.Key, valor = kv.Value }, transaction: tx);
                // A single commit makes the batch all-or-nothing. If any upsert throws, none of
                // the keys are saved.
                tx.Commit();
            }
        }
    }
}
