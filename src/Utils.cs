using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.IO;

namespace sRedCdo {
    static class Utils {
        private static Form splash;
        private static Label lblSplash;

        /// <summary>
        /// Appends the text to this machine's error log, the one that each request starts anew.
        /// </summary>
        public static void ErrorMsg(string texto) {
            LogMsg(texto, Program.maquina + "_errss");
        }

        public static void ErrorBox(string texto) {
            MessageBox.Show(texto, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void WarnBox(string texto) {
            MessageBox.Show(texto, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void InfoBox(string texto) {
            MessageBox.Show(texto, "Información", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Only waits; callers that need events pumped call DoEvents themselves.
        /// </summary>
        public static void Inkey(double segundos) {
            Thread.Sleep(TimeSpan.FromSeconds(segundos));
        }

        /// <summary>
        /// tipo is "Console", "Splash" or "Mensaje". An empty text hides the splash; segundos
        /// greater than 0 keeps it up that long and then hides it.
        /// </summary>
        public static void muestraMensaje(string texto, string tipo, int segundos = 0) {
            switch (tipo) {
                case "Console":
                    Console.WriteLine(texto);
                    break;
                case "Splash":
                    if (string.IsNullOrEmpty(texto)) {
                        if (splash != null) {
                            splash.Hide();
                        }
                        break;
                    }
                    if (splash == null || splash.IsDisposed) {
                        splash = new Form {
                            FormBorderStyle = FormBorderStyle.None,
                            StartPosition = FormStartPosition.CenterScreen,
                            Size = new Size(420, 90),
                            ShowInTaskbar = false,
                            TopMost = true
                        };
                        lblSplash = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BorderStyle = BorderStyle.FixedSingle };
                        splash.Controls.Add(lblSplash);
                    }
                    lblSplash.Text = texto;
                    splash.Show();
                    splash.Refresh();
                    if (segundos > 0) {
                        Inkey(segundos);
                        splash.Hide();
                    }
                    break;
                case "Mensaje":
                    MessageBox.Show(texto);
                    break;
            }
        }

        public static void LogMsg(string texto, string fichero) {
            File.AppendAllText(Program.rutaLogs + fichero + ".log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + texto + Environment.NewLine);
        }

        /// <summary>
        /// The file name part of patron may hold wildcards, e.g. @"C:\sred\PC_1*_sRed.dll".
        /// </summary>
        public static void BorrarArchivos(string patron) {
            patron = patron.Replace('\\', Path.DirectorySeparatorChar);
            string carpeta = Path.GetDirectoryName(patron);
            if (Directory.Exists(carpeta)) {
                foreach (string fichero in Directory.GetFiles(carpeta, Path.GetFileName(patron))) {
                    File.Delete(fichero);
                }
            }
        }

        public static string Replace(string texto, string antiguo, string nuevo, StringComparison comparacion) {
            var sb = new StringBuilder();
            int inicio = 0, pos;
            while ((pos = texto.IndexOf(antiguo, inicio, comparacion)) >= 0) {
                sb.Append(texto, inicio, pos - inicio).Append(nuevo);
                inicio = pos + antiguo.Length;
            }
            return sb.Append(texto.Substring(inicio)).ToString();
        }

        private static List<X509Certificate2> CertificadosValidos() {
            var validos = new List<X509Certificate2>();
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 cert in store.Certificates) {
                if (cert.NotBefore <= DateTime.Now && DateTime.Now <= cert.NotAfter) {
                    validos.Add(cert);
                }
            }
            store.Close();
            return validos;
        }

        /// <summary>
        /// The names of the current user's personal certificates that are valid today.
        /// </summary>
        public static List<string> ObtenerCertificadosValidosIE() {
            return CertificadosValidos().ConvertAll(c => c.GetNameInfo(X509NameType.SimpleName, false));
        }

        public static X509Certificate GetCertByName(string nombre) {
            return CertificadosValidos().Find(c => c.GetNameInfo(X509NameType.SimpleName, false) == nombre);
        }

        /// <summary>
        /// Opens the file with its associated program; mono's shell execute on Unix never runs
        /// xdg-open for a document, so there xdg-open is started itself.
        /// </summary>
        public static void AbreFichero(string fichero) {
            if (Environment.OSVersion.Platform == PlatformID.Unix) {
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + fichero + "\"") { UseShellExecute = false });
            }
            else {
                Process.Start(fichero);
            }
        }

        /// <summary>
        /// Fills the PDF form that the FDF names with the FDF's values and saves it beside the FDF,
        /// e.g. x.fdf gives x_fdf.pdf, so the report saved as x.pdf stays. Returns that PDF's path.
        /// </summary>
        public static string ProcesarFDF(string fdf) {
            if (GlobalFontSettings.FallbackFontResolver == null) {
                GlobalFontSettings.FallbackFontResolver = new Fuentes();
            }
            FDFData datos = FDFParser.Parse(fdf);
            string pdf = Path.ChangeExtension(fdf, null) + "_fdf.pdf";
            using (PdfDocument doc = PdfReader.Open(new MemoryStream(datos.PDF), PdfDocumentOpenMode.Modify)) {
                PdfAcroForm form = doc.AcroForm;
                foreach (KeyValuePair<string, string> campo in datos.Fields) {
                    form.Fields[campo.Key]?.Elements.SetString(PdfAcroField.Keys.V, campo.Value);
                }
                form.Elements.SetBoolean(PdfAcroForm.Keys.NeedAppearances, true);
                doc.Save(pdf);
            }
            return pdf;
        }

        /// <summary>
        /// The fields' appearance needs fonts, which PDFsharp finds by itself only on Windows: the
        /// system's font for each family, as fontconfig matches it.
        /// </summary>
        private class Fuentes : IFontResolver {
            public FontResolverInfo ResolveTypeface(string familia, bool negrita, bool cursiva) {
                return new FontResolverInfo(familia + (negrita ? ":bold" : "") + (cursiva ? ":italic" : ""));
            }

            public byte[] GetFont(string cara) {
                var psi = new ProcessStartInfo("fc-match", "-f %{file} \"" + cara + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
                using (Process fc = Process.Start(psi)) {
                    return File.ReadAllBytes(fc.StandardOutput.ReadToEnd());
                }
            }
        }
    }
}
