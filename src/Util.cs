using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace EllaNex
{
    /// <summary>
    /// Small shared helpers: the program's folders, drives, sizes, names and the walk over files.
    /// </summary>
    public static class Util
    {
        /// <summary>LocalApplicationData\EllaNex, created when missing.</summary>
        public static string CarpetaDatos
        {
            get
            {
                string c = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EllaNex");
                Directory.CreateDirectory(c);
                return c;
            }
        }

        public static string Perfil
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
        }

        /// <summary>Root of the drive Windows is on, or of the profile's drive when the system folder is not reported.</summary>
        public static string SistemaUnidad
        {
            get
            {
                string sis = Environment.GetFolderPath(Environment.SpecialFolder.System);
                return Path.GetPathRoot(sis != "" ? sis : Perfil);
            }
        }

        public static List<DriveInfo> Unidades()
        {
            var r = new List<DriveInfo>();
            foreach (var d in DriveInfo.GetDrives())
            {
                // Una unidad que falla al leerla se deja fuera.
                try { if (d.DriveType == DriveType.Fixed && d.IsReady && d.TotalSize > 0) r.Add(d); }
                catch { }
            }
            return r;
        }

        static readonly string[] Medidas = { "B", "KB", "MB", "GB", "TB" };
        static readonly CultureInfo Es = new CultureInfo("es-ES");

        /// <summary>"1,5 GB", "250 MB": powers of 1024, one decimal below 100.</summary>
        public static string Tamano(long bytes)
        {
            double v = bytes;
            int u = 0;
            while (Math.Abs(v) >= 1024 && u < Medidas.Length - 1) { v /= 1024; u++; }
            if (u == 0) return bytes + " B";
            return v.ToString(Math.Abs(v) < 100 ? "0.0" : "0", Es) + " " + Medidas[u];
        }

        public static long TamanoCarpeta(string ruta)
        {
            long t = 0;
            foreach (var a in Archivos(new[] { ruta }, null, false)) t += a.Length;
            return t;
        }

        /// <summary>The path itself when free, else "nombre (2).ext", "nombre (3).ext"...</summary>
        public static string NombreLibre(string ruta)
        {
            if (!File.Exists(ruta) && !Directory.Exists(ruta)) return ruta;
            string dir = Path.GetDirectoryName(ruta) ?? "";
            string nombre = Path.GetFileNameWithoutExtension(ruta), ext = Path.GetExtension(ruta);
            for (int n = 2; ; n++)
            {
                string otra = Path.Combine(dir, nombre + " (" + n + ")" + ext);
                if (!File.Exists(otra) && !Directory.Exists(otra)) return otra;
            }
        }

        const string ConAcento = "áàâäãåéèêëíìîïóòôöõúùûüñç";
        const string SinAcento = "aaaaaaeeeeiiiiooooouuuunc";

        /// <summary>Lower case without accents; ¿ and ¡ become spaces. The length never changes.</summary>
        public static string Normalizar(string texto)
        {
            if (texto == null) return "";
            var sb = new StringBuilder(texto.Length);
            foreach (char c0 in texto)
            {
                char c = char.ToLowerInvariant(c0);
                int i = ConAcento.IndexOf(c);
                if (i >= 0) c = SinAcento[i];
                else if (c == '¿' || c == '¡') c = ' ';
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static bool EsAdmin()
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        /// <summary>The profile's Downloads and, when different, the one set in the registry.</summary>
        public static List<string> CarpetasDescargas()
        {
            var r = new List<string> { Path.Combine(Perfil, "Downloads") };
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders"))
                {
                    string v = k == null ? null : k.GetValue("{374DE290-123F-4565-9164-39C4925E467B}") as string;
                    if (!string.IsNullOrEmpty(v)) r.Add(Environment.ExpandEnvironmentVariables(v));
                }
            }
            catch { }
            return r.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static void AbrirEnExplorador(string ruta)
        {
            try
            {
                if (File.Exists(ruta)) Process.Start("explorer.exe", "/select,\"" + ruta + "\"");
                else Process.Start("explorer.exe", "\"" + ruta + "\"");
            }
            catch { }
        }

        /// <summary>
        /// Every file below the roots, lazily. Reparse points and unreadable folders are skipped;
        /// with soloVisibles also hidden or system folders, the quarantine and the recycle bin.
        /// </summary>
        public static IEnumerable<Arch> Archivos(IEnumerable<string> raices, Func<bool> cancel, bool soloVisibles)
        {
            var pendientes = new Stack<DirectoryInfo>();
            foreach (var r in raices.Reverse())
                if (Directory.Exists(r)) pendientes.Push(new DirectoryInfo(r));
            while (pendientes.Count > 0)
            {
                if (cancel != null && cancel()) yield break;
                var dir = pendientes.Pop();
                FileInfo[] archivos; DirectoryInfo[] subcarpetas;
                try { archivos = dir.GetFiles(); } catch { archivos = new FileInfo[0]; }
                foreach (var f in archivos)
                {
                    if (cancel != null && cancel()) yield break;
                    Arch a = null;
                    try { a = new Arch { FullName = f.FullName, Length = f.Length, Extension = f.Extension, LastWriteTime = f.LastWriteTime }; }
                    catch { }
                    if (a != null) yield return a;
                }
                try { subcarpetas = dir.GetDirectories(); } catch { continue; }
                for (int i = subcarpetas.Length - 1; i >= 0; i--)
                {
                    var d = subcarpetas[i];
                    try
                    {
                        var at = d.Attributes;
                        if ((at & FileAttributes.ReparsePoint) != 0) continue;
                        if (soloVisibles && ((at & (FileAttributes.Hidden | FileAttributes.System)) != 0
                            || d.Name.Equals("EllaNexCuarentena", StringComparison.OrdinalIgnoreCase)
                            || d.Name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase))) continue;
                        pendientes.Push(d);
                    }
                    catch { }
                }
            }
        }

        /// <summary>The profile folder and the root of every drive other than the system one.</summary>
        public static List<string> RaicesUsuario()
        {
            var r = new List<string> { Perfil };
            string sis = SistemaUnidad;
            foreach (var d in Unidades())
                if (!d.RootDirectory.FullName.Equals(sis, StringComparison.OrdinalIgnoreCase)) r.Add(d.RootDirectory.FullName);
            return r;
        }

        static volatile List<string> protegidas;

        /// <summary>The path is, or lies inside, a protected folder of the settings.</summary>
        public static bool EsProtegida(string ruta)
        {
            var lista = protegidas;
            if (lista == null) protegidas = lista = new List<string>(Ajustes.Instancia.Protegidas);
            return lista.Any(p => Dentro(ruta, p));
        }

        public static void ReiniciarProtegidas() { protegidas = null; }

        static string SinBarra(string ruta) { return (ruta ?? "").Trim().TrimEnd('\\', '/'); }

        /// <summary>
        /// The path is the folder or lies inside it, ignoring case and a trailing separator
        /// (D:\Datos2 is not inside D:\Datos). An empty folder matches nothing.
        /// </summary>
        internal static bool Dentro(string ruta, string carpeta)
        {
            string r = SinBarra(ruta), c = SinBarra(carpeta);
            return c != "" && (r.Equals(c, StringComparison.OrdinalIgnoreCase)
                || r.StartsWith(c + "\\", StringComparison.OrdinalIgnoreCase) || r.StartsWith(c + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A file or folder the cloud manages: offline or recalled on access, or inside OneDrive.</summary>
        public static bool EnNube(string ruta)
        {
            try
            {
                int at = (int)File.GetAttributes(ruta);
                if ((at & ((int)FileAttributes.Offline | 0x40000 | 0x400000)) != 0) return true;
            }
            catch { }
            return Dentro(ruta, Environment.GetEnvironmentVariable("OneDrive"));
        }

        public static bool EsRaizDeUnidad(string carpeta)
        {
            try
            {
                string completa = Path.GetFullPath(carpeta);
                return SinBarra(completa).Equals(SinBarra(Path.GetPathRoot(completa)), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
