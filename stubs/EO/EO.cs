// Stand-in for EO.WebBrowser, EO.WinForm and EO.Base, the embedded Chromium browser that no registry
// serves: only the members that src/ calls. It is not a browser of its own: each WebView is a page of
// Debian's headless Chromium (/usr/bin/chromium), driven through PuppeteerSharp, one Chromium process
// for the whole program. Every event is raised on the UI thread. A PDF or FDF is downloaded when
// ShouldForceDownload forces it; otherwise a PDF is shown in its page by Chromium's PDF viewer.
// A WebControl shows its page as Chromium's screenshot and hands clicks and keys on to it.
// Chromium's protocol cannot hand a client certificate to TLS: NeedClientCertificate is raised before
// the first request to each https host and the certificate given is kept for that host, but it is
// never presented to the server.
// The setting EO_HOST_RESOLVER_RULES (e.g. "MAP w2.seg-social.es 127.0.0.1:8443") points hosts at
// other addresses and then accepts any server certificate.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using PuppeteerSharp;

namespace EO.Base
{
    public class ExceptionEventArgs : EventArgs
    {
        internal ExceptionEventArgs(Exception e) { ErrorException = e; }

        public Exception ErrorException { get; }
    }

    public delegate void ExceptionHandler(object sender, ExceptionEventArgs e);

    public static class Runtime
    {
        private static readonly StringBuilder logs = new StringBuilder();

        /// <summary>
        /// Raised with an exception that a WebView event handler threw. Without a handler the
        /// exception is thrown on.
        /// </summary>
        public static event ExceptionHandler Exception;

        public static string GetLogs()
        {
            lock (logs) return logs.ToString();
        }

        internal static void Log(string texto)
        {
            lock (logs) logs.AppendLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + texto);
        }

        internal static void RaiseException(Exception e)
        {
            Log(e.ToString());
            ExceptionHandler handler = Exception;
            if (handler == null)
                ExceptionDispatchInfo.Capture(e).Throw();
            handler(null, new ExceptionEventArgs(e));
        }
    }
}

namespace EO.WebBrowser
{
    public static class Runtime
    {
        /// <summary>
        /// Accepted and otherwise ignored: the stand-in checks and unlocks nothing.
        /// </summary>
        public static void AddLicense(string licenseKey) { }
    }

    public class JSException : Exception
    {
        public JSException(string message) : base(message) { }
    }

    /// <summary>
    /// Chromium's net error numbers.
    /// </summary>
    public enum ErrorCode
    {
        Failed = -2, Aborted = -3, TimedOut = -7, ConnectionReset = -101, ConnectionRefused = -102,
        NameNotResolved = -105, InternetDisconnected = -106, AddressUnreachable = -109,
        ConnectionTimedOut = -118, CertAuthorityInvalid = -202
    }

    public enum ConsoleMessageSeverity { Log, Debug, Info, Error, Warning }

    public class LoadCompletedEventArgs : EventArgs
    {
        internal LoadCompletedEventArgs(string url) { Url = url; }

        public string Url { get; }
    }

    public class LoadFailedEventArgs : EventArgs
    {
        internal LoadFailedEventArgs(ErrorCode code, string message, string url)
        {
            ErrorCode = code;
            ErrorMessage = message;
            Url = url;
        }

        public ErrorCode ErrorCode { get; }
        public string ErrorMessage { get; }
        public string Url { get; }
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public ConsoleMessageSeverity Severity { get; internal set; }
        public int LineNumber { get; internal set; }
        public string Message { get; internal set; }
    }

    public class WebViewClosedEventArgs : EventArgs { }

    public class CommandEventArgs : EventArgs
    {
        public int CommandId { get; internal set; }
    }

    public class NewWindowEventArgs : EventArgs
    {
        internal NewWindowEventArgs(WebView webView) { WebView = webView; }

        public WebView WebView { get; }
        public bool Accepted { get; set; }
    }

    public class NeedClientCertificateEventArgs : EventArgs
    {
        internal NeedClientCertificateEventArgs(string url) { Url = url; }

