using System;
using System.Drawing;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Xunit;

namespace sRedCdo.Tests {
    [Collection("Sistema")]
    public class InformesTests {
        private readonly Sistema sistema;

        public InformesTests(Sistema sistema) {
            this.sistema = sistema;
        }

        /// <summary>
        /// With a pdf path (here its extension in capitals) each report is saved under its name and
        /// opened (xdg-open, which the tests only record), the FDF too as its filled PDF, and the
        /// program goes on.
        /// </summary>
        [Fact]
        public void ConRutaPdfCadaInformeSeGuardaYSeAbre() {
            string nif = Sistema.NuevoNif(), x = Path.Combine(Path.GetTempPath(), nif), abiertos = Path.Combine(sistema.Casa, "abiertos");
            File.Delete(abiertos);
            using (Programa p = sistema.Arranca(Sistema.Alta("Alta", nif, DateTime.Today), Sistema.Atr01, x + ".PDF")) {
                string[] informes = { x + ".PDF", x + "_IDC.pdf", x + "_2.pdf", x + "_fdf.pdf" };
                Programa.Espera(() => File.Exists(abiertos) && File.ReadAllLines(abiertos).Length == 4, "los cuatro informes abiertos");
                Assert.Equal(informes, File.ReadAllLines(abiertos));
                Assert.Contains("(Resolucion - Alta)", File.ReadAllText(informes[0]));
                Assert.Contains("(Informe de Datos para la Cotizacion - Alta)", File.ReadAllText(informes[1]));
                Assert.Contains("(Justificante - Alta)", File.ReadAllText(informes[2]));
                Assert.Contains("/V (" + nif + ") /T (NIF)", File.ReadAllText(x + ".fdf"));
                using (PdfDocument pdf = PdfReader.Open(informes[3], PdfDocumentOpenMode.Import)) {
                    var campos = pdf.AcroForm.Elements.GetArray("/Fields").Elements.Items
                        .Select(r => (PdfDictionary)((PdfReference)r).Value).ToDictionary(d => d.Elements.GetString("/T"), d => d.Elements.GetString("/V"));
                    Assert.Equal(new[] { nif, "Alta" }, new[] { "NIF", "ACCION" }.Select(n => campos[n]));
                }
                Assert.False(p.Termina(2), p.Salida);
                Assert.Equal(IntPtr.Zero, NativeMethods.FindWindow("Error"));
            }
        }

        /// <summary>
        /// Without a pdf path each report opens in a window of its own, and the three PDFs are shown
        /// there by the browser's viewer. The FDF, which no browser shows, is downloaded.
        /// </summary>
        [Fact]
        public void SinRutaPdfCadaInformeSeMuestraEnSuVentana() {
            Func<string[]> ventanas = () => Programa.Xdotool("search --onlyvisible --maxdepth 1 --name \"^$\"")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string[] antes = null;
            // The X server's own window is always there: an empty answer is a search that failed.
            Programa.Espera(() => (antes = ventanas()).Length > 0, "las ventanas de antes");
            using (sistema.Arranca(Sistema.Alta("Alta", Sistema.NuevoNif(), DateTime.Today), Sistema.Atr01)) {
                Programa.Espera(() => ventanas().Except(antes).Count() >= 4, "las ventanas de los cuatro informes");
                Programa.Espera(() => ventanas().Except(antes).Count(MuestraUnInforme) == 3, "los tres PDF en sus ventanas");
            }
        }

        /// <summary>
        /// Raises the window and reads it from the screen once it has been drawn: a white page
        /// with dark text on it, as the viewer shows a report, not one colour.
        /// </summary>
        private static bool MuestraUnInforme(string ventana) {
            string g = Programa.Xdotool("windowraise " + ventana + " sleep 0.5 getwindowgeometry --shell " + ventana);
            if (!g.Contains("HEIGHT=")) {
                return false;
            }
            Rectangle r = Programa.Geometria(g);
            using (var imagen = new Bitmap(r.Width, r.Height)) {
                using (Graphics grafico = Graphics.FromImage(imagen)) {
                    grafico.CopyFromScreen(r.X, r.Y, 0, 0, r.Size);
                }
                int texto = 0;
                for (int y = 0; y < r.Height; y++) {
                    float[] luz = Enumerable.Range(0, r.Width).Select(x => imagen.GetPixel(x, y).GetBrightness()).ToArray();
                    // A row of the page, and in it the dark points with the page's white on both sides.
                    if (luz.Count(l => l > 0.97) > r.Width * 0.4) {
                        texto += Enumerable.Range(3, r.Width - 6).Count(x => luz[x] < 0.4
                            && luz.Skip(x - 3).Take(3).Any(l => l > 0.97) && luz.Skip(x + 1).Take(3).Any(l => l > 0.97));
                    }
                }
                return texto >= 50;
            }
        }

        [Fact]
        public void FdfParserQuitaLosEscapesYSeQuedaConElUltimoValor() {
            string fdf = Path.GetTempFileName();
            File.WriteAllText(fdf, "%FDF-1.2\n1 0 obj\n<< /FDF << /F (http://127.0.0.1/a.pdf) /Fields [ << /V (a\\(b\\)) /T (N) >> "
                + "<< /V (1) /T (D) >> << /V (2) /T (D) >> ] >> >>\nendobj\n");
            FDFData datos = FDFParser.Parse(fdf);
            Assert.Equal("http://127.0.0.1/a.pdf", datos.Url);
            Assert.Equal("a(b)", datos.Fields["N"]);
            Assert.Equal("2", datos.Fields["D"]);
        }
    }
}
