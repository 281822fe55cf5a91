using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace EllaNex
{
    public static class Programa
    {
        public const string Version = "2.1";

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr h);

        [STAThread]
        private static void Main(string[] args)
        {
            // Antes que nada: nitidez garantizada en pantallas 4K. Sin esto, con ajuste de Windows
            // al 150 / 200 % la ventana se estira y se ve borrosa.
            try { SetProcessDPIAware(); } catch { }
            // Y medir el factor de Windows antes de crear ningún control (el alto de fila depende de él).
            try { using (var cuenta = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) Estilo.K = Math.Max(1f, cuenta.DpiX / 96f); } catch { }
            {
                float escala;
                if (float.TryParse(Environment.GetEnvironmentVariable("ELLANEX_ESCALA") ?? "", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out escala) && escala > 0) Estilo.K = escala;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // El vigilante se ejecuta desde una tarea programada y no abre ventana.
            if (args.Length > 0 && args[0].Equals("/revisar", StringComparison.OrdinalIgnoreCase))
            {
                try { Vigilante.Revisar(args.Length > 1 && args[1].Equals("arranque", StringComparison.OrdinalIgnoreCase)); } catch { }
                return;
            }

            // Si ya hay un EllaNex abierto y se arranca con /esperar, se aguarda a que el otro
            // suelte el mutex en lugar de salir en seguida.
            if (!Instalador.AlArrancar(args)) return;
            bool esNuevo;
            // Taking ownership on creation means the process that opens the mutex first holds it
            // for the whole message loop, since disposal happens only after Application.Run
            // returns.
            using (var exclusivo = new System.Threading.Mutex(true, "EllaNex-gestor-del-PC", out esNuevo))
            {
                // The 8 second wait applies only when /esperar is present; an abandoned mutex
                // still counts as acquired, so a crashed previous instance does not block startup.
                if (!esNuevo && Array.Exists(args, x => x.Equals("/esperar", StringComparison.OrdinalIgnoreCase)))
                {
                    try { esNuevo = exclusivo.WaitOne(8000); } catch (System.Threading.AbandonedMutexException) { esNuevo = true; }
                }
                // The first other EllaNex process with a main window is brought to front; a
                // message box appears only when none of them has one.
                if (!esNuevo)
                {
                    foreach (var p in Process.GetProcessesByName("EllaNex"))
                        if (p.Id != Process.GetCurrentProcess().Id && p.MainWindowHandle != IntPtr.Zero)
                        { SetForegroundWindow(p.MainWindowHandle); return; }
                    MessageBox.Show("EllaNex ya está abierto.", "EllaNex");
                    return;
                }

                // Only exceptions on the window thread reach this handler; the background tasks
                // below catch their own.
                Application.ThreadException += (s, e) =>
                    MessageBox.Show("Ha ocurrido un error:\n" + e.Exception.Message, "EllaNex", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                // Purga de la cuarentena vencida, fuera del hilo de la ventana: copiar decenas de miles de archivos no es para atascar la interfaz.
                System.Threading.Tasks.Task.Run(() => { try { Historial.Purgar(Ajustes.Instancia.DiasCuarentena); } catch { } });

                // La copia instalada vigila al Windows. Tarea en segundo plano para no bloquear el hilo de la ventana al abrir.
                if (Instalador.EsInstalado || Licencia.Desarrollo)
                {
                    // Read on this thread before starting the task so the task body uses a plain
                    // string instead of calling Application.
                    string yo = Application.ExecutablePath;
                    System.Threading.Tasks.Task.Run(() => { try { Vigilante.Asegurar(yo); } catch { } });
                }

                Application.Run(new Ventana());
            }
        }
    }
}
