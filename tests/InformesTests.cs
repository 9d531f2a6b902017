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
        /// The first report is saved as the path given. Opening it with its program fails under
        /// Debian's mono (its shell execute never runs xdg-open): the program's fatal error.
        /// </summary>
        [Fact]
        public void ElPrimerInformeSeGuardaComoLaRutaDada() {
            string pdf = Path.Combine(Path.GetTempPath(), Sistema.NuevoNif() + ".pdf");
            using (Programa p = sistema.Arranca(Sistema.Alta("Alta", Path.GetFileNameWithoutExtension(pdf), DateTime.Today), Sistema.Atr01, pdf)) {
                Programa.Espera(() => Programa.Cierra("Error"), "el error al abrirlo");
                Assert.Contains("(Resolucion - Alta)", File.ReadAllText(pdf));
                Assert.True(p.Termina(), p.Salida.ToString());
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
        public void ElFdfRellenaElFormularioPdfQueNombra() {
            string fdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fdf");
            File.WriteAllText(fdf, "%FDF-1.2\n1 0 obj\n<< /FDF << /F (http://127.0.0.1:" + (sistema.Portal.Puerto + 1)
                + "/formularios/IDC.pdf) /Fields [ << /V (12345678Z) /T (NIF) >> << /V (Baja) /T (ACCION) >> ] >> >>\nendobj\n");
            using (PdfDocument pdf = PdfReader.Open(Utils.ProcesarFDF(fdf), PdfDocumentOpenMode.Import)) {
                var campos = pdf.AcroForm.Elements.GetArray("/Fields").Elements.Items
                    .Select(r => (PdfDictionary)((PdfReference)r).Value).ToDictionary(d => d.Elements.GetString("/T"), d => d.Elements.GetString("/V"));
                Assert.Equal(new[] { "12345678Z", "Baja", "" }, new[] { "NIF", "ACCION", "FECHA" }.Select(n => campos[n]));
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
