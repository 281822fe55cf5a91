using System;
using System.Net;

namespace EllaNex
{
    /// <summary>
    /// The licence of this PC: its status, read from the settings' Lic* fields, and the calls to
    /// the program's server that activate, refresh and remove it.
    /// </summary>
    public static class Licencia
    {
        public class Respuesta
        {
            public bool Ok;
            public string Error;
        }

#if DEBUG
        public static readonly bool Desarrollo = true;
#else
        public static readonly bool Desarrollo = false;
#endif

        static Ajustes A { get { return Ajustes.Instancia; } }

        public static string Base { get { return (A.ServidorEllaNex ?? "").TrimEnd('/'); } }

        /// <summary>A licence is activated on this PC.</summary>
        public static bool ConCuenta { get { return A.LicClave != "" && A.LicPlan != ""; } }

        public static string Plan { get { return Desarrollo ? "desarrollador" : ConCuenta ? A.LicPlan : "Gratis"; } }

        public static bool Gratis { get { return Plan == "Gratis"; } }

        public static int Creditos { get { return A.LicCreditos; } }
        public static int Cupo { get { return A.LicCupo; } }
        public static DateTime ValidaHasta { get { return A.LicHasta; } }

        public static bool Caducada { get { return ConCuenta && A.LicHasta > DateTime.MinValue && A.LicHasta < DateTime.UtcNow; } }

        /// <summary>Applying a change needs an activated licence that has not expired, and nothing else.</summary>
        public static bool PuedeAplicar { get { return ConCuenta && !Caducada; } }

        /// <summary>The AI can be asked: with the user's own key, or with credits left outside the developer build.</summary>
        public static bool IADisponible
        {
            get
            {
                if (A.Clave != "") return true;
                return !Desarrollo && Creditos > 0 && !Caducada && (A.LicProHasta == DateTime.MinValue || A.LicProHasta > DateTime.UtcNow);
            }
        }

        const string Pendiente = "Pendiente: \"Licence server calls, updates and the stand-in servers\".";

        public static Respuesta Activar(string clave) { throw new NotImplementedException(Pendiente); }
        public static Respuesta Actualizar(bool forzar) { throw new NotImplementedException(Pendiente); }
        public static void Identificar(HttpWebRequest peticion) { throw new NotImplementedException(Pendiente); }
        public static void AnotarCreditos(string valor) { throw new NotImplementedException(Pendiente); }
        public static string UrlComprar(string plan) { throw new NotImplementedException(Pendiente); }
        public static void Abrir(string url) { throw new NotImplementedException(Pendiente); }
        public static void QuitarDeEsteEquipo() { throw new NotImplementedException(Pendiente); }
    }
}
