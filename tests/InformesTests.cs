using System;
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
        /// With a pdf path each report is saved under its name and opened (xdg-open, which the tests
        /// only record), the FDF too as its filled PDF, and the program goes on.
        /// </summary>
        [Fact]
        public void ConRutaPdfCadaInformeSeGuardaYSeAbre() {
            string nif = Sistema.NuevoNif(), x = Path.Combine(Path.GetTempPath(), nif), abiertos = Path.Combine(sistema.Casa, "abiertos");
            File.Delete(abiertos);
            using (Programa p = sistema.Arranca(Sistema.Alta("Alta", nif, DateTime.Today), Sistema.Atr01, x + ".pdf")) {
                string[] informes = { x + ".pdf", x + "_IDC.pdf", x + "_2.pdf", x + "_fdf.pdf" };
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

        [Fact]
        public void SinRutaPdfCadaInformeSeMuestraEnSuVentana() {
            Func<int> ventanas = () => Programa.Xdotool("search --onlyvisible --maxdepth 1 --name \"^$\"")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
            int antes = ventanas();
            using (sistema.Arranca(Sistema.Alta("Alta", Sistema.NuevoNif(), DateTime.Today), Sistema.Atr01)) {
                Programa.Espera(() => ventanas() >= antes + 4, "las ventanas de los cuatro informes");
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
