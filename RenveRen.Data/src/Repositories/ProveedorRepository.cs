/*
 * Supplier data access, with one disposed connection per call. It lists suppliers (optionally only
 * active ones), finds one by id, inserts a row and returns its new id, overwrites a row, and
 * removes a supplier by clearing its active flag so the row itself stays.
 */
using System.Collections.Generic;
using Dapper;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Data.Repositories
{
    public class ProveedorRepository : RepositoryBase, IProveedorRepository
    {
        public ProveedorRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Proveedor> Listar(bool soloActivos)
        {
            // An empty filter includes inactive suppliers; ordering is by name either way.
            string where = soloActivos ? "WHERE activo = 1 " : "";
            string sql = "SELECT id, nombre, contacto, telefono, direccion, notas, activo "
                       + "FROM proveedores " + where + "ORDER BY nombre";
            using (var conn = Open())
                return conn.Query<Proveedor>(sql).AsList();
        }

        public Proveedor ObtenerPorId(int id)
        {
            // Returns null when no supplier has this id, including deactivated rows, which are
            // still found.
            using (var conn = Open())
                return conn.QueryFirstOrDefault<Proveedor>(
                    "SELECT id, nombre, contacto, telefono, direccion, notas, activo FROM proveedores WHERE id = @id", new { id });
        }

        public int Crear(Proveedor p)
        {
            // The trailing SELECT last_insert_rowid() runs on the same connection, which gives
            // ExecuteScalar the generated id.
            const string sql = "INSERT INTO proveedores (nombre, contacto, telefono, direccion, notas, activo) "
                             + "VALUES (@Nombre, @Contacto, @Telefono, @Direccion, @Notas, @Activo); SELECT last_insert_rowid();";
            // Activo is sent as 1 or 0 to match the integer flag that Listar filters on.
            using (var conn = Open())
                return conn.ExecuteScalar<int>(sql, new { p.Nombre, p.Contacto, p.Telefono, p.Direccion, p.Notas, Activo = p.Activo ? 1 : 0 });
        }

        public void Actualizar(Proveedor p)
        {
            const string sql = "UPDATE proveedores SET nombre = @Nombre, contacto = @Contacto, telefono = @Telefono, "
                             + "direccion = @Direccion, notas = @Notas, activo = @Activo WHERE id = @Id";
            using (var conn = Open())
                conn.Execute(sql, new { p.Nombre, p.Contacto, p.Telefono, p.Direccion, p.Notas, Activo = p.Activo ? 1 : 0, p.Id });
        }

        public void Eliminar(int id)
        {
            // Soft delete: the supplier disappears from Listar(true) but stays visible to
            // Listar(false) and ObtenerPorId.
            using (var conn = Open())
                conn.Execute("UPDATE proveedores SET activo = 0 WHERE id = @id", new { id });
        }
    }
}
