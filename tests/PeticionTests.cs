/*
 * Checks that a second start of the program, while a window from a first start is still open,
 * passes its request to that window and ends. Both tests share the one Sistema fixture of the
 * "Sistema" collection. Each opens the window through Sistema.Arranca, which clears old logs and
 * accepts the certificate dialog. Each then starts a second Programa directly with the same HOME
 * and host rules. Success means the CIC file reads OK and the portal log shows the second NIF.
 */
using System;
using Xunit;

namespace sRedCdo.Tests {
    [Collection("Sistema")]
    public class PeticionTests {
        private readonly Sistema sistema;

        public PeticionTests(Sistema sistema) {
            this.sistema = sistema;
        }

        [Fact]
        public void SalirManteniendoYUnSegundoArranqueLlevaSuPeticionALaVentana() {
            // Two different NIFs, so the later "nif=" check in the portal log can only match the
            // second request.
            string primero = Sistema.NuevoNif(), segundo = Sistema.NuevoNif();
            using (Programa p = sistema.Arranca(Sistema.Alta("Alta", primero, DateTime.Today), Sistema.Atr01)) {
                Programa.Espera(() => Programa.Fichero(Programa.Cic) == "OK", "la primera alta");
                // "Salir manteniendo", at the right of the window's top bar.
                Programa.Pulsa("Conexion Sistema Red", -178, 15);
                Programa.Espera(() => sistema.Portal.Log.Contains("GET /M/menuAFI-REMESAS.html"), "el menú");
                // Deletes the first alta's OK CIC file, so the OK awaited below can only come from
                // the second request.
                Programa.Limpia();
                // Built directly rather than through Arranca, which would wait for a certificate
                // dialog that never opens.
                using (var q = new Programa(sistema.Casa, sistema.Portal.Reglas, Programa.Datos(Sistema.Alta("Alta", segundo, DateTime.Today)), Sistema.Atr01)) {
                    // No certificate dialog: the second start hands its request over and ends.
                    Assert.True(q.Termina(20), q.Salida);
                }
                Programa.Espera(() => Programa.Fichero(Programa.Cic) == "OK" && sistema.Portal.Log.Contains("nif=" + segundo), "la segunda alta en la misma ventana");
            }
        }

        /// <summary>
        /// A check stopped with Esc leaves the window running; the next request is a plain alta.
        /// </summary>
        [Fact]
        public void TrasPararUnaComprobacionConEscLaSiguientePeticionDaElAlta() {
            string nif = Sistema.NuevoNif();
            // The "_" before the URL takes the same form Comprueba in PortalTests uses for a
            // check.
            using (sistema.Arranca("[CONF]\nopcion=VER\n[DATOS1]\nelm_=NADA\n", "_" + Sistema.Atr01)) {
                Programa.Teclea("Conexion Sistema Red", "Escape");
                // Cierra is true once WM_CLOSE is posted, and Espera stops asking after that, so
                // the warning is closed only once.
                Programa.Espera(() => Programa.Cierra("Aviso"), "el aviso");
                using (var q = new Programa(sistema.Casa, sistema.Portal.Reglas, Programa.Datos(Sistema.Alta("Alta", nif, DateTime.Today)), Sistema.Atr01)) {
                    Assert.True(q.Termina(20), q.Salida);
                }
                Programa.Espera(() => Programa.Fichero(Programa.Cic) == "OK" && sistema.Portal.Log.Contains("nif=" + nif), "el alta");
            }
        }
    }
}