        public string Url { get; }
        internal X509Certificate Certificate { get; private set; }

        public void Continue(X509Certificate certificate, string password)
        {
            Certificate = certificate;
        }
    }

    public class ShouldForceDownloadEventArgs : EventArgs
    {
        internal ShouldForceDownloadEventArgs(string mimeType) { MimeType = mimeType; }

        public string MimeType { get; }
        public bool ForceDownload { get; set; }
    }

    public class DownloadItem
    {
        public string MimeType { get; internal set; }
        public int PercentageComplete { get; internal set; }
        public string FullPath { get; internal set; }
    }

    public class BeforeDownloadEventArgs : EventArgs
    {
        internal BeforeDownloadEventArgs(DownloadItem item) { Item = item; }

        public DownloadItem Item { get; }
        public bool ShowDialog { get; set; } = true;
        public string FilePath { get; set; }
    }

    public class DownloadEventArgs : EventArgs
    {
        internal DownloadEventArgs(DownloadItem item) { Item = item; }

        public DownloadItem Item { get; }
    }

    public delegate void LoadCompletedEventHandler(object sender, LoadCompletedEventArgs e);
    public delegate void LoadFailedEventHandler(object sender, LoadFailedEventArgs e);
    public delegate void ConsoleMessageHandler(object sender, ConsoleMessageEventArgs e);
    public delegate void WebViewClosedEventHandler(object sender, WebViewClosedEventArgs e);
    public delegate void CommandHandler(object sender, CommandEventArgs e);
    public delegate void NewWindowHandler(object sender, NewWindowEventArgs e);
    public delegate void GetClientCertificateHandler(object sender, NeedClientCertificateEventArgs e);
    public delegate void ShouldForceDownloadHandler(object sender, ShouldForceDownloadEventArgs e);
    public delegate void BeforeDownloadHandler(object sender, BeforeDownloadEventArgs e);
    public delegate void DownloadEventHandler(object sender, DownloadEventArgs e);

    public class WebView
    {
        private const string Chromium = "/usr/bin/chromium";
        private static readonly object cerrojo = new object();
        private static readonly List<WebView> vistas = new List<WebView>();
        private static readonly Dictionary<string, X509Certificate> certificados = new Dictionary<string, X509Certificate>();
        // The mime type of the last document each frame received.
        private static readonly Dictionary<string, string> mimeTypes = new Dictionary<string, string>();
        private static Task<IBrowser> navegador;
        private static ICDPSession sesion;
        private static string carpetaDescargas;
        // Created on the UI thread by the first WebView; every event is posted through it.
        private static Control ui;

        internal readonly TaskCompletionSource<IPage> pagina = new TaskCompletionSource<IPage>();
        private readonly Dictionary<string, DownloadItem> descargas = new Dictionary<string, DownloadItem>();
        private string url = "about:blank";
        // The id of the page's main frame, which is also its target's id.
        private string marco;
        private int cargaPedida;
        private int cargasTerminadas;
        private bool destruida;

        public WebView()
        {
            if (ui == null)
            {
                ui = new Control();
                _ = ui.Handle;
            }
            Task.Run(async () =>
            {
                try
                {
                    IPage page = await (await Navegador()).NewPageAsync();
                    marco = page.MainFrame.Id;
                    pagina.SetResult(Engancha(page));
                }
                catch (Exception e)
                {
                    pagina.SetException(e);
                }
            });
            lock (cerrojo) vistas.Add(this);
        }

        /// <summary>
        /// A window that a page opened. Its page comes later, or never when it only downloads.
        /// </summary>
        private WebView(string marco)
        {
            this.marco = marco;
            lock (cerrojo) vistas.Add(this);
        }

        public event EventHandler IsLoadingChanged;
        public event EventHandler StatusMessageChanged;
        public event LoadCompletedEventHandler LoadCompleted;
        public event LoadFailedEventHandler LoadFailed;
        public event ConsoleMessageHandler ConsoleMessage;
        public event WebViewClosedEventHandler Closed;
        /// <summary>
        /// Raised by the browser's own menus, which the stand-in does not have.
        /// </summary>
        public event CommandHandler Command;
        public event NewWindowHandler NewWindow;
        public event GetClientCertificateHandler NeedClientCertificate;
        public event ShouldForceDownloadHandler ShouldForceDownload;
        public event BeforeDownloadHandler BeforeDownload;
        public event DownloadEventHandler DownloadUpdated;
        public event DownloadEventHandler DownloadCompleted;
        public event DownloadEventHandler DownloadCanceled;

