using System;

namespace EllaNex
{
    /// <summary>
    /// Updates from the program's server: asks for the latest version, downloads and checks it,
    /// and hands it to the installer.
    /// </summary>
    public static class Actualizador
    {
        public class Info
        {
            public string Version, Notas, Url, Sha256;
        }

        const string Pendiente = "Pendiente: \"Licence server calls, updates and the stand-in servers\".";

        public static bool Puede { get { return !Licencia.Desarrollo; } }
        public static Info Consultar() { throw new NotImplementedException(Pendiente); }
        public static bool HayNueva(Info i) { throw new NotImplementedException(Pendiente); }
        public static string Descargar(Info i, Action<int> porcentaje) { throw new NotImplementedException(Pendiente); }
        public static void Instalar(string exe) { throw new NotImplementedException(Pendiente); }
        public static void Limpiar() { throw new NotImplementedException(Pendiente); }
    }
}
