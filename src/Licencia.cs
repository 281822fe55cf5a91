using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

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

        /// <summary>Names this PC to the server: a new GUID the first time it is needed, then kept in the settings.</summary>
        static string Instancia
        {
            get
            {
                if (A.LicInstancia == "") { A.LicInstancia = Guid.NewGuid().ToString(); A.Guardar(); }
                return A.LicInstancia;
            }
        }

        public static Respuesta Activar(string clave)
        {
            if (string.IsNullOrWhiteSpace(clave)) return new Respuesta { Error = "Pega la clave que te llegó por email." };
            return Pedir("/v1/licencia/activar", new Dictionary<string, object> { { "clave", clave }, { "instancia", Instancia }, { "equipo", Environment.MachineName } }, clave);
        }

        /// <summary>Refreshes the licence from the server, at most every 12 hours unless forced.</summary>
        public static Respuesta Actualizar(bool forzar)
        {
            if (!forzar && A.LicComprobada > DateTime.UtcNow.AddHours(-12)) return new Respuesta { Ok = true };
            return Pedir("/v1/licencia/estado", null, null);
        }

        /// <summary>
        /// POSTs to the server (with no data, identified by the headers) and stores its answer,
        /// with the key when one is given; on failure nothing is stored.
        /// </summary>
        static Respuesta Pedir(string ruta, Dictionary<string, object> datos, string clave)
        {
            var json = new JavaScriptSerializer();
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var peticion = (HttpWebRequest)WebRequest.Create(Base + ruta);
                peticion.Method = "POST";
                peticion.ContentType = "application/json";
                peticion.Timeout = peticion.ReadWriteTimeout = 20000;
                if (datos == null) Identificar(peticion);
                var cuerpo = Encoding.UTF8.GetBytes(json.Serialize(datos ?? new Dictionary<string, object>()));
                using (var subida = peticion.GetRequestStream()) subida.Write(cuerpo, 0, cuerpo.Length);
                Dictionary<string, object> d;
                using (var resp = peticion.GetResponse())
                using (var lector = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    d = json.Deserialize<Dictionary<string, object>>(lector.ReadToEnd());
                var hasta = Fecha(d, "hasta");
                var proHasta = Fecha(d, "pro_hasta");
                if (clave != null) A.LicClave = clave;
                A.LicPlan = Valor(d, "plan", "").ToString();
                A.LicEmail = Valor(d, "email", "").ToString();
                A.LicCreditos = Convert.ToInt32(Valor(d, "creditos", 0));
                A.LicCupo = Convert.ToInt32(Valor(d, "cupo", 0));
                A.LicHasta = hasta;
                A.LicProHasta = proHasta;
                A.LicComprobada = DateTime.UtcNow;
                A.Guardar();
                return new Respuesta { Ok = true };
            }
            catch (Exception e)
            {
                // Sin respuesta del servidor no hubo conexión; con ella, su texto de error.
                var w = e as WebException;
                if (w == null || w.Response == null) return new Respuesta { Error = "No he podido conectar con el servidor de EllaNex." };
                string error = null;
                try
                {
                    using (var lector = new StreamReader(w.Response.GetResponseStream(), Encoding.UTF8))
                        error = Valor(json.Deserialize<Dictionary<string, object>>(lector.ReadToEnd()), "error", "") as string;
                }
                catch { }
                return new Respuesta { Error = string.IsNullOrEmpty(error) ? "La clave no es válida." : error };
            }
        }

        static object Valor(Dictionary<string, object> d, string clave, object otro)
        {
            object v;
            return d != null && d.TryGetValue(clave, out v) && v != null ? v : otro;
        }

        // ISO 8601 en UTC; sin fecha, ninguna.
        static DateTime Fecha(Dictionary<string, object> d, string clave)
        {
            var t = Valor(d, clave, "") as string;
            return string.IsNullOrEmpty(t) ? DateTime.MinValue
                : DateTime.Parse(t, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        public static void Identificar(HttpWebRequest peticion)
        {
            peticion.Headers["x-ellanex-clave"] = A.LicClave;
            peticion.Headers["x-ellanex-instancia"] = Instancia;
            peticion.Headers["x-ellanex-version"] = Programa.Version;
        }

        /// <summary>Takes the credits the server reports (a whole number); anything else changes nothing.</summary>
        public static void AnotarCreditos(string valor)
        {
            int n;
            if (int.TryParse(valor, out n)) { A.LicCreditos = n; A.Guardar(); }
        }

        public static string UrlComprar(string plan)
        {
            return Base + "/comprar?plan=" + Uri.EscapeDataString(plan) + "&instancia=" + Uri.EscapeDataString(Instancia);
        }

        /// <summary>Opens the page in the browser; a failure is ignored.</summary>
        public static void Abrir(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        /// <summary>Back to the free version on this PC: the licence fields are cleared and saved.</summary>
        public static void QuitarDeEsteEquipo()
        {
            A.LicClave = A.LicPlan = A.LicEmail = "";
            A.LicCreditos = A.LicCupo = 0;
            A.LicHasta = A.LicProHasta = A.LicComprobada = DateTime.MinValue;
            A.Guardar();
        }
    }
}
