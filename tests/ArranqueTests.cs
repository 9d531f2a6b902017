/*
 * End-to-end tests that start the program with an INI-style data text and a start URL, then check
 * it from outside: requests reaching a local Sitio, screen pixels, dialogs it opens and closes,
 * log files, and the remembered certificate kept in user.config. All of them share the Sistema
 * fixture through the "Sistema" collection, so xUnit runs them one at a time. Tests that need
 * their own HOME create it with Programa.NuevaCasa and delete it at the end. The certificate tests
 * depend on CasaConCertificadoRecordado, which runs a first alta before the run under test.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace sRedCdo.Tests {
    [Collection("Sistema")]
    public class ArranqueTests {
        private readonly Sistema sistema;

        public ArranqueTests(Sistema sistema) {
            this.sistema = sistema;
        }

        /// <summary>
        /// Every prefix but tbl_ names its field without the prefix outside Jacada. Only Calcular
        /// (itv_) adds to veces; Borrar, the form's last input, must not be clicked.
        /// </summary>
        private const string Pagina = "<html><head><meta charset='utf-8'></head><body><form id='f' action='/recibido'>"
            + "<select name='Lista'><option value='1'>Alta</option><option value='2'>Baja</option></select>"
            + "<input name='NOMBRE'><input type='checkbox' name='ACEPTO' value='S'><input type='hidden' name='veces' value='0'>"
            + "<input type='button' value='Calcular' onclick='this.form.veces.value++'><input type='submit' name='Enviar' value='Enviar'>"
            + "<input type='button' value='Borrar' onclick=\"this.form.veces.value='borrado'\"></form></body></html>";

        [Fact]
        public void RellenaYEnviaElFormularioDeLaPagina() {
            using (var sitio = new Sitio(ruta => ruta == "/recibido" ? "<p>Recibido</p>" : Pagina))
            using (Programa p = sistema.Arranca("[CONF]\nopcion=ATR01\n[DATOS1]\nelm_=NOMBRE\ncbo_Lista=Baja\n"
                + "txt_NOMBRE=O'Brien \"Ñ\"\nchk_ACEPTO=S\nitv_button=Calcular\nbtn_Enviar=\n", sitio.Url + "formulario")) {
                // Espera polls until the site has logged a request to /recibido, which only the
                // form's submission produces.
                Programa.Espera(() => sitio.Pedidos("/recibido").Length > 0, "el formulario");
                NameValueCollection q = sitio.Pedidos("/recibido")[0].QueryString;
                // Baja is sent as its option value "2". veces is "1" because only the Calcular
                // button was clicked once. If Borrar had been clicked, veces would be "borrado".
                // Enviar appears in the query because the submit input has a name.
                Assert.Equal(new[] { "2", "O'Brien \"Ñ\"", "S", "1", "Enviar" }, new[] { q["Lista"], q["NOMBRE"], q["ACEPTO"], q["veces"], q["Enviar"] });
                // One section with ATR01 is mobile mode: "OK" in the error log, and the program ends.
                Assert.True(p.Termina(), p.Salida);
                Assert.Equal("OK", Programa.Fichero(Programa.Maquina + "_errss.log"));
                // A single request shows the form was submitted once.
                Assert.Single(sitio.Pedidos("/recibido"));
            }
        }

        /// <summary>
        /// The window shows the page as Chromium draws it, below the top bar, and a click on the
        /// page reaches it.
        /// </summary>
        [Fact]
        public void LaVentanaMuestraLaPaginaYLeLlevaLosClics() {
            using (var sitio = new Sitio(ruta => "<html><body style='margin:0'><div style='height:300px;background:#00c000'></div>"
                + "<a href='/siguiente' style='display:block;height:100px'>Siguiente</a><form id='f'><input name='VER'></form></body></html>"))
            using (sistema.Arranca("[CONF]\nopcion=VER\n[DATOS1]\nelm_=VER\n", sitio.Url + "pagina")) {
                Programa.Espera(() => {
                    Rectangle r = Programa.Enfoca("Conexion Sistema Red");
                    using (var pixel = new Bitmap(1, 1)) {
                        using (Graphics g = Graphics.FromImage(pixel)) {
                            // The 30 pixels skip the top bar. The point 150 pixels below the
                            // page's top lies inside the 300-pixel green div, because the body has
                            // no margin.
                            g.CopyFromScreen(r.X + 150, r.Y + 30 + 150, 0, 0, new Size(1, 1));
                        }
                        // The colours are compared through ToArgb, so alpha is included.
                        // Color.FromArgb(0, 192, 0) is opaque, matching #00c000.
                        return pixel.GetPixel(0, 0).ToArgb() == Color.FromArgb(0, 192, 0).ToArgb();
                    }
                }, "el color de la página");
                // 350 pixels below the bar falls between 300 and 400, which is inside the
                // 100-pixel-high block link.
                Programa.Pulsa("Conexion Sistema Red", 150, 30 + 350);
                Programa.Espera(() => sitio.Pedidos("/siguiente").Length > 0, "el enlace");
            }
        }

        /// <summary>
        /// The awaited field comes half a second after the page; a last section with no click ends
        /// the run.
        /// </summary>
        [Fact]
        public void EsperaElCampoQueLlegaTardeYSinClicTermina() {
            // The VER input exists only after the 500 ms timeout replaces the form's contents, so
            // the program has to wait for it.
            using (var sitio = new Sitio(ruta => "<html><body><form id='f'></form><script>setTimeout(function() {"
                + " document.forms[0].innerHTML = '<input name=V' + 'ER>'; }, 500)</script>"))
            using (sistema.Arranca("[CONF]\nopcion=VER\n[DATOS1]\nelm_=VER\ntxt_VER=x\n", sitio.Url + "pagina")) {
                // The run's end shows as " OK" in this log. With no btn_ entry, nothing else marks
                // it.
                Programa.Espera(() => Programa.Fichero(Programa.Maquina + "_errorss.log").Contains(" OK"), "el final");
            }
        }

        /// <summary>
        /// Each case maps a malformed data text to its logged code: no [CONF] section gives 4, a
        /// header without brackets gives 3, and an empty opcion gives 0.
        /// </summary>
        [Theory]
        [InlineData("[DATOS1]\nelm_=x\n", "Terminate 4")]
        [InlineData("CONF\nopcion=ATR01\n", "Terminate 3")]
        [InlineData("[CONF]\nopcion=\n[DATOS1]\nelm_=x\n", "Terminate 0")]
        public void DatosMalFormadosAvisanYElProgramaTermina(string datos, string terminacion) {
            using (Programa p = sistema.Arranca(datos, Sistema.Atr01)) {
                // Cierra closes the "Aviso" dialog; Espera retries until the dialog has appeared.
                Programa.Espera(() => Programa.Cierra("Aviso"), "el aviso");
                Assert.True(p.Termina(), p.Salida);
                Assert.Contains(terminacion, Programa.Fichero("info.log"));
                // Once the program ends, no "Conexion Sistema Red" window remains.
                Assert.Equal(IntPtr.Zero, NativeMethods.FindWindow("Conexion Sistema Red"));
            }
        }

        [Fact]
        public void SinCertificadoValidoLoDiceYTermina() {
            string casa = Programa.NuevaCasa(false);
            using (var p = new Programa(casa, "", Programa.Datos(Sistema.Movil("Alta", Sistema.NuevoNif())), Sistema.Atr01)) {
                Programa.Espera(() => Programa.Cierra("Error"), "el error");
                Assert.True(p.Termina(), p.Salida);
            }
            // The HOME is removed only after the using block has ended the program.
            Directory.Delete(casa, true);
        }

        /// <summary>
        /// A HOME whose certificate was chosen with "Recordar el certificado seleccionado".
        /// </summary>
        private string CasaConCertificadoRecordado(string nif) {
            string casa = Programa.NuevaCasa(true);
            Programa.Limpia();
            // The key sequence answers the certificate dialog. Per the summary above, it selects
            // "Recordar el certificado seleccionado" before accepting.
            using (new Programa(casa, sistema.Portal.Reglas, Programa.Datos(Sistema.Alta("Alta", nif, DateTime.Today)), Sistema.Atr01)
                .Acepta("Tab Tab Tab space Return")) {
                Programa.Espera(() => Programa.Fichero(Programa.Cic) == "OK", "el alta");
            }
            // The certificate remembered by the first run is stored as PRUEBA.
            Assert.Equal("PRUEBA", Recordado(casa));
            // Limpia runs again so the next run starts without this alta's output.
            Programa.Limpia();
            return casa;
        }

        private static string Recordado(string casa) {
            // Single throws if the HOME holds no user.config or more than one.
            string config = Directory.GetFiles(Path.Combine(casa, ".local/share"), "user.config", SearchOption.AllDirectories).Single();
            // Returns the first <value> element's text. A file with no <value> element also gives
            // an empty string.
            return Regex.Match(File.ReadAllText(config), "<value>(.*)</value>").Groups[1].Value;
        }

        [Fact]
        public void ElCertificadoRecordadoNoSeVuelveAPedirHastaResetearlo() {
            string nif = Sistema.NuevoNif(), casa = CasaConCertificadoRecordado(nif);
            using (var p = new Programa(casa, sistema.Portal.Reglas, Programa.Datos(Sistema.Alta("Baja", nif, DateTime.Today)), Sistema.Atr01)) {
                // The baja completes without the certificate dialog, because the remembered choice
                // is used.
                Programa.Espera(() => Programa.Fichero(Programa.Cic) == "OK", "la baja sin pedir el certificado");
                // The point (60, 15) lies inside the 30-pixel top bar.
                Programa.Pulsa("Conexion Sistema Red", 60, 15);
                Programa.Teclea("Confirmacion Limpiar Certificado", "Return");
                Programa.Espera(() => Programa.Cierra("Información"), "el certificado reseteado");
                Assert.True(p.Termina(), p.Salida);
            }
            // After the reset, the stored value is empty.
            Assert.Equal("", Recordado(casa));
            Directory.Delete(casa, true);
        }

        [Fact]
        public void UsuarioNoAutorizadoOlvidaElCertificadoYTermina() {
            string casa = CasaConCertificadoRecordado(Sistema.NuevoNif());
            // This test uses its own Portal, and its Reglas replace the fixture's for this run.
            using (var portal = new Portal(true))
            using (var p = new Programa(casa, portal.Reglas, Programa.Datos(Sistema.Movil("Alta", Sistema.NuevoNif())), Sistema.Atr01)) {
                Programa.Espera(() => Programa.Cierra("Error"), "el error");
                Assert.True(p.Termina(), p.Salida);
                // Code 96 in info.log marks the unauthorised user. After it, the remembered
                // certificate is cleared, as checked below.
                Assert.Contains("Terminate 96", Programa.Fichero("info.log"));
            }
            Assert.Equal("", Recordado(casa));
            Directory.Delete(casa, true);
        }

        [Fact]
        public void UnCertificadoQueYaNoEstaEnElAlmacenEsUnErrorGrave() {
            string casa = CasaConCertificadoRecordado(Sistema.NuevoNif());
            // Removing the certificate store leaves the remembered choice pointing at a
            // certificate that can no longer be loaded.
            Directory.Delete(Path.Combine(casa, ".config/.mono/certs"), true);
            using (var p = new Programa(casa, sistema.Portal.Reglas, Programa.Datos(Sistema.Movil("Alta", Sistema.NuevoNif())), Sistema.Atr01)) {
                Programa.Espera(() => Programa.Cierra("Error"), "el error");
                Assert.True(p.Termina(), p.Salida);
                Assert.Contains("Error al Cargar el Certificado Digital", Programa.Fichero(Programa.Maquina + "_errss.log"));
            }
            Directory.Delete(casa, true);
        }
    }
}