        public bool IsLoading { get; private set; }

        /// <summary>
        /// Headless Chromium has no status bar, so this stays "".
        /// </summary>
        public string StatusMessage => "";

        public bool CanEvalScript => pagina.Task.IsCompleted && !destruida;

        public string Title { get; set; }
        public object InputMsgFilter { get; set; }
        public object ObjectForScripting { get; set; }

        public string Url
        {
            get { return pagina.Task.Status == TaskStatus.RanToCompletion && !destruida ? pagina.Task.Result.Url : url; }
            set { LoadUrl(value); }
        }

        /// <summary>
        /// The load starts once the UI thread is free, so of two loads asked for at once the later
        /// one wins.
        /// </summary>
        public void LoadUrl(string url)
        {
            this.url = url;
            int carga = ++cargaPedida;
            Post(() =>
            {
                if (carga != cargaPedida || destruida)
                    return;
                PideCertificado(url);
                Empieza();
                Task.Run(async () =>
                {
                    IPage page;
                    try
                    {
                        page = await pagina.Task;
                    }
                    catch (Exception e)
                    {
                        // Chromium did not start.
                        Post(() => ExceptionDispatchInfo.Capture(e).Throw());
                        return;
                    }
                    try
                    {
                        await page.GoToAsync(url, new NavigationOptions { Timeout = 0 });
                    }
                    catch (Exception e)
                    {
                        // A failed load is raised from the request's failure.
                        EO.Base.Runtime.Log("GoTo " + url + ": " + e.Message);
                    }
                });
            });
        }

        public bool LoadUrlAndWait(string url)
        {
            int antes = cargasTerminadas;
            LoadUrl(url);
            while (cargasTerminadas == antes && !destruida)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// The completion value of the script: a string, number, bool or null. A script error
        /// throws JSException.
        /// </summary>
        public object EvalScript(string script)
        {
            IPage page = Pagina();
            JsonElement? valor;
            try
            {
                valor = Task.Run(() => page.EvaluateExpressionAsync<JsonElement?>(script)).GetAwaiter().GetResult();
            }
            catch (PuppeteerException e)
            {
                throw new JSException(e.Message);
            }
            if (valor == null)
                return null;
            JsonElement v = valor.Value;
            switch (v.ValueKind)
            {
                case JsonValueKind.String: return v.GetString();
                case JsonValueKind.Number: return v.TryGetInt32(out int i) ? (object)i : v.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Undefined:
                case JsonValueKind.Null: return null;
                // Objects and arrays come back as their JSON text in this stub, whereas EO returns
                // them as JSObject and JSArray instances.
                default: return v.GetRawText();
            }
        }

        public string GetHtml()
        {
            IPage page = Pagina();
            return Task.Run(() => page.GetContentAsync()).GetAwaiter().GetResult();
        }

        public DOM.Window GetDOMWindow()
        {
            return new DOM.Window(this);
        }

        public void Destroy()
        {
            if (destruida)
                return;
            destruida = true;
            lock (cerrojo) vistas.Remove(this);
            sesion?.SendAsync("Target.closeTarget", new { targetId = marco });
        }

        public static void DoEvents()
        {
            Application.DoEvents();
        }

        private IPage Pagina()
        {
            return pagina.Task.GetAwaiter().GetResult();
        }

        private void Post(Action accion)
        {
            try
            {
                ui.BeginInvoke((MethodInvoker)(() =>
                {
                    try
                    {
                        accion();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            EO.Base.Runtime.RaiseException(e);
                        }
                        catch (Exception lanzada)
                        {
                            // mono drops what a BeginInvoke callback throws: hand it on as Windows does.
                            Application.OnThreadException(lanzada);
                        }
                    }
                }));
            }
            catch (InvalidOperationException)
            {
                // The UI has gone: the program is ending.
            }
        }

