using System;
using System.Windows.Forms;

namespace sRedCdo {
    static class Program {
        /// <summary>
        /// The program's folder. Logs, CICs and the background image live here.
        /// </summary>
        public static string ruta = Application.StartupPath;
        public static string rutaLogs = ruta + @"\";
        /// <summary>
        /// Where the report PDF is saved; null means no PDF is saved.
        /// </summary>
        public static string rutaPdf;
        public static string nombreCdo;
        public static bool modulo;
        // As frmNavSRed computes it, for the names of the CICs and logs.
        public static string maquina = (Environment.MachineName + "_" + Environment.UserName).Replace(' ', '_');

        /// <summary>
        /// Arguments: data file, url, pdf path and "modulo". A window of this program that is
        /// already running gets the request through a CIC and a WM_COMMAND, and this start ends.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => FatalExceptionHandler.Handle(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => FatalExceptionHandler.Handle((Exception)e.ExceptionObject);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string ficheroDatos = args.Length > 0 ? args[0] : "";
            string url = args.Length > 1 ? args[1] : "";
            rutaPdf = args.Length > 2 && args[2] != "" ? args[2] : null;
            modulo = args.Length > 3 && args[3] == "modulo";

            IntPtr ventana = NativeMethods.FindWindow("Conexion Sistema Red");
            if (ventana != IntPtr.Zero) {
                Scic.NuevaCIC(maquina + "_sstmp", ficheroDatos + "|" + url + "|" + rutaPdf);
                NativeMethods.PostMessage(ventana, NativeMethods.WM_COMMAND, (IntPtr)NativeMethods.SR_PROCESS, IntPtr.Zero);
                return;
            }

            nombreCdo = Properties.Settings.Default.CdoSred;
            if (string.IsNullOrEmpty(nombreCdo)) {
                using (frmSelCert frm = new frmSelCert()) {
                    // Without a valid certificate the dialog would close itself as it loads.
                    if (frm.CertificadoSeleccionado == "VACIO") {
                        Utils.ErrorBox("No hay ningún certificado digital válido instalado");
                        return;
                    }
                    frm.ShowDialog();
                    nombreCdo = frm.CertificadoSeleccionado;
                    if (string.IsNullOrEmpty(nombreCdo)) {
                        return;
                    }
                    if (frm.GuardarCertificado) {
                        Properties.Settings.Default.CdoSred = nombreCdo;
                        Properties.Settings.Default.Save();
                    }
                }
            }
            frmNavSRed navegador = new frmNavSRed(ficheroDatos, url);
            // Invalid data ends the form in its constructor.
            if (!navegador.IsDisposed) {
                Application.Run(navegador);
            }
        }
    }
}
