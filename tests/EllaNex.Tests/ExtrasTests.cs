/*
 * Drives four extra chat features end to end: near-identical photos, unused installed programs,
 * folder growth between runs, and the daily check run as a separate process. Fixtures are built on
 * disk under the profile and in the current user's registry. Most tests remove what they made in
 * finally; the daily check test only resets its data files before starting.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace EllaNex.Tests
{
    // Fotos casi iguales, programas que no usas, qué ha crecido y el aviso diario.
    public class ExtrasTests
    {
        /// <summary>
        /// Interprets the order and builds its proposal at once; the second argument is a
        /// Func&lt;bool&gt; that always returns false.
        /// </summary>
        static Propuesta Chat(string orden) { return Asistente.Interpretar(orden).Tarea(null, () => false); }

        /// <summary>
        /// Deleting this growth record makes the next growth query a first run.
        /// </summary>
        static string Crecimiento { get { return Path.Combine(Util.CarpetaDatos, "crecimiento.txt"); } }

        // Un degradado que oscurece hacia un lado arriba y hacia el otro abajo, con ruido para que pese.
        static void Foto(string ruta, bool alReves, int ancho, long calidad)
        {
            // Fixed seed: two calls with the same alReves draw the same noise, so playa.jpg and
            // its light copy start from the same pixels and differ only in size and JPEG quality.
            var azar = new Random(7);
            using (var bmp = new Bitmap(800, 600))
            {
                for (int y = 0; y < 600; y++)
                    for (int x = 0; x < 800; x++)
                    {
                        // The top half fades from white at the left to dark at the right and the
                        // bottom half the other way; alReves swaps the halves. At x = 400 the
                        // fading side gives 255 - 127 = 128.
                        int v = (y < 300) != alReves ? 255 - x * 255 / 800 : x * 255 / 800;
                        v = Math.Max(0, Math.Min(255, v + azar.Next(-30, 31)));
                        bmp.SetPixel(x, y, Color.FromArgb(v, v, v));
                    }
                var jpg = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
                var par = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, calidad) } };
                // Scales to ancho by three quarters of it: 640 gives a 640 x 480 copy, and 800
                // keeps 800 x 600.
                using (var copia = new Bitmap(bmp, ancho, ancho * 3 / 4)) copia.Save(ruta, jpg, par);
            }
        }

        [Fact]
        public void FotosCasiIgualesMarcaLaCopiaMasLigera()
        {
            string d = MotorArchivosTests.Nueva(Path.Combine(Util.Perfil, "Pictures", "Parecidas"));
            string buena = Path.Combine(d, "playa.jpg"), ligera = Path.Combine(d, "playa (WhatsApp).jpg"), otra = Path.Combine(d, "monte.jpg");
            Foto(buena, false, 800, 95); Foto(ligera, false, 640, 60); Foto(otra, true, 800, 95);
            try
            {
                var p = Chat("tengo fotos casi iguales");
                // The photo search covers more than the test folder, so only its entries are
                // checked.
                var grupo = p.Elementos.Where(x => x.Ruta.StartsWith(d)).ToList();
                Assert.False(grupo.Single(x => x.Ruta == buena).Marcado);
                Assert.True(grupo.Single(x => x.Ruta == ligera).Marcado);
                Assert.Single(grupo.Select(x => x.Grupo).Distinct());
                Assert.DoesNotContain(grupo, x => x.Ruta == otra);
            }
            finally { Directory.Delete(d, true); }
        }

        [Fact]
        public void ProgramasQueNoUsasListaLoViejoConSuTamanoYNoLoReciente()
        {
            const string desinst = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
            string vieja = MotorArchivosTests.Nueva(Path.Combine(Util.Perfil, "Programas", "Editor Antiguo")), nueva = MotorArchivosTests.Nueva(Path.Combine(Util.Perfil, "Programas", "Agenda Nueva"));
            File.WriteAllBytes(Path.Combine(vieja, "editor.dat"), new byte[300000]);
            // Registers an uninstall entry under the current user, with the install date in
            // yyyyMMdd form.
            Action<string, string, DateTime> entrada = (nombre, carpeta, fecha) =>
            {
                using (var k = Registry.CurrentUser.CreateSubKey(desinst + "\\" + nombre))
                {
                    k.SetValue("DisplayName", nombre); k.SetValue("UninstallString", Path.Combine(carpeta, "quitar.exe"));
                    k.SetValue("InstallLocation", carpeta); k.SetValue("InstallDate", fecha.ToString("yyyyMMdd"));
                }
            };
            entrada("Editor Antiguo", vieja, DateTime.Now.AddYears(-3));
            entrada("Agenda Nueva", nueva, DateTime.Now.AddDays(-5));
            try
            {
                var p = Chat("que programas puedo quitar");
                // The line must begin with the folder size as Tamano prints it. 300000 / 1024 is
                // about 293, which is at least 100, so there is no decimal and it reads "293 KB".
                Assert.Contains(p.Detalle, l => l.StartsWith(Util.Tamano(300000) + "  Editor Antiguo  ·  sin uso registrado"));
                Assert.DoesNotContain(p.Detalle, l => l.Contains("Agenda Nueva"));
            }
            finally
            {
                using (var k = Registry.CurrentUser.OpenSubKey(desinst, true))
                    foreach (var n in new[] { "Editor Antiguo", "Agenda Nueva" }) k.DeleteSubKeyTree(n, false);
                Directory.Delete(Path.Combine(Util.Perfil, "Programas"), true);
            }
        }

        [Fact]
        public void QueHaCrecidoApuntaLaPrimeraVezYLuegoNombraLaCarpeta()
        {
            File.Delete(Crecimiento);
            string d = MotorArchivosTests.Nueva(Path.Combine(Util.Perfil, "Crece"));
            try
            {
                Assert.Contains("primera vez", Chat("que ha crecido").Explicacion);
                // SetLength makes a 150 MiB file without writing any data; Tamano shows it as 150
                // MB.
                using (var f = File.Create(Path.Combine(d, "grande.bin"))) f.SetLength(150L << 20);
                var p = Chat("que ha crecido");
                Assert.Contains(p.Detalle, l => l == "+" + Util.Tamano(150L << 20) + "  " + d);
            }
            finally { Directory.Delete(d, true); }
        }

        // Como lo lanza la tarea programada: un proceso por vuelta.
        static void Revisar()
        {
            // Runs the built assembly under mono with /revisar and waits, so each call is one full
            // check in its own process.
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Vigilante).Assembly.Location + "\" /revisar") { UseShellExecute = false }))
                p.WaitForExit();
        }

        [Fact]
        public void ElAvisoDiarioApuntaLaVueltaYUnaFotoUnaVezAlDia()
        {
            File.Delete(Crecimiento);
            File.Delete(Path.Combine(Util.CarpetaDatos, "vigilante.txt"));
            Revisar();
            // The ultima= line holds DateTime ticks; Substring(7) drops the seven-character key
            // before parsing.
            var ultima = File.ReadAllLines(Path.Combine(Util.CarpetaDatos, "vigilante.txt")).Single(l => l.StartsWith("ultima="));
            Assert.Equal(DateTime.Today, new DateTime(long.Parse(ultima.Substring(7))).Date);
            Assert.Single(Extras.Fotos());
            // A second check on the same day must not add another photo.
            Revisar();
            Assert.Single(Extras.Fotos());
        }
    }
}