        private void Empieza()
        {
            if (IsLoading)
                return;
            IsLoading = true;
            IsLoadingChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Termina()
        {
            cargasTerminadas++;
            if (!IsLoading)
                return;
            IsLoading = false;
            IsLoadingChanged?.Invoke(this, EventArgs.Empty);
        }

        private void PideCertificado(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps)
                return;
            lock (cerrojo)
            {
                if (certificados.ContainsKey(uri.Host))
                    return;
            }
            var args = new NeedClientCertificateEventArgs(url);
            NeedClientCertificate?.Invoke(this, args);
            lock (cerrojo) certificados[uri.Host] = args.Certificate;
        }

        private static ErrorCode Codigo(string failureText)
        {
            // "net::ERR_CONNECTION_REFUSED" -> ConnectionRefused
            string nombre = string.Concat(failureText.Replace("net::ERR_", "").Split('_')
                .Select(p => p.Length > 0 ? p.Substring(0, 1) + p.Substring(1).ToLowerInvariant() : p));
            return Enum.TryParse(nombre, out ErrorCode code) ? code : ErrorCode.Failed;
        }

        private IPage Engancha(IPage page)
        {
            page.Request += (s, e) =>
            {
                if (e.Request.IsNavigationRequest && e.Request.Frame == page.MainFrame)
                    Post(() =>
                    {
                        PideCertificado(e.Request.Url);
                        Empieza();
                    });
            };
            page.RequestFailed += (s, e) =>
            {
                if (!e.Request.IsNavigationRequest || e.Request.Frame != page.MainFrame)
                    return;
                ErrorCode code = Codigo(e.Request.FailureText ?? "");
                Post(() =>
                {
                    // An aborted load was superseded by a newer one, which goes on.
                    if (code != ErrorCode.Aborted)
                        Termina();
                    LoadFailed?.Invoke(this, new LoadFailedEventArgs(code, e.Request.FailureText, e.Request.Url));
                });
            };
            page.Load += (s, e) =>
            {
                string actual = page.Url;
                if (actual.StartsWith("chrome-error:"))
                    return;
                Post(() =>
                {
                    Termina();
                    LoadCompleted?.Invoke(this, new LoadCompletedEventArgs(actual));
                });
            };
            page.Console += (s, e) => Post(() =>
            {
                Enum.TryParse(e.Message.Type.ToString(), out ConsoleMessageSeverity severity);
                ConsoleMessage?.Invoke(this, new ConsoleMessageEventArgs
                {
                    Source = e.Message.Location?.URL,
                    Severity = severity,
                    LineNumber = e.Message.Location?.LineNumber ?? 0,
                    Message = e.Message.Text
                });
            });
            page.Close += (s, e) => Post(() =>
            {
                if (destruida)
                    return;
                destruida = true;
                lock (cerrojo) vistas.Remove(this);
                Closed?.Invoke(this, new WebViewClosedEventArgs());
            });
            return page;
        }

        private static Task<IBrowser> Navegador()
        {
            lock (cerrojo)
            {
                return navegador ?? (navegador = Task.Run(Lanza));
            }
        }

