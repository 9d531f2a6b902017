using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace sRedCdo.Tests {
    /// <summary>
    /// The portal stand-in (stubs/portal), started on a free port of this machine.
    /// </summary>
    public sealed class Portal : IDisposable {
        public readonly int Puerto;
        private readonly StringBuilder log = new StringBuilder();
        private readonly Process proceso;

        public Portal(bool exigeCertificado = false) {
            Puerto = Programa.PuertoLibre();
            string script = Path.GetFullPath(Path.Combine(Programa.Carpeta, "../../../../stubs/portal/portal.py"));
            proceso = Process.Start(new ProcessStartInfo("python3", script + " " + Puerto + (exigeCertificado ? " --exige-certificado" : "")) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            proceso.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            proceso.BeginErrorReadLine();
            Assert.StartsWith("portal:", proceso.StandardOutput.ReadLine());
        }

        public string Reglas => "MAP w2.seg-social.es 127.0.0.1:" + Puerto;

        /// <summary>
        /// The requests the portal received, one a line.
        /// </summary>
        public string Log {
            get { lock (log) return log.ToString(); }
        }

        public void Dispose() {
            proceso.Kill();
            proceso.WaitForExit();
        }
    }

    /// <summary>
    /// A site of the test's own on a free port: each request is kept and answered with the page
    /// that responde gives for its path.
    /// </summary>
    public sealed class Sitio : IDisposable {
        public readonly string Url = "http://127.0.0.1:" + Programa.PuertoLibre() + "/";
        private readonly List<HttpListenerRequest> pedidos = new List<HttpListenerRequest>();
        private readonly HttpListener servidor = new HttpListener();

        public Sitio(Func<string, string> responde) {
            servidor.Prefixes.Add(Url);
            servidor.Start();
            Task.Run(() => {
                while (servidor.IsListening) {
                    HttpListenerContext c = servidor.GetContext();
                    lock (pedidos) pedidos.Add(c.Request);
                    byte[] cuerpo = Encoding.UTF8.GetBytes(responde(c.Request.Url.AbsolutePath));
                    c.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                    c.Response.Close();
                }
            });
        }

        /// <summary>
        /// The requests for that path, in order.
        /// </summary>
        public HttpListenerRequest[] Pedidos(string ruta) {
            lock (pedidos) return pedidos.Where(r => r.Url.AbsolutePath == ruta).ToArray();
        }

        public void Dispose() {
            servidor.Close();
        }
    }

    /// <summary>
    /// What the tests that start the program share: a HOME with a certificate, and the portal.
    /// </summary>
    public sealed class Sistema : IDisposable {
        public const string Atr01 = "https://w2.seg-social.es/Xhtml?JacadaApplicationName=SGIRED&E=I&AP=AFIR&TRANSACCION=ATR01";
        public readonly string Casa = Programa.NuevaCasa(true);
        public readonly Portal Portal = new Portal();
        private static int trabajadores;

        /// <summary>
        /// A valid NIF not used before in this run, so each test registers its own worker.
        /// </summary>
        public static string NuevoNif() {
            int n = 10000000 + trabajadores++ * 7919 + DateTime.Now.Second * 100000;
            return n.ToString("D8") + "TRWAGMYFPDXBNJZSQVHLCKE"[n % 23];
        }

        public static string Alta(string op, string nif, DateTime fecha) {
            return Movil(op, nif) + "[DATOS2]\nelm_=txt_SDFFREALDD\ntxt_SDFFREALDD=" + fecha.Day + "\ntxt_SDFFREALMM=" + fecha.Month
                + "\ntxt_SDFFREALAA=" + fecha.ToString("yy") + "\nbtn_Aceptar=\n";
        }

        public static string Movil(string op, string nif) {
            return "[CONF]\nopcion=ATR01\n[DATOS1]\nelm_=txt_SDFNUMPFI\ncbo_ListaAltasBajas=" + op + "\ntxt_SDFNUMPFI=" + nif
                + "\ntxt_SDFREGAFI=0111\ntxt_SDFTESCTACOT=28\ntxt_SDFCTACOT=123456742\ntxt_USOLIBREEMPRESA=EMP01\nbtn_Continuar=\n";
        }

        /// <summary>
        /// Starts the program with a data file and accepts the certificate dialog.
        /// </summary>
        public Programa Arranca(string datos, string url, params string[] mas) {
            Programa.Limpia();
            return new Programa(Casa, Portal.Reglas, new[] { Programa.Datos(datos), url }.Concat(mas).ToArray()).Acepta();
        }

        public void Dispose() {
            Portal.Dispose();
            Directory.Delete(Casa, true);
        }
    }

    [CollectionDefinition("Sistema")]
    public class ColeccionSistema : ICollectionFixture<Sistema> {
    }
}
