/*
 * Checks the cloud backup account form and returns the normalized email; each failure is an
 * ArgumentException carrying the message for the user.
 */
using System;
using System.Net.Mail;

namespace RenveRen.Services
{
    /// <summary>Error de una petición a la nube, con su código de estado HTTP.</summary>
    public sealed class CloudRequestException : InvalidOperationException { public int StatusCode { get; } public CloudRequestException(int status, string text) : base(text) { StatusCode = status; } }

    public static class CloudAccountValidation
    {
        public static string Validate(string action, string email, string password, string confirmation)
        {
            if (action != "register" && action != "login" && action != "reset") throw new ArgumentException("Elige crear una cuenta, iniciar sesión o recuperar tu contraseña.");
            email = (email ?? "").Trim().ToLowerInvariant();
            if (email.Length == 0) throw new ArgumentException("Escribe el correo de tu cuenta de respaldos.");
            try
            {
                var parsed = new MailAddress(email);
                if (email.Length > 254 || parsed.Address != email || email.IndexOfAny(new[] { '\r', '\n', '\t', ' ' }) >= 0) throw new FormatException();
            }
            catch (FormatException) { throw new ArgumentException("Escribe un correo válido al que tengas acceso."); }
            // Counted in characters: 12 to 128 inclusive, and an all-whitespace password fails
            // even when long enough.
            if (string.IsNullOrWhiteSpace(password) || password.Length < 12 || password.Length > 128) throw new ArgumentException(action == "login" ? "Escribe tu contraseña de respaldos (de 12 a 128 caracteres). Si la olvidaste, elige Recuperar contraseña." : "Crea una contraseña de respaldos de 12 a 128 caracteres antes de pedir el código.");
            // Only register and reset require the confirmation to match.
            if (action != "login" && password != confirmation) throw new ArgumentException("Confirma la misma contraseña en los dos campos antes de pedir el código.");
            return email;
        }
    }
}
