/*
 * Builds a plain-text report of the machine and shows its drives as cards that refresh on their
 * own. The report covers the system name and build, the processor, memory, uptime, drives, startup
 * entries and the processes using the most memory. Each part of the report sits in its own try
 * block, so a part that fails is left out and the rest still print. LecturaDiscos reads the fixed
 * and removable drives and keeps the first free-space reading for each root in a static
 * dictionary. PanelDiscos polls it every two seconds and keeps one Tarjeta per root, and each card
 * eases its bar toward the new usage on its own 30 ms timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Win32 = Microsoft.Win32;

namespace EllaNex
{
    public static class Diagnostico
    {
        // Lee del registro qué sistema y compilación tiene el equipo; desde la compilación
        // 22000 es Windows 11 aunque el registro siga diciendo Windows 10.
        public static string Windows()
        {
            const string nt = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            var producto = Reg(nt, "ProductName");
            var version = Reg(nt, "DisplayVersion");
            var build = Reg(nt, "CurrentBuild");
            int n;
            // For example, a build of "22631" parses to a number of at least 22000, so "Windows 10
            // Pro" becomes "Windows 11 Pro". A build that is empty or not numeric leaves the name
            // unchanged.
            if (int.TryParse(build, out n) && n >= 22000)
            {
                producto = producto.Replace("Windows 10", "Windows 11");
            }
            return (producto + " " + version + " (compilación " + build + ")").Trim();
        }

        // Los arranques de programas del equipo (las claves Run del registro y la carpeta
        // de inicio).
        public static List<string> ProgramasDeInicio()
        {
            var lista = new List<string>();
            // Both hives are searched, each under its native Run path and its WOW6432Node path,
            // which makes four keys in all.
            foreach (var raiz in new[] { Win32.Registry.CurrentUser, Win32.Registry.LocalMachine })
            {
                foreach (var ruta in new[]
                {
                    @"Software\Microsoft\Windows\CurrentVersion\Run",
                    @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"
                })
                {
                    try
                    {
                        // OpenSubKey gives null when the key does not exist, which is why k is
                        // checked before use.
                        using (var k = raiz.OpenSubKey(ruta))
                        {
                            if (k != null)
                            {
                                foreach (var n in k.GetValueNames())
                                {
                                    // The empty name is the key's default value, which is not a
                                    // startup entry.
                                    if (n != "") lista.Add(n);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            foreach (var carpeta in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)
            })
            {
                try
                {
                    if (!Directory.Exists(carpeta)) continue;
                    foreach (var f in Directory.GetFiles(carpeta))
                    {
                        // A shortcut such as "App.lnk" is listed as "App", matching how entries
                        // from the registry appear.
                        if (!f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase))
                            lista.Add(Path.GetFileNameWithoutExtension(f));
                    }
                }
                catch { }
            }
            // An entry found in both a Run key and a startup folder is listed once, in the casing
            // of its first occurrence.
            return lista.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX m);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        class MEMORYSTATUSEX
        {
            /// <summary>
            /// The native call reads this length, so it has to hold the size of the whole class.
            /// The fields must also keep this order, because the layout is sequential.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
            public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        /// <summary>
        /// This gives milliseconds since the machine started. Because it is 64-bit, it does not
        /// wrap around after about 49.7 days.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern ulong GetTickCount64();

        /// <summary>
        /// Reads a value only from HKEY_LOCAL_MACHINE. It returns "" when the key or value is
        /// missing or the read throws, so callers test the result against "".
        /// </summary>
        static string Reg(string clave, string valor)
        {
            try
            {
                using (var k = Win32.Registry.LocalMachine.OpenSubKey(clave))
                {
                    var v = k == null ? null : k.GetValue(valor);
                    return v == null ? "" : v.ToString().Trim();
                }
            }
            catch { return ""; }
        }

        // Un resumen del equipo: el sistema, el procesador, la memoria, los discos y qué
        // corre.
        public static string Informe()
        {
            var b = new StringBuilder();
            b.AppendLine("Sistema: " + Windows());
            // Only the first processor key is read. If its name is empty, the processor line is
            // left out.
            var cpu = Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
            if (cpu != "") b.AppendLine("Procesador: " + cpu + " (" + Environment.ProcessorCount + " hilos)");
            try
            {
                var m = new MEMORYSTATUSEX();
                if (GlobalMemoryStatusEx(m))
                    b.AppendLine("Memoria RAM: " + Util.Tamano((long)m.ullTotalPhys) + " en total, "
                        + Util.Tamano((long)m.ullAvailPhys) + " libres (" + m.dwMemoryLoad + " % en uso)");
            }
            catch { }
            try
            {
                // For example, 200,000,000 ms is 2.31 days and prints "2 días y 7 h". An uptime
                // under one day prints hours only.
                var encendido = TimeSpan.FromMilliseconds(GetTickCount64());
                b.AppendLine("Encendido sin reiniciar desde hace: " + (encendido.TotalDays >= 1 ? (int)encendido.TotalDays + " días y " : "")
                    + encendido.Hours + " h");
            }
            catch { }
            try
            {
                // The percentage uses whole numbers: with 33.5 GB free of 100 GB, 100 - 33 gives
                // 67 %. Math.Max(1, ...) prevents a division by zero on a drive that reports zero
                // size.
                foreach (var d in Util.Unidades())
                    b.AppendLine("Disco " + d.Name.TrimEnd('\\') + (string.IsNullOrEmpty(d.VolumeLabel) ? "" : " (" + d.VolumeLabel + ")")
                        + ": " + Util.Tamano(d.AvailableFreeSpace) + " libres de " + Util.Tamano(d.TotalSize)
                        + " (" + (100 - d.AvailableFreeSpace * 100 / Math.Max(1, d.TotalSize)) + " % lleno), formato " + d.DriveFormat);
            }
            catch { }
            var inicio = ProgramasDeInicio();
            // The count covers every entry found, but at most the first 30 names are joined.
            b.AppendLine("Programas que se abren solos al encender (" + inicio.Count + "): "
                + (inicio.Count == 0 ? "ninguno" : string.Join(", ", inicio.Take(30))));
            try
            {
                // Los que más memoria usan ahora, sumando los procesos del mismo programa.
                var procesos = Process.GetProcesses();
                // Processes are grouped by name. If reading WorkingSet64 throws for one process,
                // that process adds 0 and the rest of its group still counts. A group with more
                // than one process is marked "(xN)".
                var top = procesos.GroupBy(p => p.ProcessName)
                    .Select(g => { long m = 0; foreach (var p in g) { try { m += p.WorkingSet64; } catch { } }
                        return new { Nombre = g.Key, Mem = m, N = g.Count() }; })
                    .OrderByDescending(x => x.Mem).Take(10);
                b.AppendLine("Procesos abiertos: " + procesos.Length + ". Los que más memoria usan ahora:");
                foreach (var x in top) b.AppendLine("  " + x.Nombre + (x.N > 1 ? " (x" + x.N + ")" : "") + ": " + Util.Tamano(x.Mem));
            }
            catch { }
            return b.ToString();
        }
    }

    // Los discos del equipo y cuánto espacio queda libre en cada uno.
    public static class LecturaDiscos
    {
        /// <summary>
        /// One reading of a drive. Raiz is the key that Ganado and PanelDiscos use to match
        /// readings to the same drive.
        /// </summary>
        public class Disco
        {
            public string Raiz;     // "C:\\"
            public string Nombre;   // "C:  SYSTEM"
            public long Libre, Total;
            public bool Extraible;
        }

        public static List<Disco> Leer()
        {
            var lista = new List<Disco>();
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // A positive TotalSize matters later, because Tarjeta.Poner divides by Total.
                    if ((d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) || !d.IsReady || d.TotalSize <= 0) continue;
                    string etiqueta = "";
                    // If the label cannot be read, the drive is still listed without a label. Any
                    // other error drops that drive only.
                    try { etiqueta = d.VolumeLabel; } catch { }
                    lista.Add(new Disco
                    {
                        Raiz = d.Name,
                        Nombre = d.Name.TrimEnd('\\') + (string.IsNullOrEmpty(etiqueta) ? "" : "  " + etiqueta),
                        Libre = d.AvailableFreeSpace,
                        Total = d.TotalSize,
                        Extraible = d.DriveType == DriveType.Removable
                    });
                }
                catch { }
            }
            return lista;
        }

        // Espacio liberado en cada disco: lo que creció el espacio libre desde la primera
        // vez que se consultó ese disco.
        static readonly Dictionary<string, long> alAbrir = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        public static long Ganado(Disco d)
        {
            lock (alAbrir)
            {
                long antes;
                // The first call for a root stores its free space as the baseline and returns 0.
                // Later calls return the difference, which is negative if space shrank: a 50 GB
                // baseline and 52 GB free now gives 2 GB.
                if (!alAbrir.TryGetValue(d.Raiz, out antes)) { alAbrir[d.Raiz] = d.Libre; return 0; }
                return d.Libre - antes;
            }
        }
    }

    // Los discos como tarjetas: lo libre, lo ocupado (la barra) y, si el disco ha ganado
    // al menos 10 MB de espacio libre, un "+ liberados".
    // Una tarjeta por disco, vivas: la barra viaja hasta el nuevo valor y los números
    // se actualizan solos.
    public class PanelDiscos : FlowLayoutPanel
    {
        class Tarjeta : Panel
        {
            readonly bool compacto;
            readonly Label nombre, libre, ganado;
            readonly BarraDisco barra;
            readonly Timer anim = new Timer { Interval = 30 };
            /// <summary>
            /// A value of -1 means the card has no reading yet, so the first Poner sets the bar
            /// directly instead of animating it.
            /// </summary>
            double objetivo = -1;
            public Tarjeta(int ancho, bool compacto)
            {
                this.compacto = compacto;
                if (compacto)
                {
                    // Compacto: la letra del disco y "X libres" en una línea, con su
                    // barrita debajo.
                    Width = ancho; Height = Estilo.S(38);
                    Margin = new Padding(0, 0, 0, Estilo.S(4));
                    BackColor = Estilo.Lateral;
                    nombre = new Label { AutoSize = false, Location = new Point(0, 0), Size = new Size(ancho / 2, Estilo.S(18)),
                        Font = Estilo.F(8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(214, 224, 240) };
                    libre = new Label { AutoSize = false, Location = new Point(ancho / 2, 0), Size = new Size(ancho / 2, Estilo.S(18)),
                        Font = Estilo.F(8f, FontStyle.Regular), ForeColor = Color.FromArgb(150, 168, 196), TextAlign = ContentAlignment.TopRight };
                    barra = new BarraDisco { Location = new Point(0, Estilo.S(20)), Width = ancho, Height = Estilo.S(7), Fondo = Color.FromArgb(30, 56, 100) };
                    // In compact mode this label is created hidden, so that the shared code below
                    // can add it to Controls and set it like the others.
                    ganado = new Label { Visible = false };
                }
                else
                {
                    // The width is capped, and the right-hand labels are placed from that capped
                    // Width. They end S(18) from the right edge, matching the bar's left inset.
                    Width = Math.Min(ancho, Estilo.S(760)); Height = Estilo.S(86);
                    BackColor = Estilo.Tarjeta;
                    Margin = new Padding(0, 0, 0, Estilo.S(12));
                    nombre = new Label { Font = Estilo.F(12f, FontStyle.Bold), ForeColor = Estilo.Texto, Location = new Point(Estilo.S(18), Estilo.S(12)), AutoSize = true };
                    libre = new Label { Font = Estilo.F(10f, FontStyle.Regular), AutoSize = false, Width = Estilo.S(300), Height = Estilo.S(22),
                        TextAlign = ContentAlignment.MiddleRight, Location = new Point(Width - Estilo.S(318), Estilo.S(13)) };
                    ganado = new Label { Font = Estilo.F(9f, FontStyle.Bold), ForeColor = Estilo.Verde, AutoSize = false, Width = Estilo.S(300), Height = Estilo.S(18),
                        TextAlign = ContentAlignment.MiddleRight, Location = new Point(Width - Estilo.S(318), Estilo.S(62)) };
                    barra = new BarraDisco { Location = new Point(Estilo.S(18), Estilo.S(46)), Width = Width - Estilo.S(36) };
                }
                Controls.Add(nombre); Controls.Add(libre); Controls.Add(barra); Controls.Add(ganado);
                anim.Tick += delegate
                {
                    // Each tick moves the bar 20 % of the remaining distance, then snaps it once
                    // within 0.0015. Going from 0.50 to 0.60 takes about 19 ticks, roughly 570 ms.
                    double paso = objetivo - barra.Uso;
                    if (Math.Abs(paso) < 0.0015) { barra.Uso = objetivo; anim.Stop(); }
                    else barra.Uso += paso * 0.2;
                    barra.Invalidate();
                };
            }
            public void Poner(LecturaDiscos.Disco d)
            {
                // This is the used fraction, from 0 to 1. It relies on Leer having kept only
                // drives with a positive Total.
                double uso = 1.0 - (double)d.Libre / d.Total;
                nombre.Text = compacto ? d.Raiz.TrimEnd('\\') : d.Nombre + (d.Extraible ? "  (USB)" : "");
                libre.Text = compacto ? Util.Tamano(d.Libre) + " libres" : Util.Tamano(d.Libre) + " libres de " + Util.Tamano(d.Total);
                // Free space is shown in red once more than 92 % of the drive is used.
                if (!compacto) libre.ForeColor = uso > 0.92 ? Estilo.Rojo : Estilo.TextoSuave;
                // Ganado is called in both modes, so the baseline is recorded even when the card
                // does not show the gain.
                long g = LecturaDiscos.Ganado(d);
                if (!compacto)
                {
                    // 10 MB is 10,485,760 bytes. A smaller gain, or a loss, leaves the text empty.
                    ganado.Text = g >= 10L * 1024 * 1024 ? "+" + Util.Tamano(g) + " liberados desde que abriste EllaNex" : "";
                    ganado.ForeColor = Estilo.Verde;
                }
                if (objetivo < 0) { objetivo = uso; barra.Uso = uso; barra.Invalidate(); }
                else if (Math.Abs(uso - objetivo) > 0.00001) { objetivo = uso; anim.Start(); }
            }
            protected override void Dispose(bool disposing)
            {
                // Stopping the timer first keeps Tick from touching the bar after the card is
                // gone.
                if (disposing) { anim.Stop(); anim.Dispose(); }
                base.Dispose(disposing);
            }
        }

        readonly int ancho;
        readonly bool compacto;
        readonly Timer reloj = new Timer { Interval = 2000 };
        /// <summary>
        /// The keys compare without regard to case, the same way Ganado's dictionary does.
        /// </summary>
        readonly Dictionary<string, Tarjeta> tarjetas = new Dictionary<string, Tarjeta>(StringComparer.OrdinalIgnoreCase);
        public PanelDiscos(int ancho, bool compacto)
        {
            this.ancho = ancho; this.compacto = compacto;
            FlowDirection = FlowDirection.TopDown; WrapContents = false;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Margin = new Padding(0); Padding = new Padding(0);
            BackColor = Color.Transparent;
            // Called once here so the cards exist before the first two-second tick.
            Actualizar();
            reloj.Tick += delegate { Actualizar(); };
            reloj.Start();
        }
        public void Actualizar()
        {
            List<LecturaDiscos.Disco> datos;
            // If reading fails, the cards keep their last values until the next tick.
            try { datos = LecturaDiscos.Leer(); } catch { return; }
            // En modo compacto, solo los discos fijos: los tres más llenos, ordenados por
            // su letra.
            if (compacto) datos = datos.Where(d => !d.Extraible).OrderByDescending(d => 1.0 - (double)d.Libre / d.Total).Take(3).OrderBy(d => d.Raiz).ToList();
            bool cambiado = false;
            SuspendLayout();
            // Quita las tarjetas de los discos que ya no están.
            foreach (var raiz in tarjetas.Keys.ToList())
                if (!datos.Any(d => d.Raiz.Equals(raiz, StringComparison.OrdinalIgnoreCase)))
                {
                    Controls.Remove(tarjetas[raiz]); tarjetas[raiz].Dispose(); tarjetas.Remove(raiz); cambiado = true;
                }
            foreach (var d in datos)
            {
                Tarjeta t;
                // A new card is appended to the end of Controls, so a drive that appears later
                // shows last, whatever its letter.
                if (!tarjetas.TryGetValue(d.Raiz, out t)) { t = new Tarjeta(ancho, compacto); tarjetas[d.Raiz] = t; Controls.Add(t); cambiado = true; }
                t.Poner(d);
            }
            // The panel is laid out again only when cards were added or removed. Text and bar
            // updates do not change its size.
            ResumeLayout(cambiado);
        }
        protected override void Dispose(bool disposing)
        {
            // Stopping the timer prevents another Actualizar after disposal. The cards are
            // disposed along with the panel's child controls by the base Dispose.
            if (disposing) { reloj.Stop(); reloj.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