        private static async Task<IBrowser> Lanza()
        {
            string perfil = Path.Combine(Path.GetTempPath(), "eo-" + Guid.NewGuid().ToString("N"));
            carpetaDescargas = Path.Combine(perfil, "Descargas");
            Directory.CreateDirectory(carpetaDescargas);
            var args = new List<string> { "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                "--disable-background-networking", "--disable-component-update", "--disable-sync" };
            string reglas = Environment.GetEnvironmentVariable("EO_HOST_RESOLVER_RULES");
            if (!string.IsNullOrEmpty(reglas))
            {
                args.Add("--host-resolver-rules=\"" + reglas + "\"");
                args.Add("--ignore-certificate-errors");
            }
            IBrowser browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                ExecutablePath = Chromium,
                Headless = true,
                Args = args.ToArray(),
                UserDataDir = perfil,
                DefaultViewport = null
            });
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try
                {
                    browser.Process.Kill();
                    browser.Process.WaitForExit(2000);
                    Directory.Delete(perfil, true);
                }
                catch (Exception) { }
            };
            browser.TargetDiscovered += Navegador_TargetDiscovered;
            browser.TargetCreated += Navegador_TargetCreated;
            sesion = await browser.CreateCDPSessionAsync();
            sesion.MessageReceived += Sesion_MessageReceived;
            await sesion.SendAsync("Browser.setDownloadBehavior", new { behavior = "allowAndName", downloadPath = carpetaDescargas, eventsEnabled = true });
            // Each document's response is seen here, popups' too, for the mime type of a download and
            // to ask whether a PDF or FDF is forced to download.
            await sesion.SendAsync("Fetch.enable", new { patterns = new[] { new { urlPattern = "*", resourceType = "Document", requestStage = "Response" } } });
            return browser;
        }

        private static WebView Vista(Func<WebView, bool> condicion)
        {
            lock (cerrojo) return vistas.FirstOrDefault(condicion);
        }

        /// <summary>
        /// A page that a page opens becomes a new WebView at once, handed to the opener's NewWindow.
        /// </summary>
        private static void Navegador_TargetDiscovered(object sender, TargetChangedArgs e)
        {
            WebView abridor = e.TargetInfo.Type == TargetType.Page && !string.IsNullOrEmpty(e.TargetInfo.OpenerId)
                ? Vista(v => v.marco == e.TargetInfo.OpenerId) : null;
            if (abridor == null || Vista(v => v.marco == e.TargetInfo.TargetId) != null)
                return;
            var nueva = new WebView(e.TargetInfo.TargetId);
            abridor.Post(() =>
            {
                var args = new NewWindowEventArgs(nueva);
                abridor.NewWindow?.Invoke(abridor, args);
                if (!args.Accepted)
                    nueva.Destroy();
            });
        }

        /// <summary>
        /// A window's page, once Chromium shows one in it.
        /// </summary>
        private static async void Navegador_TargetCreated(object sender, TargetChangedArgs e)
        {
            WebView vista = e.Target is PuppeteerSharp.Cdp.CdpTarget target ? Vista(v => v.marco == target.TargetId) : null;
            if (vista != null && !vista.pagina.Task.IsCompleted)
                vista.pagina.TrySetResult(vista.Engancha(await e.Target.PageAsync()));
        }

        private static async void Sesion_MessageReceived(object sender, MessageEventArgs e)
        {
            JsonElement datos = e.MessageData;
            if (e.MessageID == "Fetch.requestPaused")
            {
                string tipo = datos.TryGetProperty("responseHeaders", out JsonElement cabeceras) ? cabeceras.EnumerateArray()
                    .Where(c => c.GetProperty("name").GetString().Equals("content-type", StringComparison.OrdinalIgnoreCase))
                    .Select(c => c.GetProperty("value").GetString().Split(';')[0].Trim().ToLowerInvariant()).FirstOrDefault() : null;
                string frame = datos.GetProperty("frameId").GetString();
                lock (cerrojo) mimeTypes[frame] = tipo;
                WebView vista = tipo == "application/pdf" || tipo == "application/vnd.fdf" ? Vista(v => v.marco == frame) : null;
                try
                {
                    string requestId = datos.GetProperty("requestId").GetString();
                    if (vista != null && await vista.ForzarDescarga(tipo))
                        // A forced one is saved as an attachment is.
                        await sesion.SendAsync("Fetch.continueResponse", new
                        {
                            requestId,
                            responseCode = datos.GetProperty("responseStatusCode").GetInt32(),
                            responseHeaders = cabeceras.EnumerateArray()
                                .Where(c => !c.GetProperty("name").GetString().Equals("content-disposition", StringComparison.OrdinalIgnoreCase))
                                .Select(c => new { name = c.GetProperty("name").GetString(), value = c.GetProperty("value").GetString() })
                                .Concat(new[] { new { name = "Content-Disposition", value = "attachment" } }).ToArray()
                        });
                    else
                        await sesion.SendAsync("Fetch.continueResponse", new { requestId });
                }
                catch (PuppeteerException ex)
                {
                    EO.Base.Runtime.Log("Fetch.continueResponse: " + ex.Message);
                }
                return;
            }
            if (e.MessageID != "Browser.downloadWillBegin" && e.MessageID != "Browser.downloadProgress")
                return;
            string guid = datos.GetProperty("guid").GetString();
            if (e.MessageID == "Browser.downloadWillBegin")
            {
                string frame = datos.GetProperty("frameId").GetString();
                WebView vista = Vista(v => v.marco == frame);
                if (vista != null)
                {
                    var item = new DownloadItem();
                    lock (cerrojo)
                    {
                        mimeTypes.TryGetValue(frame, out string tipo);
                        item.MimeType = tipo;
                        vista.descargas[guid] = item;
                    }
                    string nombre = datos.GetProperty("suggestedFilename").GetString();
                    vista.Post(() => vista.EmpiezaDescarga(guid, item, nombre));
                }
                return;
            }
            long total = datos.GetProperty("totalBytes").GetInt64();
            long recibidos = datos.GetProperty("receivedBytes").GetInt64();
            string estado = datos.GetProperty("state").GetString();
            WebView dueña = Vista(v => v.descargas.ContainsKey(guid));
            dueña?.Post(() => dueña.SigueDescarga(guid, total, recibidos, estado));
        }

        /// <summary>
        /// ShouldForceDownload on the UI thread, after the NewWindow of a popup, before the response
        /// goes on.
        /// </summary>
        private Task<bool> ForzarDescarga(string mimeType)
        {
            var respuesta = new TaskCompletionSource<bool>();
            Post(() =>
            {
                var args = new ShouldForceDownloadEventArgs(mimeType);
                try
                {
                    ShouldForceDownload?.Invoke(this, args);
                }
                finally
                {
                    respuesta.TrySetResult(args.ForceDownload);
                }
            });
            return respuesta.Task;
        }

        private void EmpiezaDescarga(string guid, DownloadItem item, string nombre)
        {
            var args = new BeforeDownloadEventArgs(item) { FilePath = Path.Combine(carpetaDescargas, nombre) };
            BeforeDownload?.Invoke(this, args);
            // ShowDialog is ignored here: no save dialog ever appears and the file always goes to
            // FilePath, while EO shows a save dialog when ShowDialog stays true.
            item.FullPath = args.FilePath;
        }

        private void SigueDescarga(string guid, long total, long recibidos, string estado)
        {
            DownloadItem item;
            lock (cerrojo)
            {
                if (!descargas.TryGetValue(guid, out item))
                    return;
            }
            item.PercentageComplete = total > 0 ? (int)(recibidos * 100 / total) : 0;
            if (estado == "inProgress")
            {
                DownloadUpdated?.Invoke(this, new DownloadEventArgs(item));
                return;
            }
            lock (cerrojo) descargas.Remove(guid);
            string guardado = Path.Combine(carpetaDescargas, guid);
            if (estado == "completed")
            {
                item.PercentageComplete = 100;
                File.Copy(guardado, item.FullPath, true);
                File.Delete(guardado);
                DownloadCompleted?.Invoke(this, new DownloadEventArgs(item));
            }
            else
            {
                DownloadCanceled?.Invoke(this, new DownloadEventArgs(item));
            }
        }
    }
}

