/*
 * Stores product categories with Dapper; deletion only clears the activo flag, so inactive
 * categories stay readable by id and by name.
 */
using System.Collections.Generic;
using Dapper;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Data.Repositories
{
    public class CategoriaRepository : RepositoryBase, ICategoriaRepository
    {
        public CategoriaRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Categoria> Listar(bool soloActivas)
        {
            // The filter text comes only from the boolean, never from caller input, so the
            // concatenation adds no parameters.
            string w = soloActivas ? "WHERE activo = 1 " : "";
            using (var cn = Open())
                return cn.Query<Categoria>("SELECT id, nombre, activo FROM categorias " + w + "ORDER BY nombre").AsList();
        }

        public Categoria ObtenerPorId(int id)
        {
            using (var cn = Open())
                return cn.QueryFirstOrDefault<Categoria>(
                    "SELECT id, nombre, activo FROM categorias WHERE id = @id", new { id });
        }

        public Categoria ObtenerPorNombreIncluyendoInactivas(string nombre)
        {
            // Null, empty or whitespace names return null without touching the database.
            if (string.IsNullOrWhiteSpace(nombre)) return null;
            // COLLATE NOCASE makes the match case-insensitive for ASCII letters only in SQLite,
            // and inactive rows match too.
            using (var cn = Open())
                return cn.QueryFirstOrDefault<Categoria>(
                    "SELECT id, nombre, activo FROM categorias WHERE nombre = @nombre COLLATE NOCASE", new { nombre });
        }

        public int Crear(Categoria categoria)
        {
            // The INSERT and last_insert_rowid run in one command on one connection, so the
            // returned value is the new row's id; Activo is stored as 1 or 0.
            using (var cn = Open())
                return cn.ExecuteScalar<int>(
                    "INSERT INTO categorias (nombre, activo) VALUES (@Nombre, @Activo); SELECT last_insert_rowid();",
                    new { categoria.Nombre, Activo = categoria.Activo ? 1 : 0 });
        }

        public void Actualizar(Categoria categoria)
        {
            using (var cn = Open())
                cn.Execute("UPDATE categorias SET nombre = @Nombre, activo = @Activo WHERE id = @Id",
                    new { categoria.Nombre, Activo = categoria.Activo ? 1 : 0, categoria.Id });
        }

        public void Eliminar(int id)
        {
            // Eliminación lógica para conservar integridad con productos/compras existentes
            using (var cn = Open())
                cn.Execute("UPDATE categorias SET activo = 0 WHERE id = @id", new { id });
        }
    }
}
