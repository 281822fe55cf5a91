/*
 * Finds near-duplicate photos, moves large old personal files off the system drive, reports which
 * folders grew, works out why files in a folder look in use, and lists installed programs that
 * haven't been opened for months. Each public feature returns a Propuesta, which is either a
 * report only or carries an Aplicar delegate that acts later on the items still marked. Two text
 * files in Util.CarpetaDatos keep state between runs: a cache of photo fingerprints, and up to 40
 * snapshots of free space and folder sizes used to compute growth. Launch data read from the
 * user's UserAssist registry and the Prefetch folder feeds both the in-use check and the
 * unused-program list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Security.Principal;
using System.Drawing;
using System.Threading;
using System.Reflection;
using Microsoft.Win32;

namespace EllaNex
{
    // ----------------- Huella de la foto, casi iguales, espacio, mudanza -----------------
    public static class Extras
    {
        /// <summary>
        /// Bytes in a binary gigabyte (2^30), used for every free-space threshold and margin below.
        /// </summary>
        const long GB = 1073741824L;

        // ---------------------------------------------------------------------
        //  FOTOS CASI IGUALES (por contenido de la imagen)
        // ---------------------------------------------------------------------
        class Huella { public ulong H; public float Prop; }

        static string RutaHuellas
        {
            // Fingerprint cache; each line holds key, 64-bit hash and aspect ratio, separated by
            // tabs.
            get { return Path.Combine(Util.CarpetaDatos, "huellas.txt"); }
        }
        /// <summary>
        /// Rebuilds the cache dictionary from that file, matching keys without regard to case; if
        /// the same key appears twice, the later line wins.
        /// </summary>
        static Dictionary<string, Huella> CargarHuellas()
        {
            Dictionary<string, Huella> d = new Dictionary<string, Huella>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A missing file just means a cold cache: every photo gets fingerprinted on this
                // run.
                if (!File.Exists(RutaHuellas)) return d;
                // An exception partway through the read is swallowed, so the caller gets whatever
                // lines were parsed before it.
                foreach (string l in File.ReadAllLines(RutaHuellas, Encoding.UTF8))
                {
                    string[] p = l.Split('\t');
                    // Lines that don't split into exactly three tab fields are skipped rather than
                    // failing the whole load.
                    if (p.Length != 3) continue;
                    ulong h; float pr;
                    // The ratio is parsed with the invariant culture to match how GuardarHuellas
                    // writes it, so a comma-decimal locale doesn't drop every entry.
                    if (ulong.TryParse(p[1], out h) && float.TryParse(p[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out pr))
                        d[p[0]] = new Huella { H = h, Prop = pr };
                }
            }
            catch { }
            return d;
        }
        /// <summary>
        /// Overwrites the whole cache with the given dictionary, so any key not passed in
        /// disappears from the file; write errors are ignored and only cost a recompute next time.
        /// </summary>
        static void GuardarHuellas(Dictionary<string, Huella> d)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, Huella> x in d)
                    sb.Append(x.Key).Append('\t').Append(x.Value.H).Append('\t')
                      .Append(x.Value.Prop.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");
                File.WriteAllText(RutaHuellas, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
        // Huella de 64 bits (diferencia de cada pixel con su vecino) + proporción de la foto.
        static Huella CalcularHuella(string ruta)
        {
            // Computes a difference hash: the photo is shrunk to 9x8 grey levels and each pixel is
            // compared with its right neighbour, giving 64 bits plus the width/height ratio.
            // Galeria.Miniatura returns null for an unreadable image, and that null is passed back
            // so the caller skips the photo.
            Image img = Galeria.Miniatura(ruta, 96, true);   // ya viene girada según su metadato
            if (img == null) return null;
            try
            {
                // Ratio of the thumbnail, e.g. 96x72 gives 1.333 and 72x96 gives 0.75; a zero
                // height falls back to 1.
                float prop = img.Height > 0 ? (float)img.Width / img.Height : 1f;
                // Nine columns give eight left-right comparisons in each of eight rows, exactly 64
                // bits.
                using (Bitmap bmp = new Bitmap(9, 8))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                        g.DrawImage(img, 0, 0, 9, 8);
                    }
                    int[,] lum = new int[8, 9];
                    for (int y = 0; y < 8; y++)
                        for (int x = 0; x < 9; x++)
                        {
                            Color c = bmp.GetPixel(x, y);
                            // Integer luma with weights summing to 1000; the largest value,
                            // 255*1000 = 255000, fits easily in an int.
                            lum[y, x] = c.R * 299 + c.G * 587 + c.B * 114;
                        }
                    ulong h = 0UL; int bit = 0;
                    for (int y = 0; y < 8; y++)
                        for (int x = 0; x < 8; x++)
                        {
                            // Bits are filled row by row, so bit y*8+x is set when pixel (x,y) is
                            // brighter than pixel (x+1,y).
                            if (lum[y, x] > lum[y, x + 1]) h |= 1UL << bit;
                            bit++;
                        }
                    return new Huella { H = h, Prop = prop };
                }
            }
            catch { return null; }
            finally { img.Dispose(); }
        }
        /// <summary>
        /// Counts set bits with the parallel popcount trick: 2-bit sums, then 4-bit, then per-byte
        /// sums, added into the top byte by the multiply. For example, 0xFF gives 8 and 0b1011
        /// gives 3.
        /// </summary>
        static int Bits(ulong v)
        {
            v = v - ((v >> 1) & 0x5555555555555555UL);
            v = (v & 0x3333333333333333UL) + ((v >> 2) & 0x3333333333333333UL);
            v = (v + (v >> 4)) & 0x0F0F0F0F0F0F0F0FUL;
            return (int)((v * 0x0101010101010101UL) >> 56);
        }
        /// <summary>
        /// Collects up to 30000 photos from the user's folders, fingerprints them on an STA thread
        /// with the cache's help, then groups them greedily from heaviest to lightest. The heaviest
        /// photo in each group is kept unmarked; members within 2 bits of it are pre-marked for
        /// quarantine and the rest are only shown.
        /// </summary>
        public static Propuesta FotosParecidas(IProgress<string> prog, Func<bool> cancel)
        {
            Propuesta p = new Propuesta { Titulo = "Fotos casi iguales" };
            if (prog != null) prog.Report("Buscando tus fotos...");
            List<Arch> fotos = new List<Arch>();
            HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Arch a in Util.Archivos(Util.RaicesUsuario(), cancel, true))
            {
                try
                {
                    // Photos under 40 KB and files whose extension isn't in ExtFoto are ignored.
                    if (a.Length < 40 * 1024 || !ExtFoto.Contains(a.Extension)) continue;  // más de 40 KB: las miniaturas dan igual
                    if (Motor.DentroDePrograma(a.FullName)) continue;
                    // The case-insensitive set makes sure a path reached through two overlapping
                    // roots is counted only once.
                    if (vistos.Add(a.FullName)) fotos.Add(a);
                }
                catch { }
                // The cap is checked after each item, so the list stops at exactly 30000 photos.
                if (fotos.Count >= 30000) break;
            }
            // With fewer than two photos there is nothing to pair, so the result is report-only
            // with no Aplicar.
            if (fotos.Count < 2)
            {
                p.SoloInforme = true;
                p.Explicacion = "No he encontrado fotos suficientes para comparar.";
                return p;
            }
            // Hash del contenido: la huella de la imagen (dura más que "igual nombre y tamaño")
            Dictionary<string, Huella> cache = CargarHuellas();
            // Only fingerprints of photos seen on this run go in here, so saving it drops entries
            // for deleted or changed files.
            Dictionary<string, Huella> nuevaCache = new Dictionary<string, Huella>(StringComparer.OrdinalIgnoreCase);
            // One slot per photo; a slot stays null if fingerprinting failed or if cancellation
            // stopped the thread before reaching it. The worker thread fills the slots and the
            // caller blocks on Join until it finishes.
            Huella[] huellas = new Huella[fotos.Count];
            // GDI+ necesita hilo STA
            Thread hilo = new Thread(delegate()
            {
                for (int i = 0; i < fotos.Count; i++)
                {
                    if (cancel != null && cancel()) return;
                    if (prog != null && i % 50 == 0) prog.Report("Mirando tus fotos... " + i.ToString("N0") + " de " + fotos.Count.ToString("N0"));
                    Arch f = fotos[i];
                    // The key is path|bytes|ticks, e.g. "...\a.jpg|51200|<ticks>", so editing or
                    // resizing a file misses the cache and it is fingerprinted again.
                    string clave = f.FullName + "|" + f.Length + "|" + f.LastWriteTime.Ticks;
                    Huella h;
                    // A null result is neither stored nor cached, so a photo that failed is
                    // retried on the next run.
                    if (!cache.TryGetValue(clave, out h)) h = CalcularHuella(f.FullName);
                    if (h != null)
                    {
                        huellas[i] = h;
                        nuevaCache[clave] = h;
                    }
                }
            });
            hilo.SetApartmentState(ApartmentState.STA);
            // A background thread can't keep the process alive, although Join still waits for it
            // here.
            hilo.IsBackground = true;
            hilo.Start();
            hilo.Join();
            // Saved even after a cancel; the file then holds only the photos reached before the
            // cancel.
            GuardarHuellas(nuevaCache);
            // Only photos whose hash has between 5 and 59 set bits are grouped, and they are
            // ordered by file size with the largest first, so the first photo of each group is the
            // heaviest. For example, a hash with 3 bits set is never compared.
            if (prog != null) prog.Report("Comparando fotos...");
            // Agrupar las parecidas: Hamming <= 7 bits de diferencia (<=2 casi idénticas, 3-7 "parecidas")
            List<int> idx = Enumerable.Range(0, fotos.Count)
                .Where(i => huellas[i] != null && Bits(huellas[i].H) > 4 && Bits(huellas[i].H) < 60)  // <=4: todo negro/blanco; >=60: ruido
                .OrderByDescending(i => fotos[i].Length)   // la más pesada suele ser la buena
                .ToList();
            bool[] usada = new bool[fotos.Count];
            List<ArchivoInfo> sug = new List<ArchivoInfo>();
            List<ArchivoInfo> todas = new List<ArchivoInfo>();
            int grupos = 0;
            // Each unused photo in size order becomes an anchor and is compared only with later
            // unused photos. Members match the anchor, not one another, so two members of the same
            // group can differ by up to 14 bits between themselves.
            for (int ii = 0; ii < idx.Count; ii++)
            {
                int i = idx[ii];
                if (usada[i]) continue;
                if (cancel != null && cancel()) break;
                bool abierto = false;
                for (int jj = ii + 1; jj < idx.Count; jj++)
                {
                    int j = idx[jj];
                    if (usada[j]) continue;
                    // Hamming distance via XOR: hashes 0b1100 and 0b1010 give 0b0110, which is 2
                    // bits.
                    int d = Bits(huellas[i].H ^ huellas[j].H);
                    // The ratio check keeps landscape and portrait copies apart: 1.333 against
                    // 0.75 differs by 0.58 and is rejected even when the hashes agree.
                    if (d <= 7 && Math.Abs(huellas[i].Prop - huellas[j].Prop) <= 0.08f)  // misma foto (y, si sabemos la proporción, de la misma forma: vertical/horizontal)
                    {
                        usada[j] = true;
                        // The anchor's entry is added only when its first match appears, so photos
                        // that match nothing produce no entry; the anchor itself is never marked
                        // or suggested.
                        if (!abierto)
                        {   // la primera del grupo es la que se sugiere quedarse (la más pesada)
                            abierto = true; grupos++;
                            p.Detalle.Add("SUGERIDA PARA QUEDARSE  " + fotos[i].FullName);
                            todas.Add(new ArchivoInfo { Ruta = fotos[i].FullName, Bytes = fotos[i].Length, Fecha = fotos[i].LastWriteTime,
                                Grupo = "p" + grupos, Parecida = true, Marcado = false, Sugerido = false });
                        }
                        // Distances of 0 to 2 are pre-marked as "casi idéntica"; distances of 3 to
                        // 7 are listed unmarked for the user to choose.
                        ArchivoInfo ai = new ArchivoInfo { Ruta = fotos[j].FullName, Bytes = fotos[j].Length, Fecha = fotos[j].LastWriteTime,
                            Original = fotos[i].FullName, BytesOriginal = fotos[i].Length,
                            Parecida = true, Marcado = d <= 2, Sugerido = d <= 2, Grupo = "p" + grupos,
                            Motivo = d <= 2 ? "casi idéntica" : null };
                        sug.Add(ai); todas.Add(ai);
                        p.Detalle.Add("   " + (d <= 2 ? "casi idéntica" : "parecida") + "  " + Util.Tamano(fotos[j].Length) + "  " + fotos[j].FullName);
                    }
                }
                usada[i] = true;
                // Checked only after a whole anchor has been processed, so the list can go past
                // 3000 by one group's size.
                if (sug.Count >= 3000) break;   // con >3000 parecidas, este no es el problema por el que vienen
            }
            if (sug.Count == 0)
            {
                p.SoloInforme = true;
                p.Explicacion = "He comparado " + fotos.Count.ToString("N0") + " fotos y no hay casi iguales. Todo en orden.";
                return p;
            }
            // Counts every non-anchor member whether marked or not, so this is the most that could
            // be freed.
            p.Bytes = sug.Sum(x => x.Bytes);
            int suger = sug.Count(x => x.Marcado);
            p.Explicacion = "He comparado " + fotos.Count.ToString("N0") + " fotos mirando la imagen, no el nombre, y hay " + grupos + " grupos de fotos casi iguales: ráfagas, copias reenviadas por WhatsApp o guardadas dos veces con otra calidad. Abajo ves cada grupo con todas sus fotos, su tamaño, su fecha y su carpeta, y eliges tú cuáles quitar. "
                         + (suger > 0 ? "Te dejo marcadas solo las " + suger + " que son prácticamente la misma foto que otra más pesada; " : "No marco ninguna; ")
                         + "las demás revísalas, que en una ráfaga a veces la buena no es la más pesada.";
            p.Verbo = "Quitar"; p.Nota = Motor.TextoCuarentena(); p.Copias = true; p.Elementos = todas;
            // Runs later and filters on Marcado at that moment, so the user's changes to the
            // entries (anchors included) decide what goes to quarantine.
            p.Aplicar = delegate(IProgress<string> pr) { return Motor.ACuarentena("Fotos casi iguales a cuarentena", todas.Where(x => x.Marcado).ToList(), pr); };
            return p;
        }

        // ---------------------------------------------------------------------
        //  TE PASO LO QUE PUEDO A OTRO DISCO (mudanza inteligente)
        // ---------------------------------------------------------------------
        public static Propuesta PasarAOtroDisco(IProgress<string> prog, Func<bool> cancel)
        {
            // Plans moving large, month-old personal files from the user profile to the non-system
            // drive with the most free space, aiming to leave the system drive about 25% free. The
            // Aplicar delegate moves them and records each move in Historial so it can be undone.
            Propuesta p = new Propuesta { Titulo = "Pasar archivos a otro disco" };
            string sis = Util.SistemaUnidad;
            List<DriveInfo> uds = Util.Unidades();
            // The system drive is the one whose root text equals Util.SistemaUnidad, compared
            // without regard to case.
            DriveInfo sistema = uds.FirstOrDefault(u => u.RootDirectory.FullName.Equals(sis, StringComparison.OrdinalIgnoreCase));
            // Candidate targets need more than 8 GB free; the first one after the sort has the
            // most free space.
            List<DriveInfo> otros = uds.Where(u => !u.RootDirectory.FullName.Equals(sis, StringComparison.OrdinalIgnoreCase)
                                                        && u.AvailableFreeSpace > 8L * GB).OrderByDescending(u => u.AvailableFreeSpace).ToList();
            string letra = sis.TrimEnd('\\');
            if (sistema == null) { p.SoloInforme = true; p.Explicacion = "No encuentro el disco del sistema."; return p; }
            if (otros.Count == 0)
            {
                p.SoloInforme = true;
                p.Explicacion = uds.Count <= 1
                    ? "Solo tienes un disco, así que no hay a dónde pasar archivos. Para ganar sitio: limpieza rápida, duplicados y fotos casi iguales."
                    : "Tus otros discos tienen menos de 8 GB libres: no merece la pena pasarles archivos.";
                return p;
            }
            DriveInfo destino = otros[0];
            double pct = (double)sistema.AvailableFreeSpace / sistema.TotalSize;
            // si el sistema está bien de espacio, esta propuesta no pinta (si no hay nada: solo informe)
            long posible = (long)(sistema.TotalSize * 0.25) - sistema.AvailableFreeSpace;   // intento dejar libre al menos un 25 % de la unidad
            // The amount to free is a quarter of the drive's size minus its current free space: on
            // a 500 GB drive with 50 GB free that is 125 - 50 = 75 GB. Less than 2 GB to gain
            // means there is nothing worth proposing.
            if (posible < 2 * GB)
            {
                p.SoloInforme = true;
                p.Explicacion = "Tu disco " + letra + " está bien de sitio (" + Util.Tamano(sistema.AvailableFreeSpace) + " libres, un " + (int)(pct * 100) + " %). No hace falta pasar nada a otro disco.";
                return p;
            }
            // Caps the total moved so the destination keeps room: with 100 GB free it is min(95,
            // 85) = 85 GB, and with 20 GB free it is min(15, 17) = 15 GB. Since targets have over
            // 8 GB free, this is always at least 3 GB.
            long margen = Math.Min(destino.AvailableFreeSpace - 5 * GB, (long)(destino.AvailableFreeSpace * 0.85));
            // Aims 3 GB beyond the need when the destination allows it, e.g. 75 + 3 = 78 GB if the
            // margin is 85 GB.
            long objetivo = Math.Min(posible + 3 * GB, margen);
            if (prog != null) prog.Report("Buscando archivos grandes que no usas a diario...");
            // Sólo de TU usuario (mover cosas de Windows o de un programa los rompería), más de 20 MB
            // y sin tocar por ti hace más de 30 días: ni lo descargas todos los días ni estás montando películas.
            // En la nube, "Archivos bajo demanda" les quita el contenido y los deja en 0 bytes.
            List<Arch> grandes = new List<Arch>();
            // Files written within the last 30 days are treated as in use and are not moved.
            DateTime limite = DateTime.Now.AddDays(-30);
            string perfil = Util.Perfil.TrimEnd('\\');
            // Only files under the profile are scanned, which is what lets each destination path
            // be built relative to the profile below.
            foreach (Arch a in Util.Archivos(new string[] { perfil }, cancel, true))
            {
                try
                {
                    // Skips files under 20 MB or modified after the 30-day limit.
                    if (a.Length < 20L * 1024 * 1024 || a.LastWriteTime > limite) continue;
                    // Apart from .iso files, only extensions in Motor.ExtPersonales can be moved.
                    if (!Motor.ExtPersonales.Contains(a.Extension) && !a.Extension.Equals(".iso", StringComparison.OrdinalIgnoreCase)) continue;
                    if (Motor.DentroDePrograma(a.FullName) || Util.EsProtegida(a.FullName)) continue;
                    if (Util.EnNube(a.FullName)) continue;  // si la nube lo gestiona, el espacio se gana solo
                    grandes.Add(a);
                }
                catch { }
            }
            // Everything lands under one folder at the root of the destination drive.
            string raizDestino = Path.Combine(destino.RootDirectory.FullName, "EllaNex Archivo");
            List<ArchivoInfo> lista = new List<ArchivoInfo>();
            Dictionary<string, string> destinos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            long suma = 0;
            // Greedy fill from the largest file down: it stops once the target is reached and
            // skips any file that would push the total past the margin. For example, with 10 GB
            // left under the margin a 12 GB file is skipped but a 6 GB one is taken.
            foreach (Arch a in grandes.OrderByDescending(x => x.Length))
            {
                if (suma >= objetivo) break;
                if (suma + a.Length > margen) continue;            // uno más pequeño puede caber aunque este no
                // Keeps the folder layout: profile\Videos\a.mp4 becomes <destination>\EllaNex
                // Archivo\Videos\a.mp4.
                string rel = a.FullName.Substring(perfil.Length).TrimStart('\\', '/');
                lista.Add(new ArchivoInfo { Ruta = a.FullName, Bytes = a.Length, Fecha = a.LastWriteTime });
                destinos[a.FullName] = Path.Combine(raizDestino, rel);
                suma += a.Length;
                p.Detalle.Add(Util.Tamano(a.Length) + "  " + a.FullName + "  ->  " + Path.Combine(raizDestino, rel));
            }
            string letraD = destino.RootDirectory.FullName.TrimEnd('\\');
            if (lista.Count == 0)
            {
                p.SoloInforme = true;
                p.Explicacion = "Tu disco " + letra + " tiene poco sitio (" + Util.Tamano(sistema.AvailableFreeSpace) +
                    " libres), pero en tu usuario no hay vídeos, fotos ni comprimidos grandes y antiguos que pasar a " + letraD +
                    ". Prueba \"qué ocupa más\" para ver dónde está el espacio.";
                return p;
            }
            p.Bytes = suma;
            p.Explicacion = "Tu disco " + letra + " tiene " + Util.Tamano(sistema.AvailableFreeSpace) + " libres (un " + (int)(pct * 100) + " %) y " + letraD + " tiene " + Util.Tamano(destino.AvailableFreeSpace) + ". Puedo pasar " + lista.Count + " archivos grandes que no has tocado en el último mes (vídeos, fotos, música, comprimidos), " + Util.Tamano(suma) + ", a " + raizDestino + ", con las mismas carpetas. " + letra + " quedaría con unos " + Util.Tamano(sistema.AvailableFreeSpace + suma) + " libres. No se borra nada: se mueven, te dejo un acceso en el Escritorio y lo puedes deshacer desde Historial.";
            p.Elementos = lista; p.Verbo = "Mover";
            p.Nota = "Solo cambian de disco, no se borra nada. Desde Historial > Deshacer vuelven a su sitio.";
            // Moves only the entries marked at apply time, one at a time; a failure on one file is
            // counted and the loop goes on.
            p.Aplicar = delegate(IProgress<string> pr)
            {
                List<ArchivoInfo> marc = lista.Where(x => x.Marcado).ToList();
                // Each successful move is added as a MOVER step to this history action, which is
                // what the undo in Historial works from.
                Accion acc = Historial.Nueva("Pasar archivos a " + letraD);
                Progreso.Fijar(marc.Sum(x => x.Bytes), true); Progreso.FijarElementos(marc.Count);
                int hechos = 0, fallos = 0; long bien = 0;
                foreach (ArchivoInfo a in marc)
                {
                    try
                    {
                        if (pr != null) pr.Report("Pasando " + Path.GetFileName(a.Ruta) + "...");
                        // por si el disco se llenó a mitad de una mudanza enorme: guardo 2 GB y me salto el archivo
                        if (new DriveInfo(letraD).AvailableFreeSpace < a.Bytes + 2L * GB) { fallos++; continue; }
                        string dest = Util.NombreLibre(destinos[a.Ruta]);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // Across drives File.Move copies and then deletes the source; the step is
                        // recorded only after the move succeeds.
                        File.Move(a.Ruta, dest);
                        acc.Pasos.Add(new Paso { Tipo = "MOVER", Origen = a.Ruta, Destino = dest, Bytes = a.Bytes });
                        hechos++; bien += a.Bytes;
                    }
                    catch { fallos++; }     // abierto o sin permiso
                    // Progress advances for failed files as well, so the bar still reaches its
                    // total.
                    Progreso.Sumar(a.Bytes);
                    Progreso.SumarElemento();
                }
                // The action is saved even when nothing moved.
                Historial.Guardar(acc);
                string res = "Hecho: " + hechos + " archivos (" + Util.Tamano(bien) + ") pasados a " + raizDestino + ". En " + letra + " has ganado ese espacio." + (fallos > 0 ? " " + fallos + " no se pudieron pasar (estaban abiertos o no había sitio)." : "") + " Tienes un acceso en el Escritorio; para volver atrás: Historial > Deshacer.";
                if (hechos > 0)
                {
                    // acceso en el escritorio a la carpeta de destino: ahí está todo lo pasado
                    try
                    {
                        string acceso = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                            "Archivos pasados a " + letraD.TrimEnd(':') + " (EllaNex).url");
                        File.WriteAllText(acceso, "[InternetShortcut]\r\nURL=" + new Uri(raizDestino).AbsoluteUri + "\r\n", Encoding.ASCII);
                    }
                    catch { }
                }
                return res;
            };
            return p;
        }

        // ---------------------------------------------------------------------
        //  QUÉ HA CRECIDO (fotos del disco a lo largo del tiempo)
        // ---------------------------------------------------------------------
        static string RutaFotos
        {
            // Snapshot history file: a "FOTO<TAB>ticks" line, followed by "L" (free space per
            // drive) and "C" (folder size) lines for that snapshot.
            get { return Path.Combine(Util.CarpetaDatos, "crecimiento.txt"); }
        }
        /// <summary>
        /// Reads every snapshot in file order; C and L lines attach to the most recent FOTO line,
        /// and any that come before the first FOTO line are ignored.
        /// </summary>
        public static List<Foto> Fotos()
        {
            List<Foto> r = new List<Foto>();
            try
            {
                if (!File.Exists(RutaFotos)) return r;
                Foto actual = null;
                foreach (string l in File.ReadAllLines(RutaFotos, Encoding.UTF8))
                {
                    string[] p = l.Split('\t');
                    long v;
                    // Split always returns at least one element, so reading p[0] before the length
                    // check can't go out of range.
                    if (p[0] == "FOTO" && p.Length >= 2 && long.TryParse(p[1], out v))
                    {
                        actual = new Foto { Fecha = new DateTime(v) };
                        r.Add(actual);
                    }
                    else if (actual != null && p.Length >= 3 && long.TryParse(p[2], out v))
                    {
                        // A repeated folder key inside one snapshot keeps its last value.
                        if (p[0] == "C") actual.Carpetas[p[1]] = v;
                        else if (p[0] == "L") actual.Libre[p[1]] = v;
                    }
                }
            }
            catch { }
            return r;
        }
        // Se guardan solo las 40 últimas
        public static void GuardarFoto(Foto nueva)
        {
            // Rewrites the file with the existing snapshots plus the new one, keeping only the
            // newest 40 in file order: with 40 already stored, the oldest is dropped.
            List<Foto> todas = Fotos();
            todas.Add(nueva);
            StringBuilder sb = new StringBuilder();
            foreach (Foto f in todas.Skip(Math.Max(0, todas.Count - 40)))
            {
                sb.Append("FOTO\t").Append(f.Fecha.Ticks).Append("\r\n");
                foreach (KeyValuePair<string, long> l in f.Libre)
                    sb.Append("L\t").Append(l.Key).Append('\t').Append(l.Value).Append("\r\n");
                foreach (KeyValuePair<string, long> c in f.Carpetas)
                    sb.Append("C\t").Append(c.Key).Append('\t').Append(c.Value).Append("\r\n");
            }
            try
            {
                File.WriteAllText(RutaFotos, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
        // Espacio libre de cada disco y tamaño de las carpetas del usuario y de la raíz de los otros discos
        public static Foto TomarFoto(IProgress<string> prog, Func<bool> cancel)
        {
            // Builds a snapshot of free space per drive and the total size of each top-level
            // folder in the profile, in AppData\Local and AppData\Roaming, and at the root of
            // every non-system drive.
            Foto foto = new Foto { Fecha = DateTime.Now };
            foreach (DriveInfo u in Util.Unidades())
                foto.Libre[u.RootDirectory.FullName.TrimEnd('\\')] = u.AvailableFreeSpace;
            List<string> medir = new List<string>();
            string perfil = Util.Perfil;
            // Adds each direct subfolder of dir, skipping reparse points (links that could lead to
            // a folder measured twice), names in NoMedir, and the profile's AppData folder itself,
            // whose Local and Roaming are listed separately.
            Action<string> anadir = delegate(string dir)
            {
                try
                {
                    foreach (DirectoryInfo d in new DirectoryInfo(dir).GetDirectories())
                    {
                        if ((d.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        if (NoMedir.Contains(d.Name, StringComparer.OrdinalIgnoreCase)) continue;
                        if (d.FullName.Equals(Path.Combine(perfil, "AppData"), StringComparison.OrdinalIgnoreCase)) continue;
                        medir.Add(d.FullName);
                    }
                }
                catch { }
            };
            // The system drive's root isn't listed, so outside the profile only the other drives'
            // top-level folders are measured.
            anadir(perfil);
            anadir(Path.Combine(perfil, "AppData\\Local"));
            anadir(Path.Combine(perfil, "AppData\\Roaming"));
            string sis = Util.SistemaUnidad;
            foreach (DriveInfo u in Util.Unidades())
                if (!u.RootDirectory.FullName.Equals(sis, StringComparison.OrdinalIgnoreCase))
                    anadir(u.RootDirectory.FullName);
            int n = 0;
            foreach (string carpeta in medir)
            {
                if (cancel != null && cancel()) break;
                if (prog != null) prog.Report("Midiendo carpetas... " + (++n) + " de " + medir.Count);
                long total = 0;
                // Each folder's size is the sum of the lengths of the files Util.Archivos yields
                // for it; a file whose length can't be read just adds nothing.
                foreach (Arch a in Util.Archivos(new string[] { carpeta }, cancel, false))
                {
                    try { total += a.Length; }
                    catch { }
                }
                foto.Carpetas[carpeta] = total;
            }
            return foto;
        }
        /// <summary>
        /// Makes a folder path readable: the profile prefix is removed and a few known folders get
        /// Spanish names, e.g. &lt;profile&gt;\Downloads becomes "Descargas", while
        /// &lt;profile&gt;\Music\Rock stays "Music\Rock".
        /// </summary>
        public static string Bonito(string carpeta)
        {
            string pref = Util.Perfil.TrimEnd('\\') + "\\";
            string r = carpeta;
            if (r.StartsWith(pref, StringComparison.OrdinalIgnoreCase)) r = r.Substring(pref.Length);
            Dictionary<string, string> nombres = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Downloads", "Descargas" }, { "Desktop", "Escritorio" }, { "Documents", "Documentos" },
                { "Pictures", "Imágenes" }, { "Videos", "Vídeos" }, { "Music", "Música" },
                { "AppData\\Local\\Temp", "Temporales (AppData\\Local\\Temp)" }
            };
            string bonito;
            return nombres.TryGetValue(r, out bonito) ? bonito : r;
        }
        /// <summary>
        /// Growth per folder between two snapshots; a folder missing from the older one counts from
        /// 0, so its whole size counts as growth. Folders that shrank or stayed the same are left
        /// out, and the rest are sorted largest growth first.
        /// </summary>
        public static List<KeyValuePair<string, long>> Crecido(Foto antes, Foto ahora)
        {
            List<KeyValuePair<string, long>> r = new List<KeyValuePair<string, long>>();
            foreach (KeyValuePair<string, long> c in ahora.Carpetas)
            {
                long previo;
                antes.Carpetas.TryGetValue(c.Key, out previo);
                long dif = c.Value - previo;
                if (dif > 0) r.Add(new KeyValuePair<string, long>(c.Key, dif));
            }
            return r.OrderByDescending(x => x.Value).ToList();
        }
        /// <summary>
        /// Always report-only: it takes a new snapshot, saves it, compares it with an older one,
        /// and explains free-space changes and the largest-growing folders.
        /// </summary>
        public static Propuesta QueHaCrecido(IProgress<string> prog, Func<bool> cancel)
        {
            Propuesta p = new Propuesta { Titulo = "Qué ha crecido en tu disco", SoloInforme = true };
            List<Foto> antes = Fotos();
            Foto ahora = TomarFoto(prog, cancel);
            // The check comes before GuardarFoto, so a cancelled, partial snapshot is never
            // stored.
            if (cancel != null && cancel()) { p.Explicacion = "Cancelado."; return p; }
            GuardarFoto(ahora);
            // la más antigua de entre hace 12 horas y hace 30 días; si no hay, la última que haya
            Foto previa = antes.Where(f => f.Fecha < DateTime.Now.AddHours(-12) && f.Fecha > DateTime.Now.AddDays(-30))
                               .OrderBy(f => f.Fecha).FirstOrDefault()
                          ?? antes.OrderByDescending(f => f.Fecha).FirstOrDefault();
            // The older snapshot is the oldest one taken between 12 hours and 30 days ago; if none
            // falls in that window, the newest stored one is used. The list was read before the
            // new snapshot was saved, so the new one is never compared with itself.
            if (previa == null)
            {
                p.Explicacion = "Es la primera vez que lo miro, así que he apuntado cómo está tu disco hoy. Vuelve a preguntármelo dentro de unos días (o deja activado el aviso automático en Ajustes) y te diré exactamente qué ha crecido y quién se está comiendo el espacio.";
                return p;
            }
            // Growth under 100 MB is ignored, and at most 12 folders are kept.
            List<KeyValuePair<string, long>> crec = Crecido(previa, ahora).Where(x => x.Value >= 100L * 1024 * 1024).Take(12).ToList();
            StringBuilder sb = new StringBuilder();
            // Rounded to whole days with a minimum of 1, so a comparison 10 hours apart reads "1
            // día".
            int dias = Math.Max(1, (int)Math.Round((ahora.Fecha - previa.Fecha).TotalDays));
            sb.Append("Comparo con el " + previa.Fecha.ToString("dd/MM") + " (hace " + dias + (dias == 1 ? " día" : " días") + "). ");
            foreach (KeyValuePair<string, long> l in ahora.Libre)
            {
                long libreAntes;
                if (!previa.Libre.TryGetValue(l.Key, out libreAntes)) continue;
                // Positive means less free space now; only changes of at least 1 GB either way are
                // mentioned, and drives absent from the older snapshot are skipped.
                long menos = libreAntes - l.Value;
                if (menos >= GB) sb.Append("El disco " + l.Key + " tiene " + Util.Tamano(menos) + " menos libres. ");
                else if (menos <= -GB) sb.Append("El disco " + l.Key + " tiene " + Util.Tamano(-menos) + " más libres. ");
            }
            if (crec.Count == 0)
                sb.Append("Ninguna carpeta ha crecido más de 100 MB: tu disco está tranquilo.");
            else
            {
                sb.Append("Lo que más ha crecido: " + string.Join(", ", crec.Take(3).Select(x => Bonito(x.Key) + " (+" + Util.Tamano(x.Value) + ")")) + ".");
                // The hint looks only at the largest folder, in lowercase, and the first matching
                // branch wins, so a cache folder under Pictures counts as cache.
                string mayor = crec[0].Key.ToLowerInvariant();
                if (mayor.Contains("\\temp") || mayor.Contains("cache") || mayor.Contains("\\google") || mayor.Contains("\\microsoft\\edge"))
                    sb.Append(" Son temporales o cachés: la limpieza rápida lo resuelve.");
                else if (mayor.EndsWith("\\downloads"))
                    sb.Append(" Son descargas: revisa los instaladores viejos o pídeme \"ordena Descargas\".");
                else if (mayor.EndsWith("\\pictures") || mayor.EndsWith("\\videos") || mayor.Contains("whatsapp"))
                    sb.Append(" Son fotos o vídeos: busca duplicados y fotos casi iguales.");
            }
            p.Explicacion = sb.ToString();
            p.Detalle.Add("CARPETAS QUE MÁS HAN CRECIDO DESDE EL " + previa.Fecha.ToString("dd/MM/yyyy HH:mm"));
            foreach (KeyValuePair<string, long> c in crec)
                p.Detalle.Add("+" + Util.Tamano(c.Value) + "  " + c.Key);
            return p;
        }

        // ---------------------------------------------------------------------
        //  QUÉ ARCHIVOS DE UNA CARPETA ESTÁN EN USO (y por qué)
        // ---------------------------------------------------------------------
        public static Dictionary<string, string> UsadosPorProgramas(string carpeta)
        {
            // Maps each file under carpeta to one reason it seems in use. Sources are checked in
            // order: shortcut targets, Run entries, UserAssist launches in the last 30 days, then
            // the folder's own files (partial downloads, very recent writes, locks). A path keeps
            // the first reason it gets.
            Dictionary<string, string> r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The trailing backslash keeps C:\Foo from matching files in C:\FooBar.
            string pref = carpeta.TrimEnd('\\') + "\\";
            Action<string, string> apuntar = delegate(string ruta, string por)
            {
                if (string.IsNullOrEmpty(ruta)) return;
                // Quotes and spaces are trimmed so quoted command paths compare equal to plain
                // ones.
                ruta = ruta.Trim().Trim('"');
                if (ruta.StartsWith(pref, StringComparison.OrdinalIgnoreCase) && !r.ContainsKey(ruta)) r[ruta] = por;
            };
            // accesos directos: escritorio, menú Inicio y barra de tareas
            List<string> sitios = new List<string>();
            // Desktop and Start menu for both the user and all users; a folder that can't be
            // resolved is skipped.
            foreach (Environment.SpecialFolder sf in new Environment.SpecialFolder[] {
                Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory,
                Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu })
            {
                try { sitios.Add(Environment.GetFolderPath(sf)); }
                catch { }
            }
            // Pinned taskbar shortcuts live in this folder under Roaming.
            sitios.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\TaskBar"));
            try
            {
                // Shortcuts are read through the WScript.Shell COM object using late binding; if
                // the ProgID isn't registered, this source is skipped.
                Type tipo = Type.GetTypeFromProgID("WScript.Shell");
                object shell = tipo != null ? Activator.CreateInstance(tipo) : null;
                if (shell != null)
                {
                    int n = 0;
                    foreach (string s in sitios.Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x)))
                        foreach (string lnk in Directory.EnumerateFiles(s, "*.lnk", SearchOption.AllDirectories))
                        {
                            // The break leaves only the inner loop, but n keeps rising, so after
                            // 1500 every further folder breaks at its first shortcut and no more
                            // are read.
                            if (++n > 1500) break;
                            try
                            {
                                // CreateShortcut opens the existing .lnk file, and its TargetPath
                                // gives the program it points to.
                                object acceso = tipo.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                                string objetivo = acceso.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, acceso, null) as string;
                                apuntar(objetivo, "tiene un acceso directo");
                            }
                            catch { }
                        }
                }
            }
            catch { }
            // lo que arranca con Windows
            foreach (RegistryKey raiz in new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    // Autostart commands from both the user and machine Run keys; a key that
                    // doesn't exist is skipped.
                    using (RegistryKey run = raiz.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                    {
                        if (run == null) continue;
                        foreach (string v in run.GetValueNames())
                        {
                            string cmd = run.GetValue(v) as string ?? "";
                            // Takes the command up to the first ".exe", with or without a leading
                            // quote: "\"C:\\P\\a.exe\" /min" and "C:\\P\\a.exe -s" both yield
                            // C:\P\a.exe.
                            Match m = Regex.Match(cmd, "^\\s*\"?([^\"]+?\\.exe)", RegexOptions.IgnoreCase);
                            if (m.Success) apuntar(m.Groups[1].Value, "arranca con Windows");
                        }
                    }
                }
                catch { }
            }
            // lo abierto en el último mes
            DateTime hace30 = DateTime.Now.AddDays(-30);
            // Only launches recorded after the 30-day cutoff count.
            foreach (KeyValuePair<string, DateTime> u in UsosRegistrados())
                if (u.Value > hace30) apuntar(u.Key, "lo has abierto hace poco desde aquí");
            // descargas a medias, recién modificados y abiertos
            try
            {
                // Only files directly inside carpeta are checked here, not subfolders.
                foreach (string f in Directory.GetFiles(carpeta))
                {
                    if (r.ContainsKey(f)) continue;
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    // Typical temporary extensions of in-progress browser and download tool files.
                    if (ext == ".crdownload" || ext == ".part" || ext == ".download" || ext == ".partial" || ext == ".tmp")
                    {
                        r[f] = "se está descargando";
                        continue;
                    }
                    try
                    {
                        // A write within the last 5 minutes is taken as current use.
                        if (File.GetLastWriteTime(f) > DateTime.Now.AddMinutes(-5)) { r[f] = "se acaba de modificar"; continue; }
                    }
                    catch { }
                    try
                    {
                        // Opening with no sharing fails with an IOException while another process
                        // holds the file open; other errors such as access denied are ignored and
                        // the file gets no reason.
                        using (new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                    }
                    catch (IOException) { r[f] = "está abierto"; }
                    catch { }
                }
            }
            catch { }
            return r;
        }
        /// <summary>
        /// Rotates ASCII letters by 13 and leaves everything else as it is, so applying it twice
        /// gives back the input; "Nop" becomes "Abc".
        /// </summary>
        static string Rot13(string s)
        {
            char[] c = s.ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                char x = c[i];
                if (x >= 'a' && x <= 'z') c[i] = (char)('a' + (x - 'a' + 13) % 26);
                else if (x >= 'A' && x <= 'Z') c[i] = (char)('A' + (x - 'A' + 13) % 26);
            }
            return new string(c);
        }
        // UserAssist: lo que abres desde el menú Inicio, el escritorio o la barra de tareas (nombres en ROT13)
        static Dictionary<string, DateTime> UsosRegistrados()
        {
            // Collects the last launch time for each path in the user's UserAssist keys. Value
            // names are ROT13 paths, and the data must be at least 68 bytes, so the 8 bytes at
            // offset 60 can be read as a UTC FILETIME. Keys with unusable data are skipped, and
            // for a path seen more than once the latest time is kept.
            Dictionary<string, DateTime> r = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey ua = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\UserAssist"))
                {
                    if (ua == null) return r;
                    foreach (string sub in ua.GetSubKeyNames())
                    {
                        using (RegistryKey cuenta = ua.OpenSubKey(sub + "\\Count"))
                        {
                            if (cuenta == null) continue;
                            foreach (string v in cuenta.GetValueNames())
                            {
                                byte[] datos = cuenta.GetValue(v) as byte[];
                                if (datos == null || datos.Length < 68) continue;
                                long ft = BitConverter.ToInt64(datos, 60);
                                // A zero or negative time means no recorded launch.
                                if (ft <= 0) continue;
                                DateTime cuando;
                                try { cuando = DateTime.FromFileTimeUtc(ft).ToLocalTime(); }
                                catch { continue; }
                                string ruta = Rot13(v);
                                // Names that begin with one of the Conocidas folder identifiers
                                // get that prefix replaced with the real folder path, so they can
                                // be compared with install folders.
                                foreach (KeyValuePair<string, Environment.SpecialFolder> k in Conocidas)
                                {
                                    if (ruta.StartsWith(k.Key, StringComparison.OrdinalIgnoreCase))
                                    {
                                        ruta = Environment.GetFolderPath(k.Value) + ruta.Substring(k.Key.Length);
                                        break;
                                    }
                                }
                                // Names without a backslash aren't file paths and are dropped.
                                if (!ruta.Contains("\\")) continue;
                                DateTime ya;
                                if (!r.TryGetValue(ruta, out ya) || cuando > ya) r[ruta] = cuando;
                            }
                        }
                    }
                }
            }
            catch { }
            return r;
        }
        // Prefetch: última ejecución de cada .exe (solo se puede leer como administrador)
        static Dictionary<string, DateTime> UsosPrefetch()
        {
            // Maps each executable name in Prefetch to the newest write time among its .pf files,
            // read as the last run. Without the right to list the folder, the map stays empty, and
            // ProgramasSinUsar uses that to add its administrator hint.
            Dictionary<string, DateTime> r = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
                foreach (FileInfo f in new DirectoryInfo(dir).GetFiles("*.pf"))
                {
                    // The name runs up to the last hyphen, so "APP.EXE-1A2B3C4D.pf" gives
                    // "APP.EXE"; several files for the same executable merge into the newest time.
                    int guion = f.Name.LastIndexOf('-');
                    if (guion <= 0) continue;
                    string exe = f.Name.Substring(0, guion);
                    DateTime ya;
                    if (!r.TryGetValue(exe, out ya) || f.LastWriteTime > ya) r[exe] = f.LastWriteTime;
                }
            }
            catch { }
            return r;
        }

        // ---------------------------------------------------------------------
        //  PROGRAMAS QUE NO USAS
        // ---------------------------------------------------------------------
        static List<ProgInst> Instalados()
        {
            // Reads the Uninstall keys from the 64-bit and 32-bit machine views and the user hive,
            // keeping only programs with a name, an uninstall command and an existing, non-root
            // install folder.
            List<ProgInst> r = new List<ProgInst>();
            HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<RegistryKey> bases = new List<RegistryKey>();
            try { bases.Add(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)); }
            catch { }
            try { bases.Add(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)); }
            catch { }
            try { bases.Add(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default)); }
            catch { }
            foreach (RegistryKey raiz in bases)
            {
                // Each base key is disposed once its Uninstall key has been read.
                using (raiz)
                using (RegistryKey desinst = raiz.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
                {
                    if (desinst == null) continue;
                    foreach (string sub in desinst.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey k = desinst.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                string nombre = (k.GetValue("DisplayName") as string ?? "").Trim();
                                if (nombre == "" || k.GetValue("UninstallString") == null) continue;
                                // System components and entries with a parent key (updates
                                // belonging to another product) are left out.
                                if (Convert.ToInt32(k.GetValue("SystemComponent") ?? 0) == 1 || k.GetValue("ParentKeyName") != null) continue;
                                string nl = nombre.ToLowerInvariant();
                                // Names containing any entry of NoTocar, matched in lowercase, are
                                // never proposed.
                                if (NoTocar.Any(x => nl.Contains(x))) continue;
                                // The same name seen in the 64-bit and 32-bit views is kept once,
                                // first view first.
                                if (!vistos.Add(nombre)) continue;
                                string carpeta = (k.GetValue("InstallLocation") as string ?? "").Trim().Trim('"');
                                if (carpeta == "")
                                {
                                    // sin carpeta de instalación: la saco del icono
                                    string icono = (k.GetValue("DisplayIcon") as string ?? "").Trim();
                                    // Without InstallLocation, the folder comes from the icon
                                    // path: "\"C:\\P\\app.exe\",0" loses ",0" and its quotes,
                                    // giving C:\P. A comma at index 2 or lower is not taken as an
                                    // icon index.
                                    int coma = icono.LastIndexOf(',');
                                    if (coma > 2) icono = icono.Substring(0, coma);
                                    icono = icono.Trim('"');
                                    if (icono.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) carpeta = Path.GetDirectoryName(icono) ?? "";
                                }
                                if (carpeta == "" || !Directory.Exists(carpeta) || Util.EsRaizDeUnidad(carpeta)) continue;
                                ProgInst pi = new ProgInst { Nombre = nombre, Carpeta = carpeta.TrimEnd('\\') };
                                // EstimatedSize is in kilobytes; when it is missing the size is 0
                                // and is filled in later by measuring the folder.
                                pi.Bytes = Convert.ToInt64(k.GetValue("EstimatedSize") ?? 0) * 1024;
                                string fecha = k.GetValue("InstallDate") as string ?? "";
                                DateTime inst;
                                // InstallDate is expected as yyyyMMdd; otherwise the folder's
                                // creation time is used, and if that fails too, the current time,
                                // which makes the program count as recent.
                                if (!DateTime.TryParseExact(fecha, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out inst))
                                {
                                    try { inst = Directory.GetCreationTime(carpeta); }
                                    catch { inst = DateTime.Now; }
                                }
                                pi.Instalado = inst;
                                r.Add(pi);
                            }
                        }
                        catch { }
                    }
                }
            }
            return r;
        }
        /// <summary>
        /// Report-only list of programs installed more than 120 days ago with no launch recorded
        /// after that cutoff, either by UserAssist under their folder or by Prefetch for their
        /// top-level executables. It shows the 25 largest.
        /// </summary>
        public static Propuesta ProgramasSinUsar(IProgress<string> prog, Func<bool> cancel)
        {
            Propuesta p = new Propuesta { Titulo = "Programas que no usas", SoloInforme = true };
            if (prog != null) prog.Report("Mirando qué programas tienes y cuándo los abriste...");
            Dictionary<string, DateTime> usos = UsosRegistrados();
            Dictionary<string, DateTime> prefetch = UsosPrefetch();
            List<ProgInst> instalados = Instalados();
            List<ProgInst> sinUsar = new List<ProgInst>();
            DateTime limite = DateTime.Now.AddDays(-120);
            foreach (ProgInst pi in instalados)
            {
                if (cancel != null && cancel()) break;
                // Programs installed in the last 120 days are skipped entirely.
                if (pi.Instalado > limite) continue;   // instalado hace poco: aún no cuenta
                // MinValue stands for "no recorded use" and is printed that way in the details.
                DateTime ultimo = DateTime.MinValue;
                string pref = pi.Carpeta + "\\";
                foreach (KeyValuePair<string, DateTime> u in usos)
                    if (u.Key.StartsWith(pref, StringComparison.OrdinalIgnoreCase) && u.Value > ultimo) ultimo = u.Value;
                if (prefetch.Count > 0)
                {
                    try
                    {
                        // Only up to 40 executables at the top of the folder are checked against
                        // Prefetch, by file name alone.
                        foreach (string exe in Directory.EnumerateFiles(pi.Carpeta, "*.exe", SearchOption.TopDirectoryOnly).Take(40))
                        {
                            DateTime cuando;
                            if (prefetch.TryGetValue(Path.GetFileName(exe), out cuando) && cuando > ultimo) ultimo = cuando;
                        }
                    }
                    catch { }
                }
                if (ultimo > limite) continue;
                pi.Uso = ultimo;
                if (pi.Bytes <= 0)
                {
                    // Measured only for programs that actually end up on the list, since walking a
                    // folder is slow.
                    try { pi.Bytes = Util.TamanoCarpeta(pi.Carpeta); }
                    catch { }
                }
                sinUsar.Add(pi);
            }
            if (sinUsar.Count == 0)
            {
                p.Explicacion = "No veo programas abandonados: todos los que tienes instalados los has abierto en los últimos 4 meses o son recientes.";
                return p;
            }
            // The largest 25 are kept, and the total covers only those.
            sinUsar = sinUsar.OrderByDescending(x => x.Bytes).Take(25).ToList();
            long total = sinUsar.Sum(x => x.Bytes);
            p.Bytes = total;
            p.Explicacion = "Tienes " + sinUsar.Count + " programas que no has abierto en más de 4 meses y ocupan unos " + Util.Tamano(total) + ". Los más pesados: "
                          + string.Join(", ", sinUsar.Take(3).Select(x => x.Nombre + " (" + Util.Tamano(x.Bytes) + ")"))
                          + ". Si alguno no lo necesitas, desinstálalo con el botón de abajo. Ojo: Windows solo apunta lo que abres tú (menú Inicio, escritorio, barra de tareas); lo que funciona solo, como antivirus, impresoras o sincronizadores, puede salir aquí aunque se use: si no sabes qué es, déjalo."
                          + (prefetch.Count == 0 ? " Abriendo EllaNex como administrador la lista es más precisa." : "");
            foreach (ProgInst pi in sinUsar)
                p.Detalle.Add(Util.Tamano(pi.Bytes) + "  " + pi.Nombre + "  ·  " + (pi.Uso == DateTime.MinValue ? "sin uso registrado" : "último uso " + pi.Uso.ToString("dd/MM/yyyy")) + "  ·  " + pi.Carpeta);
            return p;
        }

        /// <summary>
        /// Extensions treated as photos, compared without regard to case.
        /// </summary>
        static readonly HashSet<string> ExtFoto = new HashSet<string>(new string[] {
            ".jpg", ".jpeg", ".png", ".heic", ".webp", ".bmp", ".tif", ".tiff" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Folder names that TomarFoto never measures, compared without regard to case.
        /// </summary>
        static readonly string[] NoMedir = new string[] {
            "$Recycle.Bin", "$RECYCLE.BIN", "System Volume Information", "EllaNexCuarentena", "Config.Msi", "Recovery" };

        // Carpetas conocidas con las que UserAssist empieza las rutas
        static readonly Dictionary<string, Environment.SpecialFolder> Conocidas = new Dictionary<string, Environment.SpecialFolder>(StringComparer.OrdinalIgnoreCase)
        {
            { "{6D809377-6AF0-444B-8957-A3773F02200E}", Environment.SpecialFolder.ProgramFiles },
            { "{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}", Environment.SpecialFolder.ProgramFilesX86 },
            { "{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}", Environment.SpecialFolder.System },
            { "{D65231B0-B2F1-4857-A4CE-A8E7C6EA7D27}", Environment.SpecialFolder.SystemX86 },
            { "{F38BF404-1D43-42F2-9305-67DE0B28FC23}", Environment.SpecialFolder.Windows },
            { "{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}", Environment.SpecialFolder.LocalApplicationData },
            { "{3EB685DB-65F9-4CF6-A03A-E3EF65729F3D}", Environment.SpecialFolder.ApplicationData }
        };

        // Programas que nunca se proponen aunque no se abran
        static readonly string[] NoTocar = new string[] {
            "update", "redistributable", "runtime", "driver", "controlador", "sdk", ".net", "visual c++", "windows",
            "nvidia", "intel", "amd ", "realtek", "microsoft edge", "webview", "defender", "antivirus", "security",
            "seguridad", "bonjour", "java", "directx", "vulkan", "ellanex", "onedrive", "teams machine" };

        /// <summary>
        /// One snapshot in time, as stored in the growth file.
        /// </summary>
        public class Foto
        {
            public DateTime Fecha;
            /// <summary>
            /// Folder size in bytes, keyed by full path.
            /// </summary>
            public Dictionary<string, long> Carpetas = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Free bytes, keyed by drive root without the backslash, e.g. "C:".
            /// </summary>
            public Dictionary<string, long> Libre = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An installed program as read from the Uninstall keys, plus its last use once
        /// ProgramasSinUsar works it out.
        /// </summary>
        class ProgInst
        {
            public string Nombre;
            public string Carpeta;
            /// <summary>
            /// Comes from EstimatedSize * 1024 or, if that is 0, from measuring the folder.
            /// </summary>
            public long Bytes;
            public DateTime Instalado;
            /// <summary>
            /// Last use found by ProgramasSinUsar; MinValue when none was recorded.
            /// </summary>
            public DateTime Uso;
        }
    }
}
