/*
 * Installs the running executable for the current user only, under LocalAppData\Programs\EllaNex,
 * with Start menu and desktop shortcuts and an uninstall entry in HKCU. AlArrancar runs at startup
 * and picks one of four paths: uninstall, carry on as the installed copy, silent update, or offer
 * an install dialog. It returns false when this process should end because the installed copy was
 * launched or uninstall ran. Copiar does the file work and starts the installed copy.
 * ActualizarRegistro writes the uninstall entry, whose command calls back with /desinstalar.
 * Desinstalar reverses the shortcuts and registry work and schedules the folder's deletion.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EllaNex
{
    // EllaNex instalado: el .exe se copia a la carpeta del usuario (no necesita admin y así
    // las actualizaciones se pueden poner encima), con acceso en el menú Inicio y registro
    // en “Aplicaciones instaladas” para poder desinstalarse.
    public static class Instalador
    {
        /// <summary>
        /// The key lives under HKEY_CURRENT_USER, so writing it needs no administrator rights.
        /// ActualizarRegistro creates this key and Desinstalar deletes it.
        /// </summary>
        const string ClaveRegistro = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EllaNex";

        public static string Carpeta
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "EllaNex"); }
        }
        public static string ExeInstalado
        {
            get { return Path.Combine(Carpeta, "EllaNex.exe"); }
        }
        /// <summary>
        /// True only when the running executable is the copy inside Carpeta, judged by
        /// MismoArchivo.
        /// </summary>
        public static bool EsInstalado
        {
            get { return MismoArchivo(Application.ExecutablePath, ExeInstalado); }
        }

        /// <summary>
        /// Both paths are made absolute, stripped of trailing backslashes and compared
        /// case-insensitively. Any exception from path resolution counts as "not the same file".
        /// </summary>
        static bool MismoArchivo(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // Llamar al empezar Main. Devuelve true si se debe seguir arrancando normal;
        // si ha lanzado la copia instalada (o la desinstalación) devuelve false.
        public static bool AlArrancar(string[] args)
        {
            // En desarrollo no se instala.
            if (Licencia.Desarrollo) return true;

            // Checked before the installed-copy test so that the UninstallString command, which
            // passes this argument, works from any copy.
            if (args.Length > 0 && args[0].Equals("/desinstalar", StringComparison.OrdinalIgnoreCase))
            {
                Desinstalar();
                return false;
            }
            string yo = Application.ExecutablePath;
            if (MismoArchivo(yo, ExeInstalado))
            {
                // Rewriting the key on every start of the installed copy keeps DisplayVersion and
                // EstimatedSize in step with the current executable.
                ActualizarRegistro();       // por si venía de una versión anterior
                return true;
            }
            // With /actualizar the copy happens silently, with no dialog, and passes actualizando
            // so Copiar waits for other instances and keeps the desktop shortcut optional. After a
            // successful copy this process exits and the installed copy takes over.
            if (args.Length > 0 && args[0].Equals("/actualizar", StringComparison.OrdinalIgnoreCase))
            {
                try { Copiar(yo, actualizando: true); return false; }
                catch (Exception ex)
                {
                    MessageBox.Show("No he podido actualizar EllaNex: " + ex.Message +
                        "\n\nSe abrirá la versión nueva sin instalar; puedes volver a intentarlo más tarde.",
                        "EllaNex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return true;
                }
            }

            // This flag changes only the dialog wording. The install below calls Copiar with
            // actualizando false in both cases.
            bool actualizando = File.Exists(ExeInstalado);
            using (var p = new Form
            {
                Text = "EllaNex", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen, BackColor = Color.White, Font = Estilo.F(10), ClientSize = new Size(Estilo.S(520), Estilo.S(240)), AutoScaleMode = AutoScaleMode.None
            })
            {
                try { p.Icon = Icon.ExtractAssociatedIcon(yo); } catch { }
                var logo = new Panel { Location = new Point(Estilo.S(24), Estilo.S(22)), Size = new Size(Estilo.S(44), Estilo.S(48)) };
                logo.Paint += (s, e) => Estilo.Escudo(e.Graphics, new RectangleF(0, 0, Estilo.S(40), Estilo.S(44)));
                p.Controls.Add(logo);
                p.Controls.Add(new Label { Text = actualizando ? "Actualizar EllaNex" : "Instalar EllaNex", Font = Estilo.F(15, FontStyle.Bold), ForeColor = Estilo.Texto, AutoSize = true, Location = new Point(Estilo.S(80), Estilo.S(24)) });
                p.Controls.Add(new Label
                {
                    Text = (actualizando
                        ? "Ya tienes EllaNex instalado. Se cambiará por esta versión (" + Programa.Version + "); tus ajustes, historial y licencia se conservan."
                        : "EllaNex se instalará solo para tu usuario (no hace falta ser administrador) y tendrás un acceso en el menú Inicio y en el Escritorio.")
                        + "\n\nOcupa unos 0,4 MB: usa las piezas que ya trae Windows.",
                    AutoSize = false, Location = new Point(Estilo.S(80), Estilo.S(64)), Size = new Size(Estilo.S(410), Estilo.S(100)), ForeColor = Estilo.TextoSuave
                });
                var si = Estilo.Boton(actualizando ? "Actualizar" : "Instalar", true, true);
                si.Location = new Point(Estilo.S(80), Estilo.S(180)); si.DialogResult = DialogResult.OK;
                var no = Estilo.Boton("Solo abrir", false, true);
                // The second button is placed just to the right of the first, using the first
                // button's preferred width plus a gap.
                no.Location = new Point(Estilo.S(80) + si.PreferredSize.Width + Estilo.S(10), Estilo.S(180)); no.DialogResult = DialogResult.Ignore;
                p.Controls.Add(si); p.Controls.Add(no);
                p.AcceptButton = si;
                var r = p.ShowDialog();
                // "Solo abrir" returns Ignore and the program runs from where it is. Closing the
                // dialog any other way returns false, so the process exits without installing.
                if (r == DialogResult.Ignore) return true;
                if (r != DialogResult.OK) return false;
            }
            // After a successful copy, false ends this process because Copiar has already started
            // the installed executable. On failure the program keeps running uninstalled.
            try { Copiar(yo, actualizando: false); return false; }
            catch (Exception ex)
            {
                MessageBox.Show("No he podido instalar EllaNex: " + ex.Message + "\n\nSe abrira sin instalar.", "EllaNex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return true;
            }
        }

        /// <summary>
        /// Sequence: stop other instances, copy the executable with retries, create the shortcuts,
        /// write the registry entry, then launch the installed copy. If every copy attempt fails,
        /// the last copy exception propagates to the caller.
        /// </summary>
        static void Copiar(string yo, bool actualizando)
        {
            // Cerrar copias en marcha para poder pisar el archivo. En una actualización esperamos
            // un rato a que terminen solas antes de cerrarlas.
            int espera = actualizando ? 16 : 0;
            // Matches by process name, so any running EllaNex.exe is affected, not only the
            // installed one.
            foreach (var p in Process.GetProcessesByName("EllaNex"))
            {
                // Skips the current process so the installer does not stop itself.
                if (p.Id == Process.GetCurrentProcess().Id) continue;
                // In an update each instance gets up to 16 × 500 = 8000 ms to exit on its own
                // before it is killed, after which the kill waits up to 3 s. In a fresh install
                // the instance is killed at once. Errors such as access denied or an already
                // exited process are ignored.
                try { if (espera > 0 && p.WaitForExit(espera * 500)) continue; p.Kill(); p.WaitForExit(3000); } catch { }
            }
            Directory.CreateDirectory(Carpeta);
            // En una actualización la copia que se va puede tardar un instante en soltar el archivo.
            Exception ultimo = null;
            // Tries up to six times with a 700 ms pause after each failure, which is about 4.2 s
            // of waiting in total. A successful copy clears ultimo so nothing is rethrown.
            for (int i = 0; i < 6; i++)
            {
                try { File.Copy(yo, ExeInstalado, true); ultimo = null; break; }
                catch (Exception ex) { ultimo = ex; System.Threading.Thread.Sleep(700); }
            }
            if (ultimo != null) throw ultimo;
            // The Programs special folder is the current user's Start menu Programs folder.
            string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "EllaNex.lnk");
            string escritorio = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EllaNex.lnk");
            CrearAcceso(lnk);
            if (!actualizando || File.Exists(escritorio)) CrearAcceso(escritorio);   // una actualización no impone el acceso del escritorio
            ActualizarRegistro();
            // The installed copy starts with Carpeta as its working directory. An update passes
            // /esperar /actualizado, while a fresh install passes no arguments.
            Process.Start(new ProcessStartInfo(ExeInstalado, actualizando ? "/esperar /actualizado" : "") { UseShellExecute = true, WorkingDirectory = Carpeta });
        }

        static void CrearAcceso(string lnk)
        {
            try
            {
                // Builds the .lnk late-bound through the WScript.Shell COM object. Save overwrites
                // an existing shortcut at the same path, and the icon is taken from index 0 of the
                // installed executable. Any failure, including a missing ProgID, is swallowed.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object acceso = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type ta = acceso.GetType();
                ta.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, acceso, new object[] { ExeInstalado });
                ta.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, acceso, new object[] { Carpeta });
                ta.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, acceso, new object[] { ExeInstalado + ",0" });
                ta.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, acceso, new object[] { "EllaNex - gestor del PC" });
                ta.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, acceso, null);
            }
            catch { /* sin acceso directo no es grave */ }
        }

        static void ActualizarRegistro()
        {
            try
            {
                // CreateSubKey opens the key or creates it, and each SetValue overwrites the
                // previous value, so repeated calls are harmless.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ClaveRegistro))
                {
                    k.SetValue("DisplayName", "EllaNex - gestor del PC");
                    k.SetValue("DisplayVersion", Programa.Version);
                    k.SetValue("Publisher", "EllaNex");
                    k.SetValue("DisplayIcon", ExeInstalado + ",0");
                    k.SetValue("InstallLocation", Carpeta);
                    // The path is quoted so that a space in the user folder does not split it.
                    // Running this entry brings the process back through AlArrancar's /desinstalar
                    // branch.
                    k.SetValue("UninstallString", "\"" + ExeInstalado + "\" /desinstalar");
                    k.SetValue("URLInfoAbout", Ajustes.Instancia.ServidorEllaNex);
                    // These two DWORD flags tell the Windows uninstall list to hide its Modify and
                    // Repair options for this entry.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is stored in kilobytes: a 409,600-byte file gives 400. If the
                    // file cannot be read, kb stays 0 and Math.Max stores 1.
                    long kb = 0; try { kb = new FileInfo(ExeInstalado).Length / 1024; } catch { }
                    k.SetValue("EstimatedSize", (int)Math.Max(1, kb), RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Any answer other than Yes leaves everything untouched. Each removal step has its own
        /// try, so one failure does not stop the rest, and the quarantine folders are not deleted
        /// here.
        /// </summary>
        static void Desinstalar()
        {
            if (MessageBox.Show("Se quitará EllaNex de este ordenador.\n\nTus archivos no se tocan. Lo que haya en la cuarentena de EllaNex se conserva hasta que caduque (puedes vaciarla antes desde Historial).\n\n¿Desinstalar EllaNex?",
                "Desinstalar EllaNex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            string[] lnks = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "EllaNex.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EllaNex.lnk") };
            foreach (var l in lnks) { try { File.Delete(l); } catch { } }
            // Passing false means a missing key is not treated as an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(ClaveRegistro, false); } catch { }
            try { Vigilante.Quitar(); } catch { }
            MessageBox.Show("EllaNex se ha desinstalado. Gracias por usarlo.", "EllaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // El .exe no puede borrarse a sí mismo: se lanza una orden que lo hace al acabar.
            // Va después del aviso, para que el programa ya haya cerrado cuando pasen los 2 s.
            try { Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & rd /s /q \"" + Carpeta + "\"") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden }); } catch { }
        }
    }
}
