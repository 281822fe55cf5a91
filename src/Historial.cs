using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace EllaNex
{
    // Cada acción de limpieza guarda un registro de lo que hizo y de dónde a dónde,
    // de modo que se puede pedir “devuélveme eso” y deshacerla.
    public class Paso
    {
        /// <summary>
        /// The undo code recognises only MOVER, CUARENTENA and CREAR. Any other type is skipped
        /// when undoing.
        /// </summary>
        public string Tipo;     // BORRAR | MOVER | CUARENTENA | CREAR
        public string Origen;
        public string Destino;  // vacío si no se puede deshacer (BORRAR)
        /// <summary>
        /// Summed by Accion.Bytes. For example, steps of 1024 and 2048 give 3072 freed.
        /// </summary>
        public long Bytes;      // espacio que se liberó con ese paso
    }

    public class Accion
    {
        public string Id, Titulo;
        public DateTime Fecha;
        public bool Deshecha;
        public List<Paso> Pasos = new List<Paso>();

        /// <summary>
        /// An action whose steps are all BORRAR cannot be undone. Neither can one already marked as
        /// undone, even if its files are back in quarantine.
        /// </summary>
        public bool SePuedeDeshacer { get { return !Deshecha && Pasos.Any(p => p.Tipo != "BORRAR"); } }
        public long Bytes { get { return Pasos.Sum(p => p.Bytes); } }
    }

    /// <summary>
    /// Append-only text log. Nothing is rewritten: undoing adds a DESHECHA line, and Todas rebuilds
    /// state by replaying the whole file.
    /// </summary>
    public static class Historial
    {
        /// <summary>
        /// Serialises appends and reads within this process only.
        /// </summary>
        static readonly object cerrojo = new object();
        static string Ruta { get { return Path.Combine(Util.CarpetaDatos, "historial.txt"); } }

        public static Accion Nueva(string titulo)
        {
            // The id doubles as the quarantine folder name, and Purgar reads its date back from
            // the first 15 characters. Changing this format breaks that parsing. Two actions
            // created in the same millisecond would share an id.
            return new Accion { Id = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"), Titulo = titulo, Fecha = DateTime.Now };
        }

        /// <summary>
        /// Tabs and line breaks inside text would break the tab-separated, one-record-per-line
        /// format, so they are turned into spaces.
        /// </summary>
        static string Limpio(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

        // Formato: una línea ACCION por acción y, debajo, sus PASO.
        public static void Guardar(Accion a)
        {
            // Actions that did nothing are not logged at all.
            if (a.Pasos.Count == 0) return;
            var sb = new StringBuilder();
            // The round-trip "o" format matches the RoundtripKind parse in Todas, so the date is
            // read back with its time zone kind.
            sb.AppendLine("ACCION\t" + a.Id + "\t" + a.Fecha.ToString("o") + "\t" + Limpio(a.Titulo));
            foreach (var p in a.Pasos)
                sb.AppendLine("PASO\t" + a.Id + "\t" + p.Tipo + "\t" + Limpio(p.Origen) + "\t" + Limpio(p.Destino) + "\t" + p.Bytes);
            // All lines of an action are written in a single append, so its steps stay directly
            // under their ACCION line.
            lock (cerrojo) File.AppendAllText(Ruta, sb.ToString(), Encoding.UTF8);
        }

        static void MarcarDeshecha(string id)
        {
            lock (cerrojo) File.AppendAllText(Ruta, "DESHECHA\t" + id + "\r\n", Encoding.UTF8);
        }

        // Las acciones, de la más reciente a la más antigua.
        public static List<Accion> Todas()
        {
            var porId = new Dictionary<string, Accion>();
            var orden = new List<Accion>();
            if (!File.Exists(Ruta)) return orden;
            string[] lineas;
            lock (cerrojo) lineas = File.ReadAllLines(Ruta, Encoding.UTF8);
            foreach (var l in lineas)
            {
                // Lines with too few fields, or with an unknown tag, fall through every branch and
                // are ignored.
                var t = l.Split('\t');
                if (t[0] == "ACCION" && t.Length >= 4)
                {
                    var a = new Accion { Id = t[1], Titulo = t[3] };
                    // A date that fails to parse is left as DateTime.MinValue instead of rejecting
                    // the action.
                    DateTime d; DateTime.TryParse(t[2], null, DateTimeStyles.RoundtripKind, out d);
                    a.Fecha = d;
                    // A repeated id replaces the entry in the lookup, so later PASO and DESHECHA
                    // lines attach to the newest action. The older one stays in the list.
                    porId[a.Id] = a; orden.Add(a);
                }
                else if (t[0] == "PASO" && t.Length >= 6 && porId.ContainsKey(t[1]))
                {
                    long b; long.TryParse(t[5], out b);
                    porId[t[1]].Pasos.Add(new Paso { Tipo = t[2], Origen = t[3], Destino = t[4], Bytes = b });
                }
                else if (t[0] == "DESHECHA" && t.Length >= 2 && porId.ContainsKey(t[1]))
                {
                    porId[t[1]].Deshecha = true;
                }
            }
            // The file is oldest-first, so reversing makes the first element the most recent
            // action.
            orden.Reverse();
            return orden;
        }

        // La última acción que todavía se puede deshacer.
        public static Accion UltimaDeshacible()
        {
            return Todas().FirstOrDefault(a => a.SePuedeDeshacer);
        }

        // Devuelve lo que se movió a su sitio. Los archivos que se borraron de verdad
        // (papelera, log) no se pueden recuperar: ese espacio ya se liberó.
        public static string Deshacer(Accion a)
        {
            int devueltos = 0, perdidos = 0;
            // One progress tick per step, counting steps that do nothing.
            Progreso.Fijar(a.Pasos.Count);
            // Del final hacia el principio, para que las carpetas se queden vacías antes de borrarlas.
            foreach (var p in a.Pasos.AsEnumerable().Reverse())
            {
                Progreso.Sumar();
                try
                {
                    if (p.Tipo == "MOVER" || p.Tipo == "CUARENTENA")
                    {
                        // A destination that no longer exists counts as lost rather than as an
                        // error.
                        if (File.Exists(p.Destino))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(p.Origen));
                            // NombreLibre avoids overwriting a file that has since appeared at the
                            // original path, so the restored item may come back under a different
                            // name.
                            File.Move(p.Destino, Util.NombreLibre(p.Origen));
                            devueltos++;
                        }
                        else if (Directory.Exists(p.Destino))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(p.Origen));
                            Directory.Move(p.Destino, Util.NombreLibre(p.Origen));
                            devueltos++;
                        }
                        else perdidos++;
                    }
                    else if (p.Tipo == "CREAR" && Directory.Exists(p.Origen) && !Directory.EnumerateFileSystemEntries(p.Origen).Any())
                    {
                        Directory.Delete(p.Origen);
                    }
                }
                catch { perdidos++; }
            }
            // The action is marked undone even if some items were lost, so it is never offered for
            // undo again.
            MarcarDeshecha(a.Id);
            string res = "Deshecho \"" + a.Titulo + "\": " + devueltos + " elementos devueltos a su sitio.";
            if (perdidos > 0) res += " " + perdidos + " no se pudieron recuperar (ya no estaban o estaban en uso).";
            return res;
        }

        // Cuarentena: en lugar de borrar, se mueve aquí. Así se puede recuperar.
        // La carpeta va oculta en la raíz de cada unidad para que el Explorador no
        // la enseñe por defecto.
        const string NombreCuarentena = "EllaNexCuarentena";

        public static string CarpetaCuarentena(string ruta)
        {
            // Each drive gets its own quarantine folder, so a move into quarantine never crosses
            // volumes.
            string raiz = Path.GetPathRoot(ruta);
            string c = Path.Combine(raiz, NombreCuarentena);
            if (!Directory.Exists(c))
            {
                DirectoryInfo di = Directory.CreateDirectory(c);
                // Hiding the folder is cosmetic. A failure to hide it is ignored and the folder is
                // still used.
                try { di.Attributes |= FileAttributes.Hidden; } catch { }
            }
            return c;
        }

        // Las carpetas de cuarentena que haya en la raíz indicada, para vaciarlas
        // o mostrar lo que ocupan.
        public static List<string> Cuarentenas(string raiz)
        {
            var r = new List<string>();
            // Kept as a list so more folder names per drive can be added to this array.
            foreach (var c in new[] { Path.Combine(raiz, NombreCuarentena) })
                if (Directory.Exists(c)) r.Add(c);
            return r;
        }

        public static string ACuarentena(string ruta, string idAccion)
        {
            string raiz = Path.GetPathRoot(ruta);
            // Example: C:\Users\a\x.txt has root C:\ and rest Users\a\x.txt, so it lands in
            // C:\EllaNexCuarentena\<action id>\Users\a\x.txt.
            string resto = ruta.Substring(raiz.Length);
            string destino = Path.Combine(CarpetaCuarentena(ruta), idAccion, resto);
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            // If the same path is quarantined twice in one action, the second copy gets a free
            // name instead of clashing.
            destino = Util.NombreLibre(destino);
            File.Move(ruta, destino);
            return destino;
        }

        /// <summary>
        /// Each subfolder of a quarantine folder is one action's batch, and lotes counts those
        /// batches across all drives.
        /// </summary>
        public static long TamanoCuarentena(out int lotes)
        {
            long t = 0; lotes = 0;
            foreach (var d in Util.Unidades())
                foreach (var cuar in Cuarentenas(d.RootDirectory.FullName))
                    foreach (var acc in Directory.GetDirectories(cuar))
                    { lotes++; t += Util.TamanoCarpeta(acc); }
            return t;
        }

        // Borra la cuarentena entera, o solo lo más viejo de X días.
        public static long Purgar(int dias)
        {
            long liberado = 0;
            // With dias = 0 the date check is skipped and everything is purged. For example, dias
            // = 30 keeps batches newer than 30 days.
            DateTime limite = DateTime.Now.AddDays(-dias);
            foreach (var d in Util.Unidades())
                foreach (var cuar in Cuarentenas(d.RootDirectory.FullName))
                {
                    foreach (var acc in Directory.GetDirectories(cuar))
                    {
                        // El identificador de acción lleva la fecha (yyyyMMdd-HHmmss…).
                        string nombre = Path.GetFileName(acc);
                        DateTime fecha;
                        // Only folders named by an action id parse. Any other folder falls back to
                        // its creation time.
                        if (!DateTime.TryParseExact(nombre.Substring(0, Math.Min(15, nombre.Length)),
                            "yyyyMMdd-HHmmss", null, DateTimeStyles.None, out fecha))
                            fecha = Directory.GetCreationTime(acc);

                        if (dias > 0 && fecha > limite) continue;
                        long tam = Util.TamanoCarpeta(acc);
                        // The size is measured before deleting. If deletion fails partway, none of
                        // it is counted as freed, even if part was removed.
                        try { Directory.Delete(acc, true); liberado += tam; } catch { }
                    }
                    // The quarantine folder itself is removed only once all its batches are gone.
                    try { if (!Directory.EnumerateFileSystemEntries(cuar).Any()) Directory.Delete(cuar); } catch { }
                }
            return liberado;
        }
    }
}
