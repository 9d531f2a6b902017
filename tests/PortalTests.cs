/*
 * Runs the portal flows end to end, each starting the program through Sistema.Arranca with a data
 * file and a URL. Each test then waits on what the program leaves behind: the CIC file, logs in
 * the program folder, an XML response beside a PDF, or the requests in the portal's log. Registra
 * and Comprueba chain whole runs so one test can register a worker and then check that worker's
 * state. The tests share the one Sistema fixture and do not run in parallel.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace sRedCdo.Tests {
    /// <summary>
    /// The portal's flows, each from the program's start against the portal stand-in.
    /// </summary>
    [Collection("Sistema")]
    public class PortalTests {
        private readonly Sistema sistema;

        public PortalTests(Sistema sistema) {
            this.sistema = sistema;
        }

        /// <summary>
        /// One complete start of the program that waits for an OK CIC and disposes it, so the next
        /// start in the same test begins clean.
        /// </summary>
        private void Registra(string op, string nif, DateTime fecha) {
            using (sistema.Arranca(Sistema.Alta(op, nif, fecha), Sistema.Atr01)) {
                Programa.Espera(() => Programa.Fichero(Programa.Cic) == "OK", op + " de " + nif);
            }
        }

        /// <summary>
        /// The XML response beside the PDF, as name=value of each field.
        /// </summary>
        private static string Respuesta(string pdf) {
            // The XML response lies beside the PDF; for example "/tmp/X.pdf" and "/tmp/X.PDF" both
            // give "/tmp/X.xml".
            string xml = Path.ChangeExtension(pdf, ".xml");
            // Waits for a non-empty file, because the file can exist before its contents are
            // written.
            Programa.Espera(() => File.Exists(xml) && new FileInfo(xml).Length > 0, "la respuesta");
            // Joins the child elements of trabajador in document order, giving for example
            // "accion=Alta|dnitraba=…|respuesta=ACEPTADO".
            return string.Join("|", XDocument.Load(xml).Root.Element("trabajador").Elements().Select(e => e.Name + "=" + e.Value));
        }

        [Fact]
        public void AltaAceptadaGuardaLaRespuesta() {
            string nif = Sistema.NuevoNif(), pdf = Path.Combine(Path.GetTempPath(), nif + ".pdf");
            // The PDF path and "modulo" travel as extra program arguments after the data file and
            // URL.
            using (sistema.Arranca(Sistema.Alta("Alta", nif, DateTime.Today), Sistema.Atr01, pdf, "modulo")) {
                Programa.Espera(() => Programa.Fichero(Programa.Cic) == "OK", "el CIC");
                // The format "d/M/yy" has no leading zeros, so day 5 of month 3 gives "5/3/"
                // followed by two digits of the year.
                Assert.Equal("accion=Alta|dnitraba=" + nif + "|ccc=011128123456742|usolibre_empresa=EMP01|fecha_alta="
                    + DateTime.Today.ToString("d/M/yy") + "|respuesta=ACEPTADO", Respuesta(pdf));
            }
        }

        [Fact]
        public void AltaRechazadaGuardaElErrorDelPortalYAvisa() {
            string pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".PDF");
            // This fixed NIF is answered with error 1021 in the response checked below.
            using (sistema.Arranca(Sistema.Alta("Alta", "12345678A", DateTime.Today), Sistema.Atr01, pdf, "modulo")) {
                Programa.Espera(() => Programa.Fichero(Programa.Cic) == "ERROR", "el CIC");
                Programa.Espera(() => Programa.Cierra("Aviso"), "el aviso");
                // EndsWith, because the fields before respuesta hold this run's values.
                Assert.EndsWith("|respuesta=RECHAZADO|errores=*1021 NUMERO DE DOCUMENTO DEL TRABAJADOR ERRONEO", Respuesta(pdf));
            }
        }

        [Fact]
        public void BajaAceptadaYComprobacionDelTrabajador() {
            string nif = Sistema.NuevoNif();
            // The alta is dated yesterday so that a baja today follows it.
            Registra("Alta", nif, DateTime.Today.AddDays(-1));
            Comprueba(nif, "EXITO");
            Registra("Baja", nif, DateTime.Today);
            // After the baja, the same check that gave EXITO must report ERROR.
            Comprueba(nif, "ERROR");
        }

        private void Comprueba(string nif, string esperado) {
            // A URL starting with "_" and carrying SDFNUMPFI makes this run a check of that
            // worker, whose result goes to the _comp.log file.
            using (Programa p = sistema.Arranca(Sistema.Alta("Alta", nif, DateTime.Today), "_" + Sistema.Atr01 + "&SDFNUMPFI=" + nif)) {
                Assert.True(p.Termina(), p.Salida);
                Assert.Contains(esperado, Programa.Fichero(Programa.Maquina + "_comp.log"));
            }
        }

        [Fact]
        public void FueraDePlazoLaPaginaFinalDaElAltaPorBuena() {
            // An alta ten days back must still reach the reports page, shown by "paso=informes" in
            // the portal log.
            Registra("Alta", Sistema.NuevoNif(), DateTime.Today.AddDays(-10));
            Assert.Contains("paso=informes", sistema.Portal.Log);
        }

        [Fact]
        public void MovilGrabaYTermina() {
            // Movil gives only DATOS1 with no date section, and the run must end by itself.
            using (Programa p = sistema.Arranca(Sistema.Movil("Alta", Sistema.NuevoNif()), Sistema.Atr01)) {
                Assert.True(p.Termina(), p.Salida);
                Assert.Equal("OK", Programa.Fichero(Programa.Maquina + "_errss.log"));
            }
        }

        [Fact]
        public void MovilRechazadoAvisaYTermina() {
            using (Programa p = sistema.Arranca(Sistema.Movil("Alta", "00000000A"), Sistema.Atr01)) {
                Programa.Espera(() => Programa.Cierra("Aviso"), "el aviso");
                Assert.True(p.Termina(), p.Salida);
                Assert.Equal("ERROR", Programa.Fichero(Programa.Cic));
            }
        }

        [Fact]
        public void MenuConUrlEnBlancoLlegaAlMenu() {
            using (sistema.Arranca("[CONF]\nopcion=ATR00\n", "")) {
                Programa.Espera(() => Programa.Fichero("tmrAltas.log").Contains("Menu: ATR00"), "el menú");
                string log = sistema.Portal.Log;
                // The last ATR01 request must come before the last menu request. A missing menu
                // request gives -1, which fails the assertion, and the log becomes its message.
                Assert.True(log.LastIndexOf("TRANSACCION=ATR01 ") < log.LastIndexOf("GET /M/menuAFI-REMESAS.html"), log);
            }
        }

        [Theory]
        [InlineData("281234567840", "612345678", "OK")]
        [InlineData("281234567841", "612345678", "ERROR")]
        public void ProsaGuardaElResultado(string naf, string telefono, string resultado) {
            // The two cases differ only in the last digit of the NAF, which decides between OK and
            // ERROR.
            using (sistema.Arranca("[CONF]\nopcion=CONTACTO\n[DATOS1]\nelm_=NAF\ntxt_NAF=" + naf + "\ntxt_TELEFONO=" + telefono
                + "\nbtn_Enviar=\n", "https://w2.seg-social.es/Prosa/contacto")) {
                Programa.Espera(() => Programa.Fichero(Programa.Cic) == resultado, "el CIC");
            }
        }

        [Fact]
        public void ProsaNuevoGuardaTodosSusErrores() {
            // "1" and "5" are both invalid on the new contact page, and both of its errors must
            // reach _errorss.log.
            using (sistema.Arranca("[CONF]\nopcion=CONTACTO\n[DATOS1]\nelm_=NAF\ntxt_NAF=1\ntxt_TELEFONO=5\nbtn_Enviar=\n",
                "https://w2.seg-social.es/Prosa/nuevo/contacto")) {
                Programa.Espera(() => Programa.Cierra("Aviso"), "el aviso");
                string errores = Programa.Fichero(Programa.Maquina + "_errorss.log");
                Assert.Contains("El número de afiliación no es válido", errores);
                Assert.Contains("El teléfono móvil debe tener 9 cifras", errores);
            }
        }
    }
}
