using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace sRedCdo.Tests {
    [Collection("Sistema")]
    public class ArranqueTests {
        private readonly Sistema sistema;

        public ArranqueTests(Sistema sistema) {
            this.sistema = sistema;
        }

        private const string Pagina = "<html><head><meta charset='utf-8'></head><body><div id='DIL'></div><form id='jacadaform' action='/recibido'>"
            + "<select name='cbo_Lista'><option value='1'>Alta</option><option value='2'>Baja</option></select>"
            + "<input name='txt_NOMBRE'><input type='checkbox' name='chk_ACEPTO' value='S'>"
            + "<input type='submit' name='btn_Enviar' value='Enviar'></form></body></html>";

        [Fact]
        public void RellenaYEnviaElFormularioDeLaPagina() {
            int puerto = Programa.PuertoLibre();
            var servidor = new HttpListener();
            servidor.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            servidor.Start();
            var recibido = new TaskCompletionSource<NameValueCollection>();
            Task.Run(() => {
                while (servidor.IsListening) {
                    HttpListenerContext c = servidor.GetContext();
                    if (c.Request.Url.AbsolutePath == "/recibido") {
                        recibido.TrySetResult(c.Request.QueryString);
                    }
                    byte[] cuerpo = Encoding.UTF8.GetBytes(Pagina.Replace("<form", c.Request.Url.AbsolutePath == "/recibido" ? "<p" : "<form"));
                    c.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                    c.Response.Close();
                }
            });
            try {
                using (Programa p = sistema.Arranca("[CONF]\nopcion=ATR01\n[DATOS1]\nelm_=txt_NOMBRE\ncbo_Lista=Baja\n"
                    + "txt_NOMBRE=O'Brien \"Ñ\"\nchk_ACEPTO=S\nbtn_Enviar=\n", "http://127.0.0.1:" + puerto + "/Jacada")) {
                    Assert.True(recibido.Task.Wait(40000), "el formulario no llegó");
                    NameValueCollection q = recibido.Task.Result;
                    Assert.Equal(new[] { "2", "O'Brien \"Ñ\"", "S", "Enviar" }, new[] { q["cbo_Lista"], q["txt_NOMBRE"], q["chk_ACEPTO"], q["btn_Enviar"] });
                    // One section with ATR01 is mobile mode: "OK" in the error log, and the program ends.
                    Assert.True(p.Termina(), p.Salida.ToString());
                    Assert.Equal("OK", Programa.Fichero(Programa.Maquina + "_errss.log"));
                }
            }
            finally {
                servidor.Close();
            }
        }

        [Theory]
        [InlineData("[DATOS1]\nelm_=x\n", "Terminate 4")]
        [InlineData("CONF\nopcion=ATR01\n", "Terminate 3")]
        [InlineData("[CONF]\nopcion=\n[DATOS1]\nelm_=x\n", "Terminate 0")]
        public void DatosMalFormadosAvisanYElProgramaTermina(string datos, string terminacion) {
            using (Programa p = sistema.Arranca(datos, Sistema.Atr01)) {
                Programa.Espera(() => Programa.Cierra("Aviso"), "el aviso");
                Assert.True(p.Termina(), p.Salida.ToString());
                Assert.Contains(terminacion, Programa.Fichero("info.log"));
                Assert.Equal(IntPtr.Zero, NativeMethods.FindWindow("Conexion Sistema Red"));
            }
        }

        [Fact]
        public void SinCertificadoValidoLoDiceYTermina() {
            string casa = Programa.NuevaCasa(false);
            using (var p = new Programa(casa, "", Programa.Datos(Sistema.Movil("Alta", Sistema.NuevoNif())), Sistema.Atr01)) {
                Programa.Espera(() => Programa.Cierra("Error"), "el error");
                Assert.True(p.Termina(), p.Salida.ToString());
            }
            Directory.Delete(casa, true);
        }

        /// <summary>
        /// A HOME whose certificate was chosen with "Recordar el certificado seleccionado".
        /// </summary>
        private string CasaConCertificadoRecordado(string nif) {
            string casa = Programa.NuevaCasa(true);
            Programa.Limpia();
            using (new Programa(casa, sistema.Portal.Reglas, Programa.Datos(Sistema.Alta("Alta", nif, DateTime.Today)), Sistema.Atr01)
                .Acepta("Tab Tab Tab space Return")) {
                Programa.Espera(() => Programa.Fichero(Programa.Cic) == "OK", "el alta");
            }
            Assert.Equal("PRUEBA", Recordado(casa));
            Programa.Limpia();
            return casa;
        }

        private static string Recordado(string casa) {
            string config = Directory.GetFiles(Path.Combine(casa, ".local/share"), "user.config", SearchOption.AllDirectories).Single();
            return Regex.Match(File.ReadAllText(config), "<value>(.*)</value>").Groups[1].Value;
        }

        [Fact]
        public void ElCertificadoRecordadoNoSeVuelveAPedirHastaResetearlo() {
            string nif = Sistema.NuevoNif(), casa = CasaConCertificadoRecordado(nif);
            using (var p = new Programa(casa, sistema.Portal.Reglas, Programa.Datos(Sistema.Alta("Baja", nif, DateTime.Today)), Sistema.Atr01)) {
                Programa.Espera(() => Programa.Fichero(Programa.Cic) == "OK", "la baja sin pedir el certificado");
                Programa.Pulsa("Conexion Sistema Red", 60, 15);
                Programa.Teclea("Confirmacion Limpiar Certificado", "Return");
                Programa.Espera(() => Programa.Cierra("Información"), "el certificado reseteado");
                Assert.True(p.Termina(), p.Salida.ToString());
            }
            Assert.Equal("", Recordado(casa));
            Directory.Delete(casa, true);
        }

        [Fact]
        public void UsuarioNoAutorizadoOlvidaElCertificadoYTermina() {
            string casa = CasaConCertificadoRecordado(Sistema.NuevoNif());
            using (var portal = new Portal(true))
            using (var p = new Programa(casa, portal.Reglas, Programa.Datos(Sistema.Movil("Alta", Sistema.NuevoNif())), Sistema.Atr01)) {
                Programa.Espera(() => Programa.Cierra("Error"), "el error");
                Assert.True(p.Termina(), p.Salida.ToString());
                Assert.Contains("Terminate 96", Programa.Fichero("info.log"));
            }
            Assert.Equal("", Recordado(casa));
            Directory.Delete(casa, true);
        }

        [Fact]
        public void UnCertificadoQueYaNoEstaEnElAlmacenEsUnErrorGrave() {
            string casa = CasaConCertificadoRecordado(Sistema.NuevoNif());
            Directory.Delete(Path.Combine(casa, ".config/.mono/certs"), true);
            using (var p = new Programa(casa, sistema.Portal.Reglas, Programa.Datos(Sistema.Movil("Alta", Sistema.NuevoNif())), Sistema.Atr01)) {
                Programa.Espera(() => Programa.Cierra("Error"), "el error");
                Assert.True(p.Termina(), p.Salida.ToString());
                Assert.Contains("Error al Cargar el Certificado Digital", Programa.Fichero(Programa.Maquina + "_errss.log"));
            }
            Directory.Delete(casa, true);
        }
    }
}