namespace EO.WebBrowser.DOM
{
    public class Window
    {
        private readonly WebView view;

        internal Window(WebView view) { this.view = view; }

        public Document document => new Document(view);
    }

    public class Document
    {
        private readonly WebView view;

        internal Document(WebView view) { this.view = view; }

        public Element body => new Element(view, "document.body");
    }

    public class Element
    {
        private readonly WebView view;
        private readonly string expresion;

        internal Element(WebView view, string expresion)
        {
            this.view = view;
            this.expresion = expresion;
        }

        public string innerHTML => (string)view.EvalScript(expresion + ".innerHTML");
    }
}

namespace EO.WinForm
{
    /// <summary>
    /// Hosts a WebView and shows its page as headless Chromium draws it, at the control's size:
    /// Chromium's screenshot after each load and about once a second while the control is visible.
    /// A click clicks the page at that point; typed characters, Enter, Tab, Backspace and the arrows
    /// go to the page's focused element.
    /// </summary>
    public class WebControl : Control
    {
        private static readonly Dictionary<Keys, string> teclas = new Dictionary<Keys, string>
        {
            { Keys.Enter, "Enter" }, { Keys.Tab, "Tab" }, { Keys.Back, "Backspace" }, { Keys.Left, "ArrowLeft" },
            { Keys.Right, "ArrowRight" }, { Keys.Up, "ArrowUp" }, { Keys.Down, "ArrowDown" }
        };
        private readonly System.Windows.Forms.Timer reloj = new System.Windows.Forms.Timer { Interval = 1000 };
        private EO.WebBrowser.WebView webView;
        private Image imagen;
        // What goes to the page (size, input, screenshots) goes in order.
        private Task cola = Task.CompletedTask;

