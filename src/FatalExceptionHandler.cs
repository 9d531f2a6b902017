/*
 * Reports an unhandled exception and ends the process. It writes the exception to the console,
 * logs the top frame's source line with the failing method and message, shows an error box, then
 * exits with code 1.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace sRedCdo
{
    static class FatalExceptionHandler
    {
        public static void Handle(Exception e)
        {
            Console.WriteLine(e);
            StackTrace trace = new StackTrace(e, true);
            StackFrame frame = trace.GetFrame(0);
            // Gives 0 when no debug symbols supply line information.
            int lineNo = frame.GetFileLineNumber();

            Utils.ErrorMsg("LineNo " + lineNo.ToString() + " IN " + e.TargetSite.Name + " - " + e.Message + " - Exception: " + e.ToString());
            Utils.ErrorBox("Error Grave: " + e.Message + Environment.NewLine +
                           "La Aplicación se cerrará." + Environment.NewLine +
                           "Si el problema persiste contacte con el Soporte Técnico");

            Application.Exit();
            Utils.Inkey(0.1);
            Environment.Exit(1);
        }
    }
}
