using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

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

        public static bool Puede { get { return !Licencia.Desarrollo; } }

        // La descarga va a una carpeta propia dentro de la carpeta temporal.
        static string Carpeta { get { return Path.Combine(Path.GetTempPath(), "EllaNexActualizacion"); } }

        /// <summary>The latest version the server offers; null on any failure.</summary>
        public static Info Consultar()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var peticion = WebRequest.Create(Licencia.Base + "/v1/version");
                peticion.Timeout = 20000;
                using (var resp = peticion.GetResponse())
                using (var lector = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return new JavaScriptSerializer().Deserialize<Info>(lector.ReadToEnd());
            }
            catch { return null; }
        }

        /// <summary>A version above this one; one that does not parse is not new.</summary>
        public static bool HayNueva(Info i)
        {
            Version v;
            return i != null && Version.TryParse(i.Version, out v) && v > new Version(Programa.Version);
        }

        /// <summary>
        /// Downloads the new exe, reporting the percentage, and checks its SHA-256: a mismatch
        /// deletes it and throws.
        /// </summary>
        public static string Descargar(Info i, Action<int> porcentaje)
        {
            Directory.CreateDirectory(Carpeta);
            string exe = Path.Combine(Carpeta, "EllaNex.exe");
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var resp = WebRequest.Create(i.Url).GetResponse())
            using (var origen = resp.GetResponseStream())
            using (var destino = File.Create(exe))
            {
                var buf = new byte[65536];
                long total = resp.ContentLength, hecho = 0;
                int n, visto = -1;
                while ((n = origen.Read(buf, 0, buf.Length)) > 0)
                {
                    destino.Write(buf, 0, n);
                    hecho += n;
                    int pct = total > 0 ? (int)(hecho * 100 / total) : 0;
                    if (pct != visto && porcentaje != null) porcentaje(visto = pct);
                }
            }
            string suma;
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(exe))
                suma = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
            if (!string.Equals(suma, i.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(exe);
                throw new Exception("La descarga no es correcta; no la instalo.");
            }
            return exe;
        }

        /// <summary>Starts the downloaded copy, which replaces the installed one and opens it again.</summary>
        public static void Instalar(string exe)
        {
            Process.Start(new ProcessStartInfo(exe, "/actualizar") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
        }

        public static void Limpiar()
        {
            try { Directory.Delete(Carpeta, true); } catch { }
        }
    }
}
