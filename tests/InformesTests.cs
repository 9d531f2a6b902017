using System;
using System.IO;
using System.Linq;
using System.Threading;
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

        [Fact]
        public void LosInformesSeGuardanConSusNombresYElFdfRellenaSuPdf() {
            string nif = Sistema.NuevoNif(), x = Path.Combine(Path.GetTempPath(), nif);
            using (sistema.Arranca(Sistema.Alta("Alta", nif, DateTime.Today), Sistema.Atr01, x + ".pdf")) {
                string[] ficheros = { x + ".pdf", x + "_IDC.pdf", x + "_2.pdf", x + ".fdf", x + "_fdf.pdf" };
                Programa.Espera(() => ficheros.All(File.Exists), "los informes");
                Thread.Sleep(1000);
                Assert.Contains("(Resolucion - Alta)", File.ReadAllText(ficheros[0]));
                Assert.Contains("(Informe de Datos para la Cotizacion - Alta)", File.ReadAllText(ficheros[1]));
                Assert.Contains("(Justificante - Alta)", File.ReadAllText(ficheros[2]));
                using (PdfDocument pdf = PdfReader.Open(ficheros[4], PdfDocumentOpenMode.Import)) {
                    var campos = pdf.AcroForm.Elements.GetArray("/Fields").Elements.Items
                        .Select(r => (PdfDictionary)((PdfReference)r).Value).ToDictionary(d => d.Elements.GetString("/T"), d => d.Elements.GetString("/V"));
                    Assert.Equal(new[] { nif, "011128123456742", "Alta", DateTime.Today.ToString("dd/MM/yyyy") },
                        new[] { "NIF", "CCC", "ACCION", "FECHA" }.Select(n => campos[n]));
                }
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
