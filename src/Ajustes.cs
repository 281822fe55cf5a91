/*
 * Holds the program's settings as a single lazily created instance, saved to a plain key=value
 * text file in the data folder. The first read of Instancia builds the object and loads the file.
 * On a first run with no file, it seeds the protected-folder list from folders that exist and
 * writes the file at once. The two secrets are kept only in encrypted form: Windows DPAPI for the
 * current user, stored as Base64, and decrypted on each property read. Cargar and Guardar must
 * agree on every key name, and every save ends by calling Util.ReiniciarProtegidas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EllaNex
{
    public class Ajustes
    {
        private static Ajustes instancia;
        public static Ajustes Instancia
        {
            get
            {
                // The object is created and loaded on the first access only; later accesses return
                // the same instance without rereading the file.
                if (instancia == null)
                {
                    instancia = new Ajustes();
                    // Cargar runs right after construction, so the field initializers below act as
                    // defaults that the file overrides key by key.
                    instancia.Cargar();
                }
                return instancia;
            }
        }

        public string Servidor = "https://api.anthropic.com/v1/messages";
        public string Modelo = "claude-haiku-5-5";
        /// <summary>
        /// Base64 of the DPAPI-protected bytes; read and write the plain value through Clave rather
        /// than this field.
        /// </summary>
        public string ClaveCifrada = "";
        public int DiasCuarentena = 30;
        public int DiasInstaladores = 30;
        public int DiasRegistros = 30;
        public List<string> Protegidas = new List<string>();
        public bool Vigilante = true;
        public string VersionVista = "";
        public string NotasNuevas = "";

        public string ServidorEllaNex = "https://www.licencias.example";
        public string LicClaveCifrada = "";
        public string LicInstancia = "";
        public string LicEmail = "";
        public int LicCreditos;
        public int LicCupo;
        public string LicPlan = "";
        /// <summary>
        /// Dates stay at DateTime.MinValue, which is 0 ticks, when their key is absent or its value
        /// does not parse as a long.
        /// </summary>
        public DateTime LicProHasta = DateTime.MinValue;
        public DateTime LicComprobada = DateTime.MinValue;
        public DateTime LicHasta = DateTime.MinValue;

        public string Clave
        {
            get
            {
                if (string.IsNullOrEmpty(ClaveCifrada)) return "";
                try
                {
                    byte[] datos = Convert.FromBase64String(ClaveCifrada);
                    // With CurrentUser scope, only the same Windows account can decrypt; another
                    // account or invalid Base64 lands in the catch and yields an empty string, the
                    // same result as no key at all.
                    byte[] claro = ProtectedData.Unprotect(datos, null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(claro);
                }
                catch { return ""; }
            }
            set
            {
                // Null or empty clears the stored value instead of encrypting an empty string.
                if (string.IsNullOrEmpty(value)) { ClaveCifrada = ""; return; }
                byte[] datos = Encoding.UTF8.GetBytes(value);
                byte[] cifrado = ProtectedData.Protect(datos, null, DataProtectionScope.CurrentUser);
                ClaveCifrada = Convert.ToBase64String(cifrado);
            }
        }

        public string LicClave
        {
            get
            {
                // Same scheme as Clave, applied to the license key and its own field.
                if (string.IsNullOrEmpty(LicClaveCifrada)) return "";
                try
                {
                    byte[] datos = Convert.FromBase64String(LicClaveCifrada);
                    byte[] claro = ProtectedData.Unprotect(datos, null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(claro);
                }
                catch { return ""; }
            }
            set
            {
                if (string.IsNullOrEmpty(value)) { LicClaveCifrada = ""; return; }
                byte[] datos = Encoding.UTF8.GetBytes(value);
                byte[] cifrado = ProtectedData.Protect(datos, null, DataProtectionScope.CurrentUser);
                LicClaveCifrada = Convert.ToBase64String(cifrado);
            }
        }

        /// <summary>
        /// Read from Licencia rather than from any field here, so it is neither saved nor loaded.
        /// </summary>
        public bool ProActivo { get { return Licencia.IADisponible; } }

        /// <summary>
        /// True when the file exists but could not be read (for example, locked by another
        /// program): Guardar then leaves it as it is instead of writing the defaults over it.
        /// </summary>
        private bool sinLeer;

        private string Ruta
        {
            // Rebuilt from Util.CarpetaDatos on every access.
            get { return Path.Combine(Util.CarpetaDatos, "ajustes.txt"); }
        }

        /// <summary>
        /// Every failure is swallowed, so a missing or corrupt file leaves the field defaults in
        /// place; a file that cannot be read is also kept from being overwritten.
        /// </summary>
        public void Cargar()
        {
            // Only an IOException marks the file as unreadable; any other failure is swallowed
            // with sinLeer left false, so a later Guardar still writes.
            try
            {
                // First run: the protected list starts as whichever of a fixed set of folders
                // exist, plus one under the user profile. Guardar then creates the file so later
                // loads take the normal path.
                if (!File.Exists(Ruta))
                {
                    // carpetas del entorno
                    string[] locales = new string[] {
                        @"D:\NinjaTrader 8", @"D:\NinjaTrader 8 Backup", @"D:\SierraChart", @"C:\SierraChart",
                        @"D:\Rithmic", @"D:\PrileZa\Laboratorio", @"D:\PrileZa\entorno", @"D:\PrileZa\Datos",
                        @"D:\PrileZa\Bots MetaTrader 5\Copiador Telegram\Programa",
                        Path.Combine(Util.Perfil, @"Documents\NinjaTrader 8")
                    };
                    // Each folder is tested only at this moment, so a folder that does not exist
                    // yet is never added afterwards.
                    foreach (string p in locales) if (Directory.Exists(p)) Protegidas.Add(p);
                    Guardar();
                    return;
                }
                foreach (string linea in File.ReadAllLines(Ruta, Encoding.UTF8))
                {
                    // Splits at the first '=', so a value may itself contain '='; for example
                    // "clave=abc==" gives key "clave" and value "abc==", keeping Base64 padding
                    // intact.
                    int sep = linea.IndexOf('=');
                    // Skips lines with no '=' (IndexOf returns -1) or with an empty key (index 0).
                    if (sep <= 0) continue;
                    string clave = linea.Substring(0, sep).Trim();
                    string valor = linea.Substring(sep + 1).Trim();
                    // Keys match case-sensitively and unknown keys are ignored. A repeated key
                    // overwrites earlier values, except protegida, which adds one entry per line.
                    // Any vigilante value other than "0", including empty, turns it on.
                    if (clave == "servidor") Servidor = valor;
                    else if (clave == "modelo") Modelo = valor;
                    else if (clave == "clave") ClaveCifrada = valor;
                    else if (clave == "dias_cuarentena")
                    {
                        // int.TryParse writes 0 into the field when the value does not parse, so
                        // "dias_cuarentena=x" replaces the default of 30 with 0; the same holds
                        // for the other numeric keys.
                        int.TryParse(valor, out DiasCuarentena);
                    }
                    else if (clave == "dias_instaladores")
                    {
                        int.TryParse(valor, out DiasInstaladores);
                    }
                    else if (clave == "dias_registros")
                    {
                        int.TryParse(valor, out DiasRegistros);
                    }
                    else if (clave == "protegida" && valor != "") Protegidas.Add(valor);
                    else if (clave == "vigilante") Vigilante = valor != "0";
                    else if (clave == "version_vista") VersionVista = valor;
                    else if (clave == "notas_nuevas") NotasNuevas = valor;
                    else if (clave == "servidor_licencia" && valor != "") ServidorEllaNex = valor;
                    else if (clave == "lic_clave") LicClaveCifrada = valor;
                    else if (clave == "lic_instancia") LicInstancia = valor;
                    else if (clave == "lic_email") LicEmail = valor;
                    else if (clave == "lic_creditos") { int.TryParse(valor, out LicCreditos); }
                    else if (clave == "lic_cupo") { int.TryParse(valor, out LicCupo); }
                    else if (clave == "lic_plan") LicPlan = valor;
                    else if (clave == "lic_pro_hasta") { long t; if (long.TryParse(valor, out t)) LicProHasta = new DateTime(t, DateTimeKind.Utc); }
                    else if (clave == "lic_hasta") { long t; if (long.TryParse(valor, out t)) LicHasta = new DateTime(t, DateTimeKind.Utc); }
                    else if (clave == "lic_comprobada") { long t; if (long.TryParse(valor, out t)) LicComprobada = new DateTime(t, DateTimeKind.Utc); }
                }
            }
            catch (IOException) { sinLeer = true; }
            catch { }
        }

        /// <summary>
        /// Writes every field on every call; Cargar reads exactly these key names, so renaming one
        /// here loses that setting on the next load. Returns false when nothing was written.
        /// </summary>
        public bool Guardar()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("servidor=" + Servidor);
            sb.AppendLine("modelo=" + Modelo);
            sb.AppendLine("clave=" + ClaveCifrada);
            sb.AppendLine("dias_cuarentena=" + DiasCuarentena);
            sb.AppendLine("dias_instaladores=" + DiasInstaladores);
            sb.AppendLine("dias_registros=" + DiasRegistros);
            // One protegida line per entry, matching how Cargar appends each one; an empty list
            // writes no such line.
            foreach (string p in Protegidas) sb.AppendLine("protegida=" + p);
            sb.AppendLine("vigilante=" + (Vigilante ? "1" : "0"));
            sb.AppendLine("version_vista=" + VersionVista);
            // Line breaks become spaces because Cargar reads one setting per line; a newline would
            // cut the value and turn the rest into a separate line.
            sb.AppendLine("notas_nuevas=" + (NotasNuevas ?? "").Replace("\r", " ").Replace("\n", " "));
            sb.AppendLine("servidor_licencia=" + ServidorEllaNex);
            sb.AppendLine("lic_clave=" + LicClaveCifrada);
            sb.AppendLine("lic_instancia=" + LicInstancia);
            sb.AppendLine("lic_email=" + LicEmail);
            sb.AppendLine("lic_creditos=" + LicCreditos);
            sb.AppendLine("lic_cupo=" + LicCupo);
            sb.AppendLine("lic_plan=" + LicPlan);
            // Stored as raw ticks, and Cargar rebuilds them as UTC, so the DateTimeKind of the
            // value is not kept.
            sb.AppendLine("lic_pro_hasta=" + LicProHasta.Ticks);
            sb.AppendLine("lic_hasta=" + LicHasta.Ticks);
            sb.AppendLine("lic_comprobada=" + LicComprobada.Ticks);
            // A failed or skipped write is reported to the caller, yet the protected-folder refresh
            // below still runs.
            bool escrito = !sinLeer;
            // The file is rewritten whole, so any line Cargar does not recognize is gone after the
            // next save.
            if (escrito) try { File.WriteAllText(Ruta, sb.ToString(), Encoding.UTF8); } catch { escrito = false; }
            Util.ReiniciarProtegidas();
            return escrito;
        }
    }
}
