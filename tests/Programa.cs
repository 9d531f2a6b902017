using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace sRedCdo.Tests {
    /// <summary>
    /// The real program, started as README says (mono sRedCdo.exe under this X display) with a HOME
    /// of its own, where its certificate store and settings live, and whose bin/xdg-open only
    /// records in HOME/abiertos what it is asked to open.
    /// </summary>
    public sealed class Programa : IDisposable {
        public static readonly string Carpeta = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../src/bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent.Name, "net48"));
        public static readonly string Maquina = Program.maquina;
        public static readonly string Cic = Maquina + "_alta.cic";
        private readonly StringBuilder salida = new StringBuilder();
        private readonly Process proceso;

        public Programa(string casa, string reglas, params string[] args) {
            var psi = new ProcessStartInfo("mono", "sRedCdo.exe " + string.Join(" ", args.Select(a => "\"" + a + "\""))) {
                WorkingDirectory = Carpeta, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            psi.EnvironmentVariables["HOME"] = casa;
            psi.EnvironmentVariables["PATH"] = Path.Combine(casa, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["EO_HOST_RESOLVER_RULES"] = reglas;
            proceso = Process.Start(psi);
            proceso.OutputDataReceived += (s, e) => { lock (salida) salida.AppendLine(e.Data); };
            proceso.ErrorDataReceived += (s, e) => { lock (salida) salida.AppendLine(e.Data); };
            proceso.BeginOutputReadLine();
            proceso.BeginErrorReadLine();
        }

        /// <summary>
        /// What the program has printed so far; its output is still read after it ends.
        /// </summary>
        public string Salida {
            get { lock (salida) return salida.ToString(); }
        }

        public static int PuertoLibre() {
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            return puerto;
        }

        public static void Limpia() {
            foreach (string f in Directory.GetFiles(Carpeta, "*.log").Concat(Directory.GetFiles(Carpeta, "*.cic"))) {
                File.Delete(f);
            }
        }

        public static string Fichero(string nombre) {
            string ruta = Path.Combine(Carpeta, nombre);
            return File.Exists(ruta) ? File.ReadAllText(ruta) : "";
        }

        public static string Datos(string texto) {
            string ruta = Path.GetTempFileName();
            File.WriteAllText(ruta, texto.Replace("\n", Environment.NewLine));
            return ruta;
        }

        public bool Termina(int segundos = 30) {
            return proceso.WaitForExit(segundos * 1000);
        }

        /// <summary>
        /// Accepts the certificate dialog with the keys given (Return takes the first certificate).
        /// </summary>
        public Programa Acepta(string teclas = "Return") {
            try {
                Teclea("Seleccionar un certificado", teclas);
            }
            catch {
                // Not yet handed to a using: a program left running would take the next test's keys.
                Dispose();
                throw;
            }
            return this;
        }

        /// <summary>
        /// Raises and focuses the window with that caption; its place on the screen. Debian's xdotool
        /// ends with BadWindow when any window goes away during its search, so it is asked again.
        /// </summary>
        public static Rectangle Enfoca(string titulo) {
            string g = "";
            Espera(() => (g = Xdotool("search --sync --onlyvisible --name \"^" + titulo + "$\" windowraise windowfocus --sync getwindowgeometry --shell")).Contains("HEIGHT="), "la ventana " + titulo);
            return Geometria(g);
        }

        /// <summary>
        /// The place on the screen that xdotool's getwindowgeometry --shell printed.
        /// </summary>
        public static Rectangle Geometria(string g) {
            Func<string, int> valor = n => int.Parse(Regex.Match(g, n + "=(\\d+)").Groups[1].Value);
            return new Rectangle(valor("X"), valor("Y"), valor("WIDTH"), valor("HEIGHT"));
        }

        /// <summary>
        /// Types the keys into the window with that caption, once it has the focus.
        /// </summary>
        public static void Teclea(string titulo, string teclas) {
            Enfoca(titulo);
            Xdotool("key --delay 100 " + teclas);
        }

        /// <summary>
        /// Clicks the window with that caption at that point of it; a negative x counts from its right.
        /// </summary>
        public static void Pulsa(string titulo, int x, int y) {
            Rectangle r = Enfoca(titulo);
            Xdotool("mousemove --sync " + (r.X + (x < 0 ? r.Width + x : x)) + " " + (r.Y + y) + " click 1");
        }

        /// <summary>
        /// Asks until the condition holds, for that many seconds; it is asked no more once it has held
        /// (closing a window holds once).
        /// </summary>
        public static void Espera(Func<bool> condicion, string que, int segundos = 40) {
            Stopwatch reloj = Stopwatch.StartNew();
            bool cumplida = condicion();
            while (!cumplida && reloj.Elapsed.TotalSeconds < segundos) {
                Thread.Sleep(100);
                cumplida = condicion();
            }
            Assert.True(cumplida, "Esperando " + que);
        }

        /// <summary>
        /// Posts WM_CLOSE to each window with that caption, as a person closing it.
        /// </summary>
        public static bool Cierra(string titulo) {
            IntPtr ventana = NativeMethods.FindWindow(titulo);
            return ventana != IntPtr.Zero && NativeMethods.PostMessage(ventana, 0x10, IntPtr.Zero, IntPtr.Zero);
        }

        public static string Xdotool(string args, int segundos = 40) {
            return Ejecuta("xdotool", args, segundos);
        }

        public static string Ejecuta(string programa, string args, int segundos = 40, string casa = null) {
            var psi = new ProcessStartInfo(programa, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (casa != null) {
                psi.EnvironmentVariables["HOME"] = casa;
            }
            using (Process p = Process.Start(psi)) {
                var salida = p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(segundos * 1000)) {
                    p.Kill();
                    Assert.Fail(programa + " " + args + " no terminó");
                }
                return salida.Result;
            }
        }

        /// <summary>
        /// A new HOME, with a valid certificate named "PRUEBA" in its personal store when asked.
        /// </summary>
        public static string NuevaCasa(bool conCertificado) {
            string casa = Path.Combine(Path.GetTempPath(), "casa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(casa, "bin"));
            File.WriteAllText(Path.Combine(casa, "bin/xdg-open"), "#!/bin/sh\necho \"$1\" >> \"$HOME/abiertos\"\n");
            Ejecuta("chmod", "+x " + casa + "/bin/xdg-open");
            if (conCertificado) {
                string cer = Path.Combine(casa, "prueba.cer");
                Ejecuta("openssl", "req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=PRUEBA -keyout " + casa + "/k.pem -outform DER -out " + cer);
                Ejecuta("certmgr", "-add -c My " + cer, casa: casa);
            }
            return casa;
        }

        public void Dispose() {
            if (!proceso.HasExited) {
                Ejecuta("pkill", "-KILL -P " + proceso.Id);
                proceso.Kill();
                proceso.WaitForExit();
            }
        }
    }
}
