/*
 * Checks the trial period and key rejection in LicenseService, using this machine's stored license
 * state. Each test builds a new LicenseService and reads Estado().
 */
using System;
using System.Reflection;
using RenveRen.Services;
using Xunit;

namespace RenveRen.Tests
{
    public class LicenciaTests
    {
        [Fact]
        public void PruebaDeQuinceDiasYRelojAtrasadoLaTermina()
        {
            var licencia = new LicenseService();
            var estado = licencia.Estado();
            Assert.False(estado.Activado);
            Assert.True(estado.EnPrueba);
            // A full DiasPrueba remaining requires a machine with no activation and an untouched
            // trial.
            Assert.Equal(LicenseService.DiasPrueba, estado.DiasPruebaRestantes);
            Assert.True(estado.PuedeUsar);
            Assert.False(string.IsNullOrEmpty(estado.MachineCodigo));

            // The last day seen is tomorrow: to the service, the clock was set back.
            typeof(LicenseService).GetMethod("EscribirTodas", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(licencia, new object[] { DateTime.Today, DateTime.Today.AddDays(1) });
            // Estado is read again after the rewrite, so it reflects the stored dates.
            estado = licencia.Estado();
            Assert.False(estado.EnPrueba);
            Assert.False(estado.PuedeUsar);
            // A clock set back ends the trial outright: use is blocked and the message says the
            // trial is over.
            Assert.Contains("prueba terminó", estado.Mensaje);
        }

        [Theory]
        [InlineData("")]
        [InlineData("no-es-una-llave")]
        [InlineData("RRL1.eyJ2IjoxLCJwcm9kdWN0IjoicmVudmVyZW4tcG9zIiwicGVycGV0dWFsIjp0cnVlfQ.AAAA")]
        public void LlaveFalsaOMalFormadaSeRechazaConSuMensaje(string llave)
        {
            var licencia = new LicenseService();
            Assert.False(licencia.Activar(llave, out string error));
            // Each rejection must come with a message the user can read.
            Assert.False(string.IsNullOrWhiteSpace(error));
            Assert.False(licencia.Estado().Activado);
        }
    }
}
