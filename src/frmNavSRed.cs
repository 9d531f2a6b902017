/*
 * Drives an embedded browser through a series of web forms described by an INI-style data file,
 * then records the outcome. CargaDatos reads and deletes the data file, checks that its first
 * section is CONF, and sets the mode flags. IniciaSesion starts the first navigation, and each
 * LoadCompleted event advances proximaSeccion and calls RellenaFormulario to fill the next
 * section. CompruebaErrores scans the page for known messages and throws UserException for both
 * failure and success; HandleUserException turns these into warnings or a recorded result. After
 * Completado, tmrAltas may keep polling the page for a final result, and a WM_COMMAND message can
 * restart the whole flow through ProcesarPeticion with fresh per-request state.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;

using EO.Base;
using EO.WebBrowser;

using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using Chilkat;

namespace sRedCdo {
    public partial class frmNavSRed : Form {
        /// <summary>
        /// Host form for the latest popup opened by the page. The download handlers close it, so
        /// only the most recent popup is tracked.
        /// </summary>
        private Form m_NewWindowForm;
        /// <summary>
        /// Index into secciones of the next section to fill. It starts at 1 because section 0 is
        /// CONF, or at 0 in menu-only mode.
        /// </summary>
        private int proximaSeccion;
        /// <summary>
        /// Number of PDFs saved for the current request; eoWebSRed_BeforeDownload uses it to pick
        /// the file name suffix.
        /// </summary>
        private int pdfs;
        /// <summary>
        /// Backing field for IsLoaded, toggled by eoWebSRed_StatusMessageChanged.
        /// </summary>
        private bool m_bLoadingStopped;
        private bool usaProsa;
        private bool usaIsinca;
        /// <summary>
        /// Set once a Prosa page shows "dialogoMensajes"; it selects the last branch of
        /// CompruebaErrores.
        /// </summary>
        private bool usaProsaNuevo;
        /// <summary>
        /// Set only when a PDF or FDF download is forced. Every download handler checks it before
        /// acting.
        /// </summary>
        private bool grabaPdfs;
        /// <summary>
        /// When true, GrabarError writes the result entry and the optional XML, and Completado
        /// starts tmrAltas.
        /// </summary>
        private bool grabaRespuesta;
        private string lastError = "";
        /// <summary>
        /// Path of the per-machine error log, deleted at the start of every CargaDatos.
        /// </summary>
        private string ficheroError;
        /// <summary>
        /// Full text of the data file. It is kept after the file is deleted so that sections can
        /// still be read later, including by GrabarError.
        /// </summary>
        private string datosIni;
        private string url;
        private string maquina;
        /// <summary>
        /// Value of the first CONF line; result messages such as opcion + "_OK" are compared
        /// against it.
        /// </summary>
        private string opcion;
        /// <summary>
        /// Automation helper bound to eoWebSRed in IniciaSesion. All form lookups and clicks go
        /// through it.
        /// </summary>
        private EoWbAutomation eo;
        /// <summary>
        /// Mobile mode means exactly two sections and option ATR01. The window stays hidden and the
        /// form disposes itself once done.
        /// </summary>
        private bool grabaMovil;
        /// <summary>
        /// Check mode is set when the url starts with "_". It ends the process after writing an
        /// EXITO or ERROR log entry.
        /// </summary>
        private bool comprobando;
        /// <summary>
        /// Menu-only mode means a lone CONF section with option ATR00.
        /// </summary>
        private bool soloMenu;
        /// <summary>
        /// Set once the last section is handled; after that, eoWebSRed_LoadCompleted does nothing
        /// more for this request.
        /// </summary>
        private bool completado;
        /// <summary>
        /// CargaDatos overwrites this from the url on every request.
        /// </summary>
        private bool usaJacada = true;
        /// <summary>
        /// Section names of the data file in file order; secciones[0] must be CONF.
        /// </summary>
        private string[] secciones;
        /// <summary>
        /// Set by Esc or by closing the form, and cleared for each new request. EsperaCarga and the
        /// tmrAltas wait loop poll it to leave their loops.
        /// </summary>
        private bool cancel = false;
        /// <summary>
        /// Number of sections. Menu-only mode raises it from 1 to 2, so the load after the menu
        /// page counts as the last step.
        /// </summary>
        private int numSecciones;

        public frmNavSRed(string ficheroDatos, string url) {
         
            // The license is registered before InitializeComponent creates the WebView.
            EO.WebBrowser.Runtime.AddLicense("YOUR_EO_LICENSE_KEY");
            EO.Base.Runtime.Exception += Runtime_Exception;

            InitializeComponent();

            // The background image is optional; picFondo stays empty if the file is missing.
            string fondo = Path.Combine(Program.ruta, @"imagenes\fondonet.gif");
            if (File.Exists(fondo)) {
                picFondo.Image = System.Drawing.Image.FromFile(fondo);
            }
            // While the first request loads, the browser shows fondonet.htm from the program
            // folder, or a blank page if that file is absent.
            string splash = Path.Combine(Application.StartupPath, "fondonet.htm");
            eoWebSRed.Url = File.Exists(splash) ? splash : "about:blank";

            // Spaces are replaced so the value can be used in file names; for example, machine "PC
            // 1" and user "user1" give "PC_1_user1".
            maquina = (Environment.MachineName + "_" + Environment.UserName).Replace(' ', '_');
            ficheroError = Program.rutaLogs + maquina + "_errss.log";
            CargaDatos(ficheroDatos, url);
            // On a UserException, CargaDatos disposes the form through btnSalir_Click, so the
            // constructor must stop here before creating the automation helper.
            if (IsDisposed) {
                return;
            }
            eo = new EoWbAutomation();
            ProcesaDatos();
        }

        /// <summary>
        /// Logs the library exception together with its stack trace and the library logs, then
        /// rethrows it.
        /// </summary>
        private void Runtime_Exception(object sender, EO.Base.ExceptionEventArgs e) {
            Utils.ErrorMsg("Runtime_Exception: " + e.ErrorException.Message);
            Utils.ErrorMsg("Detail: " + e.ErrorException.StackTrace);
            Utils.ErrorMsg("EoLogs: " + EO.Base.Runtime.GetLogs());
            throw e.ErrorException;
        }

        //accesores
        public bool IsLoaded {
            get {
                return m_bLoadingStopped;
            }

            set {
                m_bLoadingStopped = value;
            }
        }

        /***************************************************/
        //Eventos para eoWebSRed
        private void eoWebSRed_ConsoleMessage(object sender, ConsoleMessageEventArgs e) {
            // Copies page console messages, with their source and line number, to the "Console"
            // output.
            Utils.muestraMensaje(e.Source + " " + e.Severity.ToString() + " " + e.LineNumber + ":" + e.Message, "Console");
        }
        private void eoWebSRed_LoadFailed(object sender, LoadFailedEventArgs e) {
            // Error code -3 is neither logged nor acted on. Every other code is logged, and -7 is
            // also turned into an exception carrying a timeout message.
            if ((int)e.ErrorCode != -3) {
                Utils.ErrorMsg("Load Failed. Error code: " + e.ErrorCode + " - Error Msg: " + e.ErrorMessage + " - Url: " + e.Url);
                if ((int)e.ErrorCode == -7) {
                    throw new Exception("TimedOut. La conexión lleva demasiado tiempo sin responder.");
                }
            }
        }
        /// <summary>
        /// Advances the request one page at a time. Example with sections CONF, DATOS1, DATOS2
        /// (numSecciones 3): the first load fills DATOS1 and proximaSeccion becomes 2, and the next
        /// load fills DATOS2 and it becomes 3. If DATOS2 clicked nothing, RellenaFormulario has
        /// already set completado; otherwise the following load finds proximaSeccion ==
        /// numSecciones. Either way, Completado runs once.
        /// </summary>
        private void eoWebSRed_LoadCompleted(object sender, LoadCompletedEventArgs e) {
            try {
                if (!completado) {
                    // In menu-only mode the first load is the fixed page from IniciaSesion. Only
                    // now is the request url loaded, and numSecciones grows to 2 so the next load
                    // ends the request.
                    if (proximaSeccion == 0 && soloMenu) {
                        Navigate(url);
                        proximaSeccion++;
                        numSecciones++;
                    }
                    else if (proximaSeccion > 0 && proximaSeccion < numSecciones) {
                        if (proximaSeccion == 1) {
                            // On the first form page the background stays visible only in mobile
                            // mode, where the window itself is hidden.
                            picFondo.Visible = grabaMovil;
                            if (!grabaMovil) {
                                Utils.muestraMensaje("", "Splash");
                            }
                        }
                        if (soloMenu) {
                            completado = true;
                        }
                        else {
                            RellenaFormulario(secciones[proximaSeccion]);
                        }
                        proximaSeccion++;
                    }
                    else if (proximaSeccion == numSecciones) {
                        completado = true;
                    }
                    if (completado) {
                        Completado();
                    }
                }
            }
            catch (UserException ex) {
                // UserException carries success messages as well as errors; both are raised by
                // CompruebaErrores.
                HandleUserException(ex);
            }
            catch (Exception ex) {
                // Any other failure closes the form with code 99, which does not exit the process,
                // and then rethrows.
                Terminate(99);
                throw ex;
            }
        }
        private void eoWebSRed_NeedClientCertificate(object sender, NeedClientCertificateEventArgs e) {
            // The certificate is looked up by the name held in Program.nombreCdo, which
            // btnResetCdo_Click clears.
            X509Certificate cert = Utils.GetCertByName(Program.nombreCdo);
            if (cert == null) {
                throw new UserException("Error al Cargar el Certificado Digital del Almacén de Windows.");
            }
            e.Continue(cert, (string)null);
        }
        private void eoWebSRed_NewWindow(object sender, NewWindowEventArgs e) {
            // Every popup is accepted and hosted in its own 900 by 600 form.
            e.Accepted = true;
            m_NewWindowForm = new Form();
            m_NewWindowForm.Width = 900;
            m_NewWindowForm.Height = 600;

            EO.WinForm.WebControl ctl = new EO.WinForm.WebControl();
            ctl.Dock = DockStyle.Fill;
            ctl.WebView = e.WebView;
            m_NewWindowForm.Controls.Add(ctl);
            // When a PDF destination is set, the popup form is never shown. Its WebView reuses
            // this form's download handlers, so PDF and FDF files land at Program.rutaPdf, and the
            // hidden form closes when the popup's WebView closes.
            if (Program.rutaPdf != null) {
                //Esto fuerza descargar pdfs
                ctl.WebView.Closed += nwWebView_Closed;
                ctl.WebView.ShouldForceDownload += eoWebSRed_ShouldForceDownload;
                ctl.WebView.BeforeDownload += eoWebSRed_BeforeDownload;
                ctl.WebView.DownloadUpdated += eoWebSRed_DownloadUpdated;
                ctl.WebView.DownloadCompleted += eoWebSRed_DownloadCompleted;
                ctl.WebView.DownloadCanceled += eoWebSRed_DownloadCanceled;
            }
            else {
                m_NewWindowForm.Show();
            }
        }
        private void eoWebSRed_Closed(object sender, WebViewClosedEventArgs e) {
            // Closing the main WebView closes the whole form.
            Close();
        }
        private void nwWebView_Closed(object sender, EventArgs e) {
            m_NewWindowForm.Close();
        }

        private void eoWebSRed_LoadingStopped(object sender, EventArgs e) {
        }

        private void eoWebSRed_IsLoadingChanged(object sender, EventArgs e) {
            eoWebSRed_StatusMessageChanged(this, EventArgs.Empty);
        }
        private void eoWebSRed_StatusMessageChanged(object sender, EventArgs e) {
            //Este dispara el LoadingStopped cuando a sido cargado del todo.
            if (string.IsNullOrEmpty(eoWebSRed.StatusMessage)) {
                if (IsLoaded && eoWebSRed.IsLoading) {
                    IsLoaded = false;
                }

                if (!IsLoaded && !eoWebSRed.IsLoading) {
                    IsLoaded = true;
                    eoWebSRed_LoadingStopped(sender, EventArgs.Empty);
                }
            }
        }
        private void eoWebSRed_ShouldForceDownload(object sender, ShouldForceDownloadEventArgs e) {
            // Forcing the download routes PDFs and FDFs through the handlers below instead of
            // displaying them. grabaPdfs stays set until ProcesarPeticion clears it.
            if (Program.rutaPdf != null) {
                if (e.MimeType == "application/pdf" || e.MimeType == "application/vnd.fdf") {
                    grabaPdfs = true;
                    e.ForceDownload = true;
                }
            }
        }
        private void eoWebSRed_BeforeDownload(object sender, BeforeDownloadEventArgs e) {
            if (grabaPdfs) {
                if (e.Item.MimeType == "application/pdf") {
                    Utils.muestraMensaje("Descargando PDF", "Splash");
                    e.ShowDialog = false;
                    string nomFichero = Program.rutaPdf;
                    // The name depends on how many PDFs were saved before. With rutaPdf "out.pdf",
                    // the first saves as out.pdf, the second as out_IDC.pdf, the third as
                    // out_2.pdf, and so on.
                    if (pdfs > 0) {
                        string idc = pdfs == 1 ? "IDC" : pdfs.ToString();
                        nomFichero = Utils.Replace(nomFichero, ".pdf", "_" + idc + ".pdf", StringComparison.OrdinalIgnoreCase);
                    }
                    e.FilePath = nomFichero;
                    pdfs++;
                }
                if (e.Item.MimeType == "application/vnd.fdf") {
                    Utils.muestraMensaje("Descargando FDF", "Splash");
                    e.ShowDialog = false;
                    // An FDF always goes to rutaPdf with .pdf replaced by .fdf, so a later FDF
                    // overwrites an earlier one.
                    e.FilePath = Utils.Replace(Program.rutaPdf, ".pdf", ".fdf", StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        private void eoWebSRed_DownloadUpdated(object sender, DownloadEventArgs e) {
            // Progress is shown in the menu label as a percentage.
            if (grabaPdfs && e.Item.MimeType == "application/pdf") {
                lblBarraMenu.Text = "Descargando PDF ... " + e.Item.PercentageComplete + " %";
            }
            if (grabaPdfs && e.Item.MimeType == "application/vnd.fdf") {
                lblBarraMenu.Text = "Descargando FDF ... " + e.Item.PercentageComplete + " %";
            }
        }
        private void eoWebSRed_DownloadCompleted(object sender, DownloadEventArgs e) {
            // Each finished file is opened at once; an FDF is first passed through
            // Utils.ProcesarFDF and the file it returns is opened. The popup that started the
            // download is then closed.
            if (grabaPdfs && e.Item.MimeType == "application/pdf") {
                lblBarraMenu.Text = "PDF Guardado en " + e.Item.FullPath;
                Utils.AbreFichero(e.Item.FullPath);
                m_NewWindowForm.Close();
                Utils.muestraMensaje("", "Splash");

            }
            if (grabaPdfs && e.Item.MimeType == "application/vnd.fdf") {
                lblBarraMenu.Text = "FDF Guardado en " + e.Item.FullPath;
                Utils.AbreFichero(Utils.ProcesarFDF(e.Item.FullPath));
                m_NewWindowForm.Close();
                Utils.muestraMensaje("", "Splash");
            }
        }
        private void eoWebSRed_DownloadCanceled(object sender, DownloadEventArgs e) {
            // A canceled download still closes the popup form and clears the splash message.
            if (grabaPdfs && e.Item.MimeType == "application/pdf") {
                lblBarraMenu.Text = "Descarga PDF cancelada";
                m_NewWindowForm.Close();
                Utils.muestraMensaje("", "Splash");
            }
            if (grabaPdfs && e.Item.MimeType == "application/vnd.fdf") {
                lblBarraMenu.Text = "Descarga FDF cancelada";
                m_NewWindowForm.Close();
                Utils.muestraMensaje("", "Splash");
            }
        }


        //Evento formulario principal
        private void frmNavSRed_KeyPress(object sender, KeyPressEventArgs e) {
            // This handler is also wired to btnSalir's KeyPress, so Esc works while that button
            // has focus.
            if (e.KeyChar == 27) { //esc
                cancel = true;
            }
        }


        private void btnResetCdo_Click(object sender, EventArgs e) {
            // After confirmation, the saved certificate name is cleared in memory and in the
            // settings. Terminate(98) then exits the process, so the next run must choose a
            // certificate again.
            if (MessageBox.Show("¿Realmente desea limpiar el certificado y elegir otro?", "Confirmacion Limpiar Certificado", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                Program.nombreCdo = "";
                Properties.Settings.Default.CdoSred = "";
                Properties.Settings.Default.Save();
                Utils.InfoBox("Certificado reseteado correctamente");
                Terminate(98);
            }
        }
        private void btnSalir_Click(object sender, EventArgs e) {
            // Unlike btnOcultar, this disposes the form, so no later SR_PROCESS request can reach
            // this window.
            Dispose();
        }
        private void btnOcultar_Click(object sender, EventArgs e) {
            // Hides the window but keeps the form alive, so later requests still arrive through
            // WndProc. The WebView goes back to the default menu page.
            Visible = false;
            picFondo.Visible = true;
            eoWebSRed.Url = "https://w2.seg-social.es/M/menuAFI-REMESAS.html";
        }

        private void tmrAltas_Tick(object sender, EventArgs e) {
            // Runs every second once Completado enables it for grabaRespuesta requests. It first
            // pumps messages in 0.1 second steps until the page stops loading or cancel is set.
            while (eoWebSRed.IsLoading) {
                Utils.Inkey(0.1);
                Application.DoEvents();
                if (cancel)
                    break;
            }
            if (eoWebSRed.CanEvalScript) {
                var tituloActual = (string)eoWebSRed.EvalScript("document.title");
                if (tituloActual != null) {
                    // A title containing "Generacion De Inf" counts as a finished registration:
                    // polling stops and AltaOk is recorded.
                    if (tituloActual.Contains("Generacion De Inf")) {
                        Utils.LogMsg("Title Generacion", "info");
                        tmrAltas.Enabled = false;
                        GrabarError("AltaOk");
                        return;
                    }
                    try {
                        // Any other page is scanned. A success or error message arrives as a
                        // UserException; other exceptions are ignored, so the timer keeps polling.
                        CompruebaErrores();
                    }
                    catch (UserException ex) {
                        HandleUserException(ex);
                    }
                    catch (Exception) {}
                }
            }
        }

        private void frmNavSRed_FormClosing(object sender, FormClosingEventArgs e) {
            // Lets any running wait loop leave on its next pass.
            cancel = true;
        }


        //Procesa los mensajes SendMessage
        protected override void WndProc(ref Message m) {
            // A WM_COMMAND whose wParam is SR_PROCESS starts a new request. The message is still
            // passed to the base handler afterwards.
            if (m.Msg == NativeMethods.WM_COMMAND &&
                (int)m.WParam == NativeMethods.SR_PROCESS) {
                ProcesarPeticion();
            }
            base.WndProc(ref m);
        }

        private void CargaDatos(string ficheroDatos, string url) {
            // Example: url "_X" becomes "X" with check mode on. A file with only a CONF section
            // whose first value is ATR00 gives menu-only mode with proximaSeccion 0, while CONF
            // plus one data section with ATR01 gives mobile mode. A UserException warns and
            // disposes the form; any other exception closes it with code 99 and rethrows.
            try {
                // Deleting the error log first means it only ever describes the current request.
                File.Delete(ficheroError);
                if (String.IsNullOrWhiteSpace(url)) {
                    url = @"https://w2.seg-social.es/M/menuAFI-REMESAS.html";
                }
                else if (url.StartsWith("_")) {
                    url = url.Substring(1);
                    comprobando = true;
                }
                // The site is chosen by substrings of the url: Jacada first, then Prosa, then
                // isincaA. Each later test runs only if the earlier ones failed.
                usaJacada = url.Contains("Jacada");
                if (!usaJacada) {
                    usaProsa = url.Contains("Prosa");
                    if (!usaProsa) {
                        usaIsinca = url.Contains("isincaA");
                    }
                }
                this.url = url;
                datosIni = File.ReadAllText(ficheroDatos);
                secciones = IniVars.ReadSectionNames(datosIni);
                numSecciones = secciones.Length;
                // The data file is deleted as soon as its text is held in datosIni.
                File.Delete(ficheroDatos);
                if (numSecciones < 1) {
                    Terminate(3);
                    throw new UserException("Estructura de datos mal formada.");
                }
                if (secciones[0] != "CONF") {
                    Terminate(4);
                    throw new UserException("Estructura de datos incorrecta.");
                }
                String[][] nuevasLineas = IniVars.ReadSection(datosIni, secciones[0]);
                // Only the value of the first CONF line is used.
                opcion = nuevasLineas[0][1];
                if (string.IsNullOrWhiteSpace(opcion)) {
                    // A file with only CONF and no option falls back to ATR67; with further
                    // sections, an option is required.
                    if (numSecciones == 1) {
                        opcion = "ATR67";
                    }
                    else {
                        Terminate(0);
                        throw new UserException("Faltan datos para esta opción");
                    }
                }
                if (usaProsa || opcion == "ATR01") {
                    grabaRespuesta = true;
                }
                grabaMovil = numSecciones == 2 && opcion == "ATR01";
                soloMenu = numSecciones == 1 && opcion == "ATR00";
                proximaSeccion = soloMenu ? 0 : 1;
            }
            catch (UserException e) {
                Utils.WarnBox(e.Message + Environment.NewLine + "La Aplicación se cerrará." + Environment.NewLine + "Si el problema persiste contacte con el Soporte Técnico");
                btnSalir_Click(btnSalir, EventArgs.Empty);
            }
            catch (Exception e) {
                Terminate(99);
                throw e;
            }
            finally {
                // Runs on both success and failure. It deletes this machine's "*_sRed.dll" files
                // from Program.ruta and sizes the window, maximizing it on screens narrower than
                // 1280 pixels or for Prosa sites.
                Utils.BorrarArchivos(Program.ruta + @"\" + maquina + "*_sRed.dll");
                if (Screen.PrimaryScreen.Bounds.Width < 1280 || usaProsa || usaProsaNuevo) {
                    WindowState = FormWindowState.Maximized;
                }
                else {
                    Width = 1280;
                    Height = 768;
                }
            }
        }

        private void ProcesaDatos() {
            Utils.muestraMensaje((grabaMovil ? "Enviando datos al" : "Conectando con el") + " Servidor de la Tesorería", "Splash");
            IniciaSesion();
        }

        private void IniciaSesion() {
            // Binding here lets eo act on eoWebSRed for the rest of the request.
            eo.WebView = eoWebSRed;
            // Mobile and check modes run with the window hidden.
            Visible = !grabaMovil && !comprobando;
            // Menu-only mode first loads a fixed transaction page; eoWebSRed_LoadCompleted then
            // loads the request url.
            if (soloMenu) {
                Navigate("https://w2.seg-social.es/Xhtml?JacadaApplicationName=SGIRED&E=I&AP=AFIR&TRANSACCION=ATR01");
            }
            else {
                Navigate(url);
            }
        }

        private void RellenaFormulario(String seccion) {
            // Each line is a pair: the first item is a four-character type prefix plus an element
            // name, and the second is the value. The first line's value is also what EsperaCarga
            // waits for before anything is filled.
            String[][] nuevasLineas = IniVars.ReadSection(datosIni, seccion);
            String elemHtml = eoWebSRed.GetHtml();

            // A Prosa page containing "dialogoMensajes" switches to the new Prosa mode until the
            // next request. That mode records no response and stops the timer. Because usaProsa is
            // now false, the form lookup below falls back to the first form.
            if (usaProsa && !usaProsaNuevo) {
                if (elemHtml.Contains("dialogoMensajes")) {
                    usaProsaNuevo = true;
                    usaProsa = false;
                    grabaRespuesta = false;
                    tmrAltas.Enabled = false;
                }
            }

            if (nuevasLineas.Length > 0) {
                EsperaCarga(nuevasLineas[0][1]);
            }
            else {
                Utils.muestraMensaje("Error al leer la configuración", "Mensaje");
            }

            // In check mode, reaching this point means EsperaCarga returned without
            // CompruebaErrores finding the success code. Any check with more than one section
            // therefore ends as ERROR, and the process exits.
            if (comprobando && numSecciones > 1) {
                TerminaComprobando("ERROR");
            }

            String formId = "";
            String currentFormName = "";
            Boolean haClickado = false;

            // The preferred form id depends on the site and is used only if the page contains it.
            // Otherwise the document's first form is taken by id or, failing that, by name.
            if (usaJacada) {
                formId = "jacadaform";
            }
            else if (usaProsa) {
                formId = "formDatos";
            }
            if (!string.IsNullOrEmpty(formId) && !elemHtml.Contains(formId)) {
                formId = "";
            }
            if (string.IsNullOrEmpty(formId)) {
                formId = eo.Eval("document.getElementsByTagName(\"form\")[0].id;");
            }
            if (string.IsNullOrEmpty(formId)) {
                String objName = eo.Eval("document.getElementsByTagName(\"form\")[0].name;");
                currentFormName = eo.GetFormByName(objName);
            }
            else {
                currentFormName = eo.GetFormById(formId);
            }
            // A null form skips all filling, but the last-section test below still runs.
            if (currentFormName != null) {
                foreach (var datosnet in nuevasLineas) {
                    var id = datosnet[0];
                    var valor = datosnet[1];
                    Utils.LogMsg(id + "->" + valor, "info");
                    var tipo = id.Substring(0, 4);
                    // Jacada names keep their prefix except for tbl_ entries, while other sites
                    // drop it. Example: "txt_nif" targets "nif" on a Prosa page but "txt_nif" on a
                    // Jacada page.
                    if (!usaJacada || tipo == "tbl_") { //JACADA
                        id = id.Substring(4);
                    }            //PROSA
                    // The HTML is read again before each line, so elements revealed by earlier
                    // actions are found. url_ and esp_ lines skip the check that the name is in
                    // the page.
                    elemHtml = eoWebSRed.GetHtml();
                    if (("url_,esp_".Contains(tipo)) || elemHtml.Contains(id)) {
                        switch (tipo) {
                            case "txt_":
                                eo.FormObjSetValue(currentFormName, id, valor);
                                break;
                            case "cbo_":
                                eo.FormOptionSelect(currentFormName, id, valor, 1, "byText");
                                break;
                            case "chk_":
                                eo.FormCheckBoxSelect(currentFormName, id, valor, 1, "byValue");
                                break;
                            case "btn_":
                                haClickado = true;
                                eo.FormInputClick(currentFormName, id);
                                break;
                            case "tbl_":
                                haClickado = true;
                                eo.ObjDblClickById(id);
                                break;
                            case "url_":
                                eoWebSRed.Url = valor;
                                break;
                            case "itv_":
                                haClickado = true;
                                eo.FormInputClickByTypeValue(currentFormName, id, valor);
                                break;
                            case "cbv_":
                                eo.FormOptionSelect(currentFormName, id, valor, 1, "byValue");
                                break;
                            case "esp_":
                                // Pauses for the value, read as a number of seconds.
                                Utils.Inkey(Double.Parse(valor));
                                break;
                            case "cbc_": //js do: id=nombre de la clase del link que hace un javascript
                                eo.Eval("document.getElementsByClassName('" + id + "')[0].click()");
                                break;
                            case "cbi_":
                                haClickado = true;
                                eo.ObjClickById(id);
                                break;
                            case "txo_": //ejemplo: txo_frm_posible_pago_concentrado:03:S_N
                                // The value holds an expected value and a replacement separated by
                                // '_'. With "S_N", a field whose value is not "S" is set to "N".
                                var vdest = valor.Split('_');
                                if (eo.FormObjGetValue(currentFormName, id) != vdest[0]) {
                                    eo.FormObjSetValue(currentFormName, id, vdest[1]);
                                }
                                break;

                            default:
                                break;
                        }
                        // A 0.2 second pause follows every action that ran.
                        Utils.Inkey(.2);
                    }
                }
            }
            // proximaSeccion has not been advanced yet, so this tests for the last section. If
            // nothing was clicked, no new page load will come to end the request, so it is marked
            // complete here.
            if (!haClickado && proximaSeccion == numSecciones - 1) {
                completado = true;
            }
        }

        private void CompruebaErrores(String html = null) {
            // When no HTML is passed in, the current page is read.
            if (html == null) {
                html = eoWebSRed.GetHtml();
            }
            // Both access failures clear the saved certificate setting and then exit the process
            // with codes 96 and 97.
            if (html.Contains("Usuario no Autorizado")) {
                Properties.Settings.Default.CdoSred = "";
                Properties.Settings.Default.Save();
                Utils.ErrorBox("Usuario no Autorizado");
                Terminate(96);
            }
            if (html.Contains("ACCESO DENEGADO")) {
                Properties.Settings.Default.CdoSred = "";
                Properties.Settings.Default.Save();
                Utils.ErrorBox("Acceso Denegado");
                Terminate(97);
            }

            if (usaJacada) {
                string error = "";
                // The message text comes from element DIL, or from Sub0400101079_12 when DIL is
                // absent or blank. Only texts containing '*' are treated as messages.
                if (html.Contains("DIL")) {
                    error = eo.ObjGetPropertyById("DIL", "innerText");
                }
                if (string.IsNullOrEmpty(error.Trim())) {
                    error = (html.Contains("Sub0400101079_12")) ? eo.ObjGetPropertyById("Sub0400101079_12", "innerText") : "";
                }
                if (error.Contains("*")) {
                    // Mobile mode records the message, shows it, and disposes the form.
                    if (grabaMovil) {
                        GrabarError(error);
                        Utils.WarnBox(error);
                        btnSalir_Click(btnSalir, EventArgs.Empty);  //Termina moviles
                    }
                    else if (comprobando) {
                        // Check mode ends the process: code 3132 logs EXITO and anything else logs
                        // ERROR.
                        if (error.Contains("3132")) {
                            TerminaComprobando("EXITO");
                        }
                        else {
                            TerminaComprobando("ERROR");
                        }
                    }
                    else {
                        // These codes end the operation normally. The thrown "ATR01_OK" counts as
                        // success in HandleUserException only when opcion is ATR01.
                        if (error.Contains("3408") || error.Contains("0350") || error.Contains("9125")) {
                            //No es error, termina normalmente Alta ó Baja
                            throw new UserException("ATR01_OK");
                        }
                        // The four listed codes are tolerated and fall through. Any other message
                        // is recorded, logged through Terminate(5), which does not close the form,
                        // and thrown.
                        if (!(error.Contains("3083") || error.Contains("3037") || error.Contains("0204") || error.Contains("6007"))) {
                            GrabarError(error);
                            Terminate(5);
                            throw new UserException(error);
                        }
                    }
                    string estado = eoWebSRed.StatusMessage;
                    // The character at index 5 of the status message is checked for '*' as a
                    // second error signal.
                    string tipoMsg = string.IsNullOrEmpty(estado) ? "" : estado.Substring(5, 1);
                    if (tipoMsg == "*") {
                        Utils.muestraMensaje("Esperando que cargue la pagina nos llega el mensaje " + estado + Environment.NewLine, "Console");
                        Terminate(6);
                        if (!grabaMovil) {
                            throw new UserException(estado);
                        }
                        return;
                    }
                }
                else {
                    Utils.muestraMensaje("No he encontrado error en " + error + Environment.NewLine, "Console");
                }
            }
            else if (usaProsa) {
                // Prosa pages report through ARQContenMensaje. The success text throws opcion +
                // "_OK"; non-blank text whose HTML contains "mensajeError" is recorded and thrown
                // as an error.
                if (html.Contains("ARQContenMensaje")) {
                    string info = eo.ObjGetPropertyById("ARQContenMensaje", "innerHTML");
                    string ok = eo.ObjGetPropertyById("ARQContenMensaje", "innerText");
                    if (ok.Contains("Operación realizada correctamente")) {
                        throw new UserException(opcion + "_OK");
                    }
                    if (!string.IsNullOrWhiteSpace(ok) && info.Contains("mensajeError")) {
                        GrabarError(ok);
                        Terminate(5);
                        throw new UserException(ok);
                    }
                }
            }
            else if (usaProsaNuevo) {
                // Counts the elements of class "ERROR mensaje" inside lista_mensajes and joins
                // their texts with CRLF into one message.
                var numErrores = short.Parse(eo.Eval("document.getElementById('lista_mensajes').getElementsByClassName('ERROR mensaje').length"));
                if (numErrores > 0) {
                    var errores = "";
                    for (int i = 0; i < numErrores; i++) {
                        var error = eo.Eval("document.getElementById('lista_mensajes').getElementsByClassName('ERROR mensaje')[" + i + "].innerText");
                        errores = errores + error + "\r\n";
                    }
                    GrabarError(errores);
                    Terminate(5);
                    throw new UserException(errores);
                }
            }
        }
        private void GrabarError(string texto) {
            // "OK" is only logged. With grabaRespuesta, any other text writes the entry maquina +
            // "_alta", as OK for "AltaOk" and as ERROR otherwise. Every call ends by appending
            // texto to the machine's error log.
            if (grabaRespuesta && texto != "OK") {
                var filename = maquina + "_alta";
                Scic.NuevaCIC(filename, texto == "AltaOk" ? "OK" : "ERROR");
                Scic.ExisteCIC(filename);
                // In module mode with a PDF path, an XML reply is written next to the PDF with the
                // .xml extension. It is built from the DATOS1 and DATOS2 sections of the request.
                if (Program.modulo && Program.rutaPdf != null) {
                    String nif = "", ccc = "", op = "", UsoLibreEmpresa = "", fechaAltaBaja = "";
                    foreach (String[] l in IniVars.ReadSection(datosIni, "DATOS1")) {
                        switch (l[0]) {
                            case "cbo_ListaAltasBajas": op = l[1];                              break;
                            case "txt_SDFNUMPFI": nif = l[1];                                   break;
                            // The account code joins these three fields in file order.
                            case "txt_SDFREGAFI":               ccc += l[1];                    break;
                            case "txt_SDFTESCTACOT":            ccc += l[1];                    break;
                            case "txt_SDFCTACOT":               ccc += l[1];                    break;
                            case "txt_USOLIBREEMPRESA": UsoLibreEmpresa = l[1];                 break;
                        }
                    }
                    foreach (String[] l in IniVars.ReadSection(datosIni, "DATOS2")) {
                        switch (l[0]) {
                            // The date joins day, month and year with '/', giving DD/MM/AA when
                            // the three lines come in that order.
                            case "txt_SDFFREALDD": fechaAltaBaja =          l[1];         break;
                            case "txt_SDFFREALMM": fechaAltaBaja += "/" + l[1]; break;
                            case "txt_SDFFREALAA": fechaAltaBaja += "/" + l[1]; break;
                        }
                    }
                    var xml = new Chilkat.Xml() {
                        Encoding = "iso-8859-1",
                        Tag = "RESPUESTA_SSOCIAL"
                    };
                    var tra = xml.NewChild("trabajador", "");
                    tra.NewChild("accion", op);
                    tra.NewChild("dnitraba", nif);
                    tra.NewChild("ccc", ccc);
                    tra.NewChild("usolibre_empresa", UsoLibreEmpresa);
                    // The date tag depends on whether the operation is "Baja".
                    tra.NewChild((op == "Baja" ? "fecha_baja" : "fecha_alta"), fechaAltaBaja);
                    tra.NewChild("respuesta", (texto == "AltaOk" ? "ACEPTADO" : "RECHAZADO"));
                    // The errores element is written only for rejected operations.
                    if (texto != "AltaOk") {
                        tra.NewChild("errores", texto);
                    }
                    xml.SaveXml(Utils.Replace(Program.rutaPdf, ".pdf", ".xml", StringComparison.OrdinalIgnoreCase));
                }
            }
            else {
                Utils.LogMsg("Menu: " + opcion, "tmrAltas");
            }
            Utils.LogMsg(texto, maquina + "_errorss");
        }
        /// <summary>
        /// html is read again after each pass, so the Contains checks see what the page has become.
        /// </summary>
        private void EsperaCarga(string texto, string html = null) {
            bool esperada = false;
            int segundos = 0;
            if (html == null) {
                html = eoWebSRed.GetHtml();
            }
            do {
                // segundos counts passes, not seconds. The loop never sleeps and only pumps
                // messages between passes, so 5000 passes can take much less or much more than
                // 5000 seconds.
                segundos++;
                Utils.muestraMensaje("Paso " + segundos + Environment.NewLine, "Console");
                // Each pass scans for errors first, so an error page ends the wait with an
                // exception.
                CompruebaErrores(html);
                // On Jacada pages, a btn_Sub2202801009 that is present gets clicked on every pass,
                // and the wait goes on until it is gone.
                if (usaJacada && html.Contains("btn_Sub2202801009") && !string.IsNullOrEmpty(eo.ObjGetPropertyByName("btn_Sub2202801009", "name"))) {
                    esperada = false;
                    var currentForm = eo.GetFormById("jacadaform");
                    if (currentForm != null) {
                        eo.FormInputClick(currentForm, "btn_Sub2202801009");
                    }
                }
                else {
                    // The wait is done once the text is in the page and the element of that name
                    // reports a non-empty name.
                    if (html.Contains(texto) && !string.IsNullOrEmpty(eo.ObjGetPropertyByName(texto, "name"))) {
                        esperada = true;
                        Utils.muestraMensaje("Hemos esperado " + segundos + " pasos hasta que cargara la pagina" + Environment.NewLine, "Console");
                    }
                    else {
                        esperada = false;
                    }
                }

                if (segundos == 5000) {
                    GrabarError("Tiempo de espera agotado");
                    Terminate(7);
                    throw new UserException("Tiempo de espera agotado");
                }
                //en algún momento hay un evento que no se ejecuta (algún form procesado por ajax)
                //gestionará por aquí o por el evento de EO
                Application.DoEvents(); //sino ponia un sleep(X) y esperaba esos segundos aunque ya estuviera todo cargado.
                WebView.DoEvents();
                if (cancel) {
                    // "Parado" reaches callers like any other UserException.
                    throw new UserException("Parado");
                }
                html = eoWebSRed.GetHtml();
            } while (!esperada);
        }

        private void eoWebSRed_Command(object sender, CommandEventArgs e) {
            if (e.CommandId == 132) { //132=DevTools
                // Dumps the whole page HTML to the console output.
                Utils.muestraMensaje((string)eoWebSRed.EvalScript("document.documentElement.outerHTML"), "Console");
            }
        }

        private void Terminate(int num) {
            // Codes below 90 only delete temporary files and log. Codes of 90 and above also stop
            // the timer, destroy the WebView and close the form. Every such code except 99 then
            // exits the process with code 1; with 99 the process keeps running because its callers
            // rethrow.
            Utils.BorrarArchivos(Program.ruta + @"\" + maquina + "*_sRed.dll");
            if (grabaMovil || comprobando) {
                Utils.LogMsg("IEQUIT", "info");
            }
            Utils.LogMsg("Terminate " + num, "info");
            if (num >= 90) {
                tmrAltas.Enabled = false;
                if (eo != null) {
                    eo = null;
                }
                eoWebSRed.Destroy();
                Close(); /* Acaba poniendo el form como Destroyed */
                if (num != 99) {
                    Application.Exit();
                    Utils.Inkey(0.1);
                    Environment.Exit(1);
                }
            }
        }

        private void TerminaComprobando(string texto) {
            // Writes the verdict to the machine's _comp log, then exits through code 91.
            Utils.LogMsg(texto, maquina + "_comp");
            Utils.muestraMensaje("La operación" + (texto == "EXITO" ? "" : " NO") + " se realizó correctamente" + Environment.NewLine, "Console");
            Terminate(91);
        }

        private void Completado() {
            // Runs once per request. The page is scanned first, so a late error still surfaces.
            // Mobile mode writes "OK" into the error log under Program.ruta and disposes the form.
            // Other modes leave the page to the user and, with grabaRespuesta, start tmrAltas to
            // watch for the final result.
            Utils.muestraMensaje("", "Splash");
            CompruebaErrores();
            GrabarError("OK");
            if (grabaMovil) {
                File.WriteAllText(Program.ruta + @"\" + maquina + "_errss.log", "OK");
                Utils.muestraMensaje("Móvil grabado correctamente." + Environment.NewLine + "Vuelva a pulsar Enviar", "Splash", 4);
                btnSalir_Click(btnSalir, EventArgs.Empty);  //Termina moviles
            }
            else {
                lblBarraMenu.Text = "Proceso finalizado. Ya puede completar el resto de datos";
                if (grabaRespuesta) {
                    tmrAltas.Enabled = true;
                }
            }
        }

        private void Navigate(string url, bool esperaCarga = false) {
            if (esperaCarga) {
                eoWebSRed.LoadUrlAndWait(url);
            }
            else {
                // LoadUrl returns at once, and progress comes from eoWebSRed_LoadCompleted; none
                // of the calls here pass esperaCarga.
                eoWebSRed.LoadUrl(url);
            }
        }

        private void HandleUserException(Exception e) {
            // A message equal to opcion + "_OK" is success: polling stops and AltaOk is recorded.
            if (e.Message == opcion + "_OK") {
                tmrAltas.Enabled = false;
                GrabarError("AltaOk");
            }
            else if (lastError != e.Message) {
                lastError = e.Message;
                Utils.LogMsg("HandleUserException, no es " + opcion + "_OK. Message: " + e.Message, "tmrAltas");
                Utils.WarnBox(e.Message + Environment.NewLine + "Proceso no finalizado. Salga de la aplicación," + Environment.NewLine + "corrija los datos y vuelva a intentarlo");
            }
        }

        private void FormOnTop() {
            if (WindowState == FormWindowState.Minimized) {
                WindowState = FormWindowState.Normal;
            }
            // Setting TopMost and then restoring it brings the window to the front without leaving
            // it always on top.
            bool prev = TopMost;
            TopMost = true;
            TopMost = prev;
        }

        private void ProcesarPeticion() {
            Visible = true;
            FormOnTop();
            Utils.muestraMensaje("Cargando datos", "Splash");
            // The entry maquina + "_sstmp" holds the data file path, the url and the PDF path,
            // separated by '|'. An empty PDF path becomes null, which turns off forced downloads.
            string nomUsuCic = maquina + "_sstmp";
            if (Scic.ExisteCIC(nomUsuCic)) {
                string[] datos = Scic.GetCIC(nomUsuCic).Split('|');
                Scic.EliminarCIC(nomUsuCic);
                Program.rutaPdf = (datos[2] != "") ? datos[2] : null;
                // CargaDatos and the handlers only ever set these flags to true, so they must be
                // cleared before it runs.
                comprobando = usaProsa = usaProsaNuevo = grabaRespuesta = grabaPdfs = cancel = false;
                lastError = "";
                CargaDatos(datos[0], datos[1]);
                // These are reset after CargaDatos so that the PDF counter, the completion flag,
                // the timer and the label start fresh for this request.
                pdfs = 0;
                completado = false;
                tmrAltas.Enabled = false;
                lblBarraMenu.Text = "";
                ProcesaDatos();
            }
            else {
                Utils.ErrorBox("Error al procesar datos de la petición");
                Utils.ErrorMsg("No existe CIC");
            }
        }
    }
}
