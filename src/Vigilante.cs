using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EllaNex
{
    // El centinela: el que mira por ti cuando tú no estás.
    //
    // QUÉ HACE
    //   - Por la tarde, una vez al día: mide la basura, compara con las fotos de disco
    //     y mira si hay versión nueva.
    //   - Si hay algo que decir (disco casi lleno, basura para recoger, un disco que
    //     ha perdido mucho sitio, una versión nueva), deja UN aviso en el panel de
    //     notificaciones y se cierra. El aviso es donde está EllaNex: si el usuario
    //     hace clic, se abre.
    //   - Si estaba todo bien, no hace nada y nadie se entera.
    //
    // POR QUÉ UN INTERRUPTOR CON MUTEX
    //   Si el usuario lo abre a mano a las diez de la noche mientras corre la tarea de
    //   las 19:30, no pueden ponerse EN MARCHA DOS A LA VEZ. La comprobación más tonta
    //   del mundo —abrir un fichero y escribir en él— es exactamente la que se viene
    //   abajo cuando dos procesos la hacen a la vez y los dos ganan. El Mutex no: el
    //   primero se lo queda, y el segundo se da cuenta y sale.
    public static class Vigilante
    {
        const string NombreTarea = "EllaNex - aviso diario";
        const string ValorRun = "EllaNex aviso";

        // --- instalar / desinstalar la puesta en marcha ----------------------------
        //
        // DOS VÍAS, A PROPÓSITO: la tarea programada (que da la hora a la que se mira)
        // y el Registro (que lo lanza al iniciar sesión). Si una falla, manda la otra.

        static void Cmd(string exe, string args)
        {
            try
            {
                // Waiting is capped at 15 seconds so a stuck schtasks cannot hold up the caller;
                // any failure is swallowed and the Run key route still stands.
                using (var p = Process.Start(new ProcessStartInfo(exe, args)
                {
                    CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden
                }))
                    p.WaitForExit(15000);
            }
            catch { }
        }

        public static void Asegurar(string exe)
        {
            // When the setting is off or the program is no longer at that path, both launch routes
            // are removed instead of left pointing at nothing.
            if (!Ajustes.Instancia.Vigilante || !File.Exists(exe))
            {
                Quitar();
                return;
            }

            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    k.SetValue(ValorRun, "\"" + exe + "\" /revisar arranque");
            }
            catch { }

            // 19:30 todos los días.
            //
            // Ojo con las comillas: el programa se llama tal cual, con sus espacios.
            Cmd("schtasks.exe", "/Create /F /SC DAILY /ST 19:30 /TN \"" + NombreTarea +
                "\" /TR \"\\\"" + exe + "\\\" /revisar\"");
        }

        public static void Quitar()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    if (k != null && k.GetValue(ValorRun) != null) k.DeleteValue(ValorRun, false);
            }
            catch { }
            // /F deletes without asking, so the call never waits on a prompt with no window to
            // show it in.
            Cmd("schtasks.exe", "/Delete /F /TN \"" + NombreTarea + "\"");
        }

        // --- memoria del vigilante: cuándo miró y cuándo avisó --------------------

        static string RutaEstado { get { return Path.Combine(Util.CarpetaDatos, "vigilante.txt"); } }

        static DateTime Leer(string clave)
        {
            try
            {
                if (File.Exists(RutaEstado))
                    foreach (string l in File.ReadAllLines(RutaEstado))
                        if (l.StartsWith(clave + "="))
                        {
                            long ticks;
                            // A line that does not parse is skipped and the search goes on; a
                            // missing file or key gives DateTime.MinValue, which reads as "never".
                            if (long.TryParse(l.Substring(clave.Length + 1), out ticks)) return new DateTime(ticks);
                        }
            }
            catch { }
            return DateTime.MinValue;
        }
        static void Escribir(string clave, DateTime v)
        {
            try
            {
                // The key's old lines are dropped and one new line goes at the end, so each key
                // appears at most once and other keys keep their values.
                var lineas = !File.Exists(RutaEstado) ? new List<string>() : File.ReadAllLines(RutaEstado)
                    .Where(x => !x.StartsWith(clave + "=")).ToList();
                lineas.Add(clave + "=" + v.Ticks);
                File.WriteAllLines(RutaEstado, lineas);
            }
            catch { }
        }

        // ---- LA VUELTA ---------------------------------------------------------

        public static void Revisar(bool alArrancar)
        {
            bool libre;
            // El interruptor: quien lo coge es el que manda; el resto se va.
            using (var turno = new Mutex(true, @"EllaNex-revisar", out libre))
            {
                // A second instance that finds the mutex already held leaves at once; so does any
                // run while the watcher setting is off, even if the scheduled task still exists.
                if (!libre || !Ajustes.Instancia.Vigilante) return;

                // ¿Ya miramos hoy? (Una comprobación por día, no por si acaso.)
                if (Leer("ultima") > DateTime.Now.AddHours(-20)) return;

                // Al arrancar, la vuelta espera: al arrancar el equipo lo primero que
                // quiere el usuario es que funcione, no que reparta memoria por él.
                if (alArrancar) Thread.Sleep(TimeSpan.FromMinutes(4));

                // Y que se note lo menos posible si el usuario está trabajando.
                try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }

                // The stamp is written before any measuring, so a run that fails or crashes later
                // still counts as today's check and the next attempt waits about 20 hours.
                Escribir("ultima", DateTime.Now);

                // ---- lo que hay que decir ----
                string aviso = null;
                bool urgente = false;

                // 1. Disco casi lleno: es el único que no puede esperar, porque un disco
                //    al 99% es el principio de todo lo malo que le pasa a un PC.
                DriveInfo sis = Util.Unidades().FirstOrDefault(u =>
                    u.RootDirectory.FullName.TrimEnd('\\').Equals(Util.SistemaUnidad.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
                long recuperable = 0;
                try { recuperable = Motor.LimpiezaRapida(null).Bytes; } catch { }

                var fotos = Extras.Fotos();
                Extras.Foto ahora = null;
                try { ahora = Extras.TomarFoto(null, null); } catch { }

                // Both thresholds are checked: under 8 GB free, or under 8% of the disk free. On a
                // 2 TB disk 8% is about 160 GB, so the percentage rule fires first; on a 64 GB
                // disk, 8 GB is 12.5% and the fixed limit fires first.
                if (sis != null && (sis.AvailableFreeSpace < 8L << 30 || (double)sis.AvailableFreeSpace / sis.TotalSize < 0.08))
                {
                    urgente = true;
                    aviso = "Tu disco " + Util.SistemaUnidad.TrimEnd('\\') + " se está quedando sin sitio: quedan " +
                            Util.Tamano(sis.AvailableFreeSpace) + "." + (recuperable > 200L << 20
                            ? " Puedo liberar " + Util.Tamano(recuperable) + " ahora mismo, sin tocar tus archivos."
                            : " Ábreme y te digo qué lo está llenando.");
                }
                else if (recuperable >= 2L << 30)
                {
                    aviso = "Se han acumulado " + Util.Tamano(recuperable) + " de basura (temporales, cachés y papelera)." +
                            " Ábreme y la quito en un clic.";
                }
                else
                {
                    // 2. ¿Qué ha cambiado desde la semana pasada? "Estás a 60" no dice
                    //    nada; que el disco ha perdido 9 GB en tres días, sí.
                    if (ahora != null && fotos.Count > 0)
                    {
                        // The oldest photo that is still under seven days old is the baseline, so
                        // the loss is measured over up to a week, not since the most recent photo.
                        var vieja = fotos.Where(f => f.Fecha > DateTime.Now.AddDays(-7))
                            .OrderBy(f => f.Fecha).FirstOrDefault();
                        long lv, ln;
                        // A drop of at least 5 GB in free space on the system drive is needed; for
                        // example 40 GB free then and 33 GB now gives a 7 GB loss and a notice.
                        if (vieja != null && vieja.Libre.TryGetValue(Util.SistemaUnidad.TrimEnd('\\'), out lv)
                            && ahora.Libre.TryGetValue(Util.SistemaUnidad.TrimEnd('\\'), out ln) && lv - ln >= 5L << 30)
                        {
                            var crecidas = Extras.Crecido(vieja, ahora);
                            var f0 = crecidas.FirstOrDefault();
                            // When nothing grew, f0 is the default pair with a null key, so the
                            // sentence about the biggest growth is left out.
                            aviso = "Tu disco " + Util.SistemaUnidad.TrimEnd('\\') + " ha perdido " + Util.Tamano(lv - ln) +
                                    " desde el " + vieja.Fecha.ToString("dd/MM") + "." +
                                    (f0.Key != null ? " Lo que más ha crecido: " + Extras.Bonito(f0.Key) + " (+" + Util.Tamano(f0.Value) + ")." : "");
                        }
                    }

                }

                // La foto de hoy se guarda SIEMPRE: es lo que hace que, dentro de una
                // semana, esta misma tarea pueda decir "subes" en lugar de "estás así".
                if (ahora != null) Extras.GuardarFoto(ahora);

                // 3. Una versión nueva.
                if (aviso == null && Actualizador.Puede)
                {
                    var info = Actualizador.Consultar();
                    // Each version is announced only once: the key carries the version number, and
                    // once it is stored with a date the same version stays silent.
                    if (Actualizador.HayNueva(info) && Leer("aviso_version_" + info.Version) == DateTime.MinValue)
                    {
                        Escribir("aviso_version_" + info.Version, DateTime.Now);
                        Notificar("Hay una versión nueva de EllaNex (" + info.Version + ")" +
                                  (info.Notas != "" ? ": " + Recortar(info.Notas, 150) : "") +
                                  ". Ábreme y se instala en un clic.");
                        // The version notice returns straight away and skips the three-day limit
                        // and the ultimo_aviso stamp, so it does not delay the next disk notice.
                        return;
                    }
                }

                if (aviso == null) return;

                // Con algo urgente de verdad (disco a punto de tumbar el PC) se avisa
                // siempre; en cualquier otro caso, como mucho cada tres días, para no
                // convertirse en la clase de mensaje al que el usuario deja de mirar.
                if (!urgente && Leer("ultimo_aviso") > DateTime.Now.AddDays(-3)) return;
                Escribir("ultimo_aviso", DateTime.Now);

                Notificar(aviso);
            }
        }

        static string Recortar(string t, int max)
        {
            // The cut keeps max - 1 characters plus the ellipsis, so the result never goes over
            // max; with max 150, a 300-character note becomes 149 characters plus "…".
            return t.Length <= max ? t : t.Substring(0, max - 1).TrimEnd() + "…";
        }

        // Un aviso del panel de notificaciones, pero propio: se queda hasta que el
        // usuario lo mira o lo cierra, o como mucho un minuto.
        static void Notificar(string texto)
        {
            Application.EnableVisualStyles();
            using (var ni = new NotifyIcon())
            {
                try { ni.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch { ni.Icon = SystemIcons.Information; }
                ni.Text = "EllaNex";
                ni.Visible = true;

                Action abrir = () =>
                {
                    try { Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true }); }
                    catch { }
                    // ExitThread ends Application.Run below, so the icon is hidden and disposed
                    // right after the main tool is launched.
                    Application.ExitThread();
                };
                ni.BalloonTipClicked += (s, e) => abrir();
                ni.Click += (s, e) => abrir();
                ni.BalloonTipClosed += (s, e) => Application.ExitThread();

                ni.ShowBalloonTip(20000, "EllaNex", texto, ToolTipIcon.Info);

                // Y un techo por si el usuario se va a la cama sin mirarlo: al minuto se
                // retira, para no dejar el icono colgado en la bandeja para siempre.
                var t = new System.Windows.Forms.Timer { Interval = 60000 };
                t.Tick += (s, e) => Application.ExitThread();
                t.Start();

                Application.Run();
                // Hiding the icon before disposing removes it from the tray at once instead of
                // leaving a stale icon until the mouse passes over it.
                ni.Visible = false;
            }
        }
    }
}
