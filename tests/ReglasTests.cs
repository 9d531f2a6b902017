/*
 * Unit tests that run inside this process without the Sistema fixture. One checks how IniVars
 * splits INI text into sections and name/value pairs. The other loads a small form into a WebView
 * and checks, through EoWbAutomation, reads and writes of fields, the events that fire, option and
 * checkbox selection, and the error on a missing id.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using EO.WebBrowser;
using Xunit;

namespace sRedCdo.Tests {
    public class ReglasTests {
        [Fact]
        public void IniVarsLeeLasSeccionesYSusLineasEnOrden() {
            // The text covers a value that contains "=", a line with no "=", a blank line and an
            // empty value, which gives "txt_B" and "".
            string texto = "[CONF]\r\nopcion=ATR01\r\n[DATOS1]\r\nelm_=txt_A\r\ntxt_A=x=y\r\nsin igual\r\n\r\n[DATOS2]\r\ntxt_B=\r\n";
            Assert.Equal(new[] { "CONF", "DATOS1", "DATOS2" }, IniVars.ReadSectionNames(texto));
            Assert.Equal(new[] { new[] { "elm_", "txt_A" }, new[] { "txt_A", "x=y" } }, IniVars.ReadSection(texto, "DATOS1"));
            Assert.Equal(new[] { new[] { "txt_B", "" } }, IniVars.ReadSection(texto, "DATOS2"));
            // A section that is not present gives an empty result, not null.
            Assert.Empty(IniVars.ReadSection(texto, "OTRA"));
        }

        /// <summary>
        /// The select's onchange writes the new value into the title. The script records focus,
        /// change and blur on t in ev, so the tests can read both back through Eval.
        /// </summary>
        private const string Pagina = "<form id='f'><select name='s' onchange=\"document.title='cambio:'+this.value\">"
            + "<option value='1'>Uno</option><option value='2'>Dos</option></select><input name='t'>"
            + "<input type='checkbox' name='c' value='S' checked><input type='radio' name='r' value='a'><input type='radio' name='r' value='b'>"
            + "</form><script>var ev = []; ['focus', 'change', 'blur'].forEach(function (n) { "
            + "document.getElementsByName('t')[0].addEventListener(n, function () { ev.push(n); }); });</script>";

        /// <summary>
        /// What RellenaFormulario does to a page, through EoWbAutomation on a WebView of the EO stand-in.
        /// </summary>
        [Fact]
        public void EoWbAutomationRellenaElFormularioDeLaPagina() {
            var vista = new WebView();
            var eo = new EoWbAutomation { WebView = vista };
            bool cargada = false;
            vista.LoadCompleted += (s, e) => cargada = true;
            vista.LoadUrl("data:text/html;charset=utf-8," + Uri.EscapeDataString(Pagina));
            // Pumps messages for at most 600 × 50 ms, that is 30 seconds, until LoadCompleted
            // fires.
            for (int i = 0; i < 600 && !cargada; i++) {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            // The finally destroys the view even when an assertion fails.
            try {
                Assert.True(cargada);
                Assert.Null(eo.GetFormById("otro"));
                string form = eo.GetFormById("f");
                // Quotes, a closing script tag, a backslash and ñ must all arrive in the field
                // unchanged.
                string texto = "O'Brien \"x\" </script> \\ ñ";
                eo.FormObjSetValue(form, "t", texto);
                Assert.Equal(texto, eo.ObjGetValueByName("t"));
                // Setting a value must fire focus, change and blur in that order.
                Assert.Equal("focus,change,blur", eo.Eval("ev.join()"));
                eo.FormOptionSelect(form, "s", "Dos", 1, "byText");
                // The new title shows that selecting the option ran its onchange.
                Assert.Equal("cambio:2", eo.Eval("document.title"));
                // A text that matches no option returns "".
                Assert.Equal("", eo.FormOptionSelect(form, "s", "Tres", 1, "byText"));
                eo.FormCheckBoxSelect(form, "c", "S", 1, "byValue");
                eo.FormCheckBoxSelect(form, "r", "b", 1, "byValue");
                // c was checked already and stays checked; selecting radio b leaves a unchecked.
                Assert.Equal("true,false,true", eo.Eval("[f.c.checked, f.r[0].checked, f.r[1].checked].join()"));
                Assert.Throws<JSException>(() => eo.ObjClickById("nada"));
            }
            finally {
                vista.Destroy();
            }
        }
    }
}
