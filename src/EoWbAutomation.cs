/*
 * Drives a page in an EO.WebBrowser WebView by building JavaScript source and running it through
 * EvalScript. Names, ids and values pass through JsString before going inside quoted script
 * literals, while form references, property names and indexes are spliced in as raw script. Most
 * methods use Eval, which turns script errors and null results into an empty string. GetFormById
 * or GetFormByName stores a form in a script variable and returns its name, which the Form methods
 * take as their form argument.
 */
using System;
using System.Text;

using EO.WebBrowser;

namespace sRedCdo
{
    class EoWbAutomation
    {
        private WebView webView;

        public WebView WebView
        {
            get { return webView; }
            set { webView = value; }
        }

        private static string JsString(string s)
        {
            if (s == null)
                return "";

            var sb = new StringBuilder(s.Length + 8);

            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '<': sb.Append("\\u003c"); break;
                    case '>': sb.Append("\\u003e"); break;
                    case '\u2028': sb.Append("\\u2028"); break;
                    case '\u2029': sb.Append("\\u2029"); break;
                    default:
                        if (c < 0x20)
                            sb.AppendFormat("\\u{0:x4}", (int)c);
                        else
                            sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the script's completion value as text, which is why the templates below end with
        /// a bare expression such as res;. A JSException and a null result both give an empty
        /// string, while other exception types still propagate.
        /// </summary>
        public string Eval(string jsExpression)
        {
            object result;

            try
            {
                result = webView.EvalScript(jsExpression);
            }
            catch (EO.WebBrowser.JSException)
            {
                result = null;
            }

            return result != null ? result.ToString() : "";
        }

        /// <summary>
        /// Stores the element with that id in a script variable named frm plus the id, e.g. login
        /// gives frmlogin, and returns that name. When nothing has that id, getElementById returns
        /// null, which the == undefined test also matches, so the script yields the sentinel jur.
        /// Any result other than the fixed form text gives null, including the empty string Eval
        /// returns on error.
        /// </summary>
        public string GetFormById(string formId)
        {
            var jsTemplate = @"
                var frm<<formId>> = document.getElementById( '<<formId>>' );

                if (frm<<formId>> == undefined) {
                    var res = 'jur';
                } else {
                    var res = '[object HTMLFormElement]'
                }

                res;
            ";

            // The quoted placeholder must be replaced first; otherwise the raw replacement would
            // also consume it and leave the id unescaped inside the string literal.
            if (Eval(jsTemplate.Replace("'<<formId>>'", "'" + JsString(formId) + "'").Replace("<<formId>>", formId)) != "[object HTMLFormElement]")
                return null;
            else
                return "frm" + formId;
        }

        /// <summary>
        /// Takes the first element with that name; an empty list yields undefined, so the script
        /// returns jur and the method returns null.
        /// </summary>
        public string GetFormByName(string formName)
        {
            var jsTemplate = @"
                var frm<<formName>> = document.getElementsByName( '<<formName>>' )[0];

                if (frm<<formName>> == undefined) {
                    var res = 'jur';
                } else {
                    var res = '[object HTMLFormElement]'
                }

                res;
            ";

            if (Eval(jsTemplate.Replace("'<<formName>>'", "'" + JsString(formName) + "'").Replace("<<formName>>", formName)) != "[object HTMLFormElement]")
                return null;
            else
                return "frm" + formName;
        }

        /// <summary>
        /// Calls EvalScript directly, so a script error such as a missing id reaches the caller as
        /// an exception instead of becoming an empty string; FormInputClick behaves the same way.
        /// </summary>
        public object ObjClickById(string id)
        {
            return this.webView.EvalScript("document.getElementById( '" + JsString(id) + "' ).click();");
        }

        /// <summary>
        /// Fires a bubbling, cancelable dblclick MouseEvent, because the DOM click() method only
        /// produces a single click.
        /// </summary>
        public object ObjDblClickById(string id)
        {
            return this.webView.EvalScript("document.getElementById( '" + JsString(id) + "' ).dispatchEvent( new MouseEvent( 'dblclick', {'view': window, 'bubbles': true, 'cancelable': true} ) );");
        }

        public string InputClickByName(string name, int index = 0)
        {
            return Eval("document.getElementsByName( '" + JsString(name) + "' )[" + index + "].click();");
        }

        //Titulo de la pagina
        public string DocGetTitle(string name, int index = 0)
        {
            return Eval("document.title;");
        }
        public string GetBodyHTML()
        {
            return this.webView.GetDOMWindow().document.body.innerHTML;
        }

        public string ObjGetHTMLById(string objId)
        {
            return Eval("document.getElementById( '" + JsString(objId) + "' ).innerHTML;");
        }

        public string ObjGetHTMLByName(string name, int index = 0)
        {
            return Eval("document.getElementsByName( '" + JsString(name) + "' )[" + index + "].innerHTML;");
        }

        public string ObjGetHTMLByTagName(string name, int index = 0)
        {
            return Eval("document.getElementsByTagName( '" + JsString(name) + "' )[" + index + "].innerHTML;");
        }

        public string ObjGetValueByName(string name, int index = 0)
        {
            return Eval("document.getElementsByName( '" + JsString(name) + "' )[" + index + "].value;");
        }

        /// <summary>
        /// Eval returns the assigned value, since a JavaScript assignment evaluates to its
        /// right-hand side.
        /// </summary>
        public string ObjSetValueByName(string name, string value, int index = 0)
        {
            return Eval("document.getElementsByName( '" + JsString(name) + "' )[" + index + "].value = '" + JsString(value) + "';");
        }

        public string InputSetCheckedByName(string name, bool value, int index = 0)
        {
            // Writes lowercase true or false, because bool.ToString would give True or False,
            // which are not JavaScript literals.
            return Eval("document.getElementsByName( '" + JsString(name) + "' )[" + index + "].checked = " + (value ? "true" : "false") + ";");
        }

        /// <summary>
        /// Argument order is the reverse of ObjSetValueByName. Setting a select element's value
        /// picks the option with that value, and this always acts on the first element of that
        /// name.
        /// </summary>
        public string OptionSelectWithValueByObjName(string optionValue, string name)
        {
            return ObjSetValueByName(name, optionValue);
        }

        public string ObjGetPropertyById(string id, string propertyName)
        {
            return Eval("document.getElementById( '" + JsString(id) + "' )." + propertyName + ";");
        }

        public string ObjGetPropertyByName(string name, string propertyName, int index = 0)
        {
            return Eval("document.getElementsByName( '" + JsString(name) + "' )[" + index + "]." + propertyName + ";");
        }

        public string ObjSetPropertyByName(string name, string value, string propertyName, int index = 0)
        {
            return Eval("document.getElementsByName( '" + JsString(name) + "' )[" + index + "]." + propertyName + " = '" + JsString(value) + "';");
        }

        /// <summary>
        /// form is spliced in as a script expression, such as the variable name returned by
        /// GetFormById; namedItem matches an element by name or id.
        /// </summary>
        public string FormObjGetValue(string form, string nameOrId)
        {
            return Eval(form + ".elements.namedItem('" + JsString(nameOrId) + "').value;");
        }

        // nameOrId: el name u el id del elemento a establecer el valor
        public string FormObjSetValue(string form, string nameOrId, string value)
        {
            // Raises focus, sets the value, then raises change, blur and propertychange, so page
            // handlers bound to those events run as after an edit. res keeps the assigned value as
            // the script's result.
            string jsTemplate = @"
                var elem = " + form + ".elements.namedItem( '" + JsString(nameOrId) + @"' );

                // Lanzar focus
                elem.dispatchEvent(new Event('focus'));
                
                // Establecer el valor. El keyup lo omitimos porque no pulsamos teclas
                var res = elem.value = '" + JsString(value) + @"';

                //Change y blur
                elem.dispatchEvent(new Event('change'));
                elem.dispatchEvent(new Event('blur'));
                elem.dispatchEvent(new Event('propertychange'));

                res;
            ";

            return Eval(jsTemplate);
        }

        /// <summary>
        /// With mode byIndex, index sets selectedIndex directly (the default 1 selects the second
        /// option) and no change event is raised. Any other mode compares each option's text when
        /// mode is byText, and its value otherwise, using strict equality. It selects the first
        /// match and dispatches change on the select. When no option matches, elem stays null and
        /// the script fails.
        /// </summary>
        public string FormOptionSelect(string form, string nameOrId, string value, int index = 1, string mode = "byValue")
        {
            string jsTemplate = "";

            if (mode == "byIndex")
            {
                jsTemplate = form + ".elements.namedItem('" + JsString(nameOrId) + "').options.selectedIndex = " + index + ";";
            }
            else
            {
                jsTemplate = @"
                    var item = " + form + ".elements.namedItem( '" + JsString(nameOrId) + @"' );
                    var selOpts = item.options;

                    var elem = null;

                    for (i = 0; i < selOpts.length; i++)
                    {
                        if (selOpts[i]." + (mode == "byText" ? "text" : "value") + @" === '" + JsString(value) + @"')
                        {
                            elem = selOpts[i];
                            break;
                        }
                    }

                    elem.selected = true;
                    item.dispatchEvent(new Event('change'));";
            }

            return Eval(jsTemplate);

        }

        // El index aquí no es el número de posición, sino si se aplica chequear ó no unchecked/true/false en este caso
        public string FormCheckBoxSelect(string form, string nameOrId, string value, int index = 1, string mode = "byValue")
        {
            // index 0 appends = false and index 1 appends = true. Any other value leaves
            // el.checked; as a bare expression, so whatever state the click produced is kept.
            string marc = ";";

            if (index == 0) //desmarcar
                marc = " = false;";
            else if (index == 1) // marcar
                marc = " = true;";

            // With an empty nameOrId the script scans every input of the form; otherwise it uses
            // namedItem, which returns one element, or a collection when several share the name. A
            // single radio or checkbox matches byIndex only at position 0, and byValue by its
            // value. For a collection, the radio and checkbox entries are taken in order: byIndex
            // reads value as a position (2 is the third), while byValue keeps the last match. The
            // match is clicked first so its handlers run, then checked is forced as set above.
            string jsTemplate = @"
                function checkBoxSelect(nombre, chkString, modo)
			    {
				    var eles = null;

				    if (nombre === '') {
					    eles = " + form + @".getElementsByTagName('input');
                    } else {
					    eles = " + form + @".elements.namedItem(nombre);
				    }

				    if (eles === null) {
                        alert('Error al seleccionar el checkbox');
					    return false;
				    }

                    var el = null, found = false;

				    if (eles.type === 'radio' || eles.type === 'checkbox' ) {
					    el = eles;
					    if (modo == 'byIndex') {
						    if (parseInt(chkString) === 0) {
							    found = true;
						    }
					    } else {
						    if (el.value === chkString) {
							    found = true;
						    }
					    }
				    } else {
					    var radios = [];

					    for (var i = 0; i<eles.length; ++i) {                            
						    if (eles[i].type === 'radio' || eles[i].type === 'checkbox') {
							    radios.push(eles[i]);
						    }
					    }

					    if (modo == 'byIndex') {
						    el = radios[parseInt(chkString)];

						    if (el !== undefined) {
							    found = true;
						    }
					    } else {
						    for (var i = 0; i<radios.length; i++) {
							    if (radios[i].value === chkString) {
								    el = radios[i];
								    found = true;
							    }
						    }
					    }
				    }

				    if (found) {
                        el.click();
					    el.checked" + marc + @";                        
				    }
			    }

                checkBoxSelect( '" + JsString(nameOrId) + @"', '" + JsString(value) + @"', '" + JsString(mode) + @"' );
            ";

            return Eval(jsTemplate);
        }

        public object FormInputClick(string form, string nameOrId)
        {
            return this.webView.EvalScript(form + ".elements.namedItem('" + JsString(nameOrId) + "').click();");
        }

        /// <summary>
        /// Clicks the first input in the form whose type and value both equal the arguments, e.g.
        /// type submit with value Enviar; nothing is clicked when none match.
        /// </summary>
        public object FormInputClickByTypeValue(string form, string type, string value)
        {
            string jsTemplate = @"
                function inputClick(tipo, valor)
			    {
				    var eles = " + form + @".getElementsByTagName('input');

				    if (eles === null) {
                        alert('Error al seleccionar el input');
					    return false;
				    }

                    var el = null, found = false;

				    if (eles.type === tipo ) {
					    el = eles;
					    if (el.value === valor) {
							found = true;
						}
				    } else {
					    for (var i = 0; i<eles.length; ++i) {
                            el = eles[i];
						    if (el.type === tipo && el.value === valor) {
							    found = true;
							    break;
						    }
					    }
				    }

				    if (found) {
					    el.click();
				    }
			    }

                inputClick( '" + JsString(type) + @"', '" + JsString(value) + @"' );
            ";

            return Eval(jsTemplate);
        }
    }
}
