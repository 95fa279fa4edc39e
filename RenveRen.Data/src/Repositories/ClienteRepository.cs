/*
 * Reads and writes client records, tax-invoicing fields included, with Dapper mapping columns to
 * properties; Eliminar only sets activo to 0, so deactivated clients remain readable by id.
 */
using System.Collections.Generic;
using Dapper;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Data.Repositories
{
    public class ClienteRepository : RepositoryBase, IClienteRepository
    {
        /// <summary>
        /// Ends in a space so WHERE and ORDER BY text can be appended directly.
        /// </summary>
        private const string SelectBase =
            "SELECT id, nombre, telefono, correo, notas, rfc, nombre_fiscal, regimen_fiscal, " +
            "codigo_postal_fiscal, uso_cfdi_predeterminado, correo_facturacion, activo FROM clientes ";
        public ClienteRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Cliente> Listar(bool soloActivos)
        {
            // Only activo = 1 rows when soloActivos is true; either way the list is sorted by
            // nombre.
            string where = soloActivos ? "WHERE activo = 1 " : "";
            using (var cn = Open())
                return cn.Query<Cliente>(SelectBase + where + "ORDER BY nombre").AsList();
        }

        public Cliente ObtenerPorId(int id)
        {
            // Returns null when no client has that id; inactive clients are returned too.
            using (var cn = Open())
                return cn.QueryFirstOrDefault<Cliente>(
                    "SELECT id, nombre, telefono, correo, notas, rfc, nombre_fiscal, regimen_fiscal, " +
                    "codigo_postal_fiscal, uso_cfdi_predeterminado, correo_facturacion, activo FROM clientes WHERE id = @id", new { id });
        }

        public int Crear(Cliente x)
        {
            // Returns the id from last_insert_rowid, read in the same command; Activo is written
            // as 1 or 0 to match the activo = 1 filter in Listar.
            using (var cn = Open())
                return cn.ExecuteScalar<int>(
                    "INSERT INTO clientes (nombre, telefono, correo, notas, rfc, nombre_fiscal, regimen_fiscal, " +
                    "codigo_postal_fiscal, uso_cfdi_predeterminado, correo_facturacion, activo) " +
                    "VALUES (@Nombre, @Telefono, @Correo, @Notas, @Rfc, @NombreFiscal, @RegimenFiscal, @CodigoPostalFiscal, " +
                    "@UsoCfdiPredeterminado, @CorreoFacturacion, @Activo); " +
                    "SELECT last_insert_rowid();",
                    new { x.Nombre, x.Telefono, x.Correo, x.Notas, x.Rfc, x.NombreFiscal, x.RegimenFiscal,
                          x.CodigoPostalFiscal, x.UsoCfdiPredeterminado, x.CorreoFacturacion,
                          Activo = x.Activo ? 1 : 0 });
        }

        public void Actualizar(Cliente x)
        {
            // Overwrites every editable column, so fields left null on x are stored as null; an
            // unknown Id updates no rows and raises no error.
            using (var cn = Open())
                cn.Execute(
                    "UPDATE clientes SET nombre = @Nombre, telefono = @Telefono, correo = @Correo, " +
                    "notas = @Notas, rfc = @Rfc, nombre_fiscal = @NombreFiscal, regimen_fiscal = @RegimenFiscal, " +
                    "codigo_postal_fiscal = @CodigoPostalFiscal, uso_cfdi_predeterminado = @UsoCfdiPredeterminado, " +
                    "correo_facturacion = @CorreoFacturacion, activo = @Activo WHERE id = @Id",
                    new { x.Nombre, x.Telefono, x.Correo, x.Notas, x.Rfc, x.NombreFiscal, x.RegimenFiscal,
                          x.CodigoPostalFiscal, x.UsoCfdiPredeterminado, x.CorreoFacturacion,
                          Activo = x.Activo ? 1 : 0, x.Id });
        }

        public void Eliminar(int id)
        {
            // Soft delete: the row and anything referring to it stay, and an unknown id changes
            // nothing.
            using (var cn = Open())
                cn.Execute("UPDATE clientes SET activo = 0 WHERE id = @id", new { id });
        }
    }
}
