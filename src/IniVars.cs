using System;
using System.Collections.Generic;

namespace sRedCdo {
    /// <summary>
    /// Reads the data file's text: "[SECTION]" lines, each followed by its "key=value" lines.
    /// </summary>
    static class IniVars {
        private static string[] Lineas(string texto) {
            return texto.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        }

        private static string Seccion(string linea) {
            linea = linea.Trim();
            return linea.StartsWith("[") && linea.EndsWith("]") ? linea.Substring(1, linea.Length - 2) : null;
        }

        public static string[] ReadSectionNames(string texto) {
            var nombres = new List<string>();
            foreach (string linea in Lineas(texto)) {
                string nombre = Seccion(linea);
                if (nombre != null) {
                    nombres.Add(nombre);
                }
            }
            return nombres.ToArray();
        }

        /// <summary>
        /// Each line is split at its first "=", so a value may hold "=". Lines without "=" are
        /// skipped.
        /// </summary>
        public static string[][] ReadSection(string texto, string seccion) {
            var lineas = new List<string[]>();
            bool dentro = false;
            foreach (string linea in Lineas(texto)) {
                string nombre = Seccion(linea);
                if (nombre != null) {
                    dentro = nombre == seccion;
                }
                else if (dentro && linea.Contains("=")) {
                    int igual = linea.IndexOf('=');
                    lineas.Add(new[] { linea.Substring(0, igual).Trim(), linea.Substring(igual + 1).Trim() });
                }
            }
            return lineas.ToArray();
        }
    }
}
