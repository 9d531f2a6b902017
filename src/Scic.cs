using System.IO;

namespace sRedCdo {
    /// <summary>
    /// Named values that another process can read: one small text file a name in Program.ruta.
    /// </summary>
    static class Scic {
        private static string Fichero(string nombre) {
            return Path.Combine(Program.ruta, nombre + ".cic");
        }

        public static void NuevaCIC(string nombre, string valor) {
            File.WriteAllText(Fichero(nombre), valor);
        }

        public static bool ExisteCIC(string nombre) {
            return File.Exists(Fichero(nombre));
        }

        public static string GetCIC(string nombre) {
            return File.ReadAllText(Fichero(nombre));
        }

        public static void EliminarCIC(string nombre) {
            File.Delete(Fichero(nombre));
        }
    }
}