        public WebControl()
        {
            DoubleBuffered = true;
            reloj.Tick += (s, e) =>
            {
                if (cola.IsCompleted)
                    Captura();
            };
            reloj.Start();
        }

        public EO.WebBrowser.WebView WebView
        {
            get { return webView; }
            set
            {
                webView = value;
                webView.LoadCompleted += (s, e) => Captura();
                OnSizeChanged(EventArgs.Empty);
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            int ancho = Width, alto = Height;
            if (ancho > 0 && alto > 0)
                EnCola(page => page.SetViewportAsync(new ViewPortOptions { Width = ancho, Height = alto }));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (imagen != null)
                e.Graphics.DrawImageUnscaled(imagen, 0, 0);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            Focus();
            // Only left clicks reach the page here; other buttons, the wheel and mouse moves are
            // not forwarded, whereas EO's WebControl passes all mouse input to its browser.
            if (e.Button == MouseButtons.Left)
                Envia(page => page.Mouse.ClickAsync(e.X, e.Y));
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return teclas.ContainsKey(keyData) || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // KeyData carries the modifiers, so Shift+Tab or Ctrl+Left match no entry, and keys
            // outside the table such as Delete or Home are dropped; EO's WebControl passes every
            // key to the page.
            if (teclas.TryGetValue(e.KeyData, out string tecla))
                Envia(page => page.Keyboard.PressAsync(tecla));
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            string texto = e.KeyChar.ToString();
            if (!char.IsControl(e.KeyChar))
                Envia(page => page.Keyboard.SendCharacterAsync(texto));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                reloj.Dispose();
            base.Dispose(disposing);
        }

        private void Envia(Func<IPage, Task> entrada)
        {
            EnCola(entrada);
            Captura();
        }

        /// <summary>
        /// Chromium's picture of the page, shown once it comes; nothing while the control is hidden.
        /// </summary>
        private void Captura()
        {
            if (!Visible)
                return;
            EnCola(async page =>
            {
                // PuppeteerSharp's own screenshot stops answering once a page shows a PDF.
                JsonElement? captura = await page.Client.SendAsync("Page.captureScreenshot", new { format = "png" });
                byte[] png = Convert.FromBase64String(captura.Value.GetProperty("data").GetString());
                Image nueva;
                using (var datos = new MemoryStream(png))
                using (Image leida = Image.FromStream(datos))
                    nueva = new Bitmap(leida);
                BeginInvoke((MethodInvoker)(() =>
                {
                    imagen?.Dispose();
                    imagen = nueva;
                    Invalidate();
                }));
            });
        }

        private void EnCola(Func<IPage, Task> accion)
        {
            EO.WebBrowser.WebView vista = webView;
            if (vista == null)
                return;
            cola = cola.ContinueWith(async t =>
            {
                try
                {
                    await accion(await vista.pagina.Task);
                }
                catch (Exception e)
                {
                    EO.Base.Runtime.Log("WebControl: " + e.Message);
                }
            }).Unwrap();
        }
    }
}
