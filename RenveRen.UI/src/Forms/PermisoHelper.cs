using System.Windows.Forms;
using RenveRen.App;

namespace RenveRen.UI.Forms
{
    /// <summary>Validación de permisos con autorización por PIN de un usuario gerente.</summary>
    public static class PermisoHelper
    {
        /// <summary>
        /// Confirma que el usuario tiene el permiso; si no, permite autorizar la acción con PIN
        /// de un usuario que sí lo tenga. Registra la autorización en auditoría.
        /// </summary>
        public static bool Asegurar(AppServices s, IWin32Window owner, string permisoClave, string accionDescripcion)
        {
            // A user who holds the permission passes with no audit entry; only PIN authorizations
            // are logged.
            if (s.Session.TienePermiso(permisoClave)) return true;

            // Checked before the PIN dialog so nobody is asked for a PIN that no active account
            // could satisfy.
            if (!s.Auth.HayAutorizadorPorPin(permisoClave))
            {
                MessageBox.Show("Tu cuenta no tiene permiso para esta acción y no hay un usuario activo que pueda " +
                    "autorizarla con PIN. Inicia sesión con una cuenta administradora o solicita ayuda a soporte.",
                    "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            using (var f = new PinForm(accionDescripcion))
            {
                if (f.ShowDialog(owner) != DialogResult.OK) return false;
                // The PIN is matched against this specific permission; null covers both a wrong
                // PIN and a PIN whose owner lacks the permission.
                var autorizador = s.Auth.AutorizarPorPin(f.Pin, permisoClave);
                if (autorizador == null)
                {
                    MessageBox.Show("PIN incorrecto o sin permiso para esta acción.", "RenveRen",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                // The entry is stored under the authorizing user's Id, so the description must
                // carry the authorizer's name.
                s.Auditoria.Registrar(autorizador.Id, "autorizacion", null, null,
                    accionDescripcion + " (autorizó " + autorizador.NombreUsuario + ")");
                return true;
            }
        }
    }
}
