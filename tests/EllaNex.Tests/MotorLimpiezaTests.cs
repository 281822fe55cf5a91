/*
 * Exercises the clean-up jobs through the chat: the quick clean, emptying the recycle bin,
 * duplicates, old installers and the space report. Each test builds files with Archivo under temp,
 * LocalApplicationData or the profile. It then checks what the proposal lists and marks, often
 * applies it, and checks the disk and the undo history.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace EllaNex.Tests
{
    // Limpieza rápida, papelera, duplicados, instaladores viejos y qué ocupa más, pedidos por el chat.
    public class MotorLimpiezaTests
    {
        /// <summary>
        /// Creates the parent folders, writes the bytes and sets the write time diasAtras days
        /// back; 0 means now.
        /// </summary>
        static string Archivo(string ruta, byte[] contenido, int diasAtras = 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            File.WriteAllBytes(ruta, contenido);
            File.SetLastWriteTime(ruta, DateTime.Now.AddDays(-diasAtras));
            return ruta;
        }

        /// <summary>
        /// Unlike the other test classes, both arguments of Tarea are null here.
        /// </summary>
        static Propuesta Chat(string texto) { return Asistente.Interpretar(texto).Tarea(null, null); }

        [Fact]
        public void LimpiaElPcBorraLoListadoYDejaLoRecienteYLoProtegido()
        {
            string tmp = Path.GetTempPath(), datos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");
            string viejo = Archivo(Path.Combine(tmp, "m2-viejo.tmp"), new byte[1000], 2), nuevo = Archivo(Path.Combine(tmp, "m2-nuevo.tmp"), new byte[1000]);
            string cache = Archivo(Path.Combine(datos, "Default", "Cache", "f_000001"), new byte[5000]);
            string protegido = Archivo(Path.Combine(datos, "Profile 1", "Cache", "f_000002"), new byte[5000]);
            // Protects only the Profile 1 folder and clears the cached list so the scan sees it.
            Ajustes.Instancia.Protegidas.Add(Path.Combine(datos, "Profile 1")); Util.ReiniciarProtegidas();
            try
            {
                var p = Chat("limpia el PC");
                Assert.Contains(p.Detalle, l => l.Contains("Cachés del navegador") && l.Contains(Path.GetDirectoryName(cache)));
                Assert.DoesNotContain(p.Detalle, l => l.Contains("Profile 1"));
                p.Aplicar(null);
                Assert.False(File.Exists(viejo) || File.Exists(cache));
                Assert.True(File.Exists(nuevo) && File.Exists(protegido));
                // Entry 0 of the history must record the cache file as a BORRAR step with its 5000
                // bytes.
                Assert.Contains(Historial.Todas()[0].Pasos, x => x.Tipo == "BORRAR" && x.Origen == cache && x.Bytes == 5000);
            }
            finally { Ajustes.Instancia.Protegidas.Clear(); Util.ReiniciarProtegidas(); Directory.Delete(datos, true); }
        }

        [Fact]
        public void VaciaLaPapeleraBorraLoDeDentroYDejaDesktopIni()
        {
            // A test folder under the recycle bin on the profile's drive, holding one item folder
            // and a desktop.ini.
            string bin = Path.Combine(Path.GetPathRoot(Util.Perfil), "$Recycle.Bin"), sid = Path.Combine(bin, "S-1-5-21-prueba-motor2");
            // Remembers whether the bin already existed, so finally deletes only the test folder,
            // or the whole bin when the test created it.
            bool habia = Directory.Exists(bin);
            Archivo(Path.Combine(sid, "$RPRUEBA", "dentro.txt"), new byte[3000]);
            string ini = Archivo(Path.Combine(sid, "desktop.ini"), new byte[100]);
            try
            {
                var p = Chat("vacía la papelera");
                Assert.True(p.Verbo == "Vaciar" && p.Bytes >= 3000);
                p.Aplicar(null);
                Assert.False(Directory.Exists(Path.Combine(sid, "$RPRUEBA")));
                Assert.True(File.Exists(ini));
                Assert.True(Motor.VaciarPapelera().SoloInforme);     // solo queda desktop.ini: vacía
            }
            finally { Directory.Delete(habia ? sid : bin, true); }
        }

        [Fact]
        public void BuscaDuplicadosDejaLaCopiaMejorColocadaYVaALaCuarentena()
        {
            // 1 MiB plus 10 bytes of a repeating 0..250 pattern; the copies are expected as
            // duplicates, while the 1000-byte pair below is expected to be left out.
            var c = Enumerable.Range(0, (1 << 20) + 10).Select(i => (byte)(i % 251)).ToArray();
            string dir = Path.Combine(Util.Perfil, "m2dup"), descargas = Path.Combine(Util.Perfil, "Downloads", "m2dup");
            string buena = Archivo(Path.Combine(dir, "Trabajo", "informe.pdf"), c);
            string[] copias = { Archivo(Path.Combine(descargas, "informe.pdf"), c), Archivo(Path.Combine(dir, "informe (1).pdf"), c) };
            // Only the last byte changes, past the first MiB, so telling otro apart takes more
            // than its size and its opening bytes.
            c[c.Length - 1]++;
            string otro = Archivo(Path.Combine(dir, "otro.pdf"), c);     // mismo tamaño y mismo principio
            Archivo(Path.Combine(dir, "p1.bin"), new byte[1000]); Archivo(Path.Combine(dir, "p2.bin"), new byte[1000]);
            var p = Chat("busca duplicados");
            var grupo = p.Elementos.Where(e => e.Grupo == p.Elementos.Single(x => x.Ruta == buena).Grupo).ToList();
            Assert.Equal(3, grupo.Count);
            // The copy in Trabajo is kept, neither marked nor suggested, while both other copies
            // are marked and suggested.
            Assert.All(grupo, e => Assert.Equal(e.Ruta != buena, e.Marcado && e.Sugerido));
            Assert.DoesNotContain(p.Elementos, e => e.Ruta == otro || e.Ruta.EndsWith(".bin"));
            // Marcar por tamaño en la galería no marca un archivo bloqueado.
            var bloqueado = grupo.Single(e => e.Ruta == copias[0]);
            bloqueado.Bloqueado = true; bloqueado.Marcado = false;
            using (var g = new Galeria(p, 800, 600, null)) g.MarcarPorTamano(true);
            Assert.False(bloqueado.Marcado);
            bloqueado.Bloqueado = false; bloqueado.Marcado = true;
            // Unmarks everything outside this group, so Aplicar acts only on the two copies.
            foreach (var e in p.Elementos) e.Marcado &= grupo.Contains(e);
            p.Aplicar(null);
            Assert.False(File.Exists(copias[0]) || File.Exists(copias[1]));
            // Undoing history entry 0 must bring both copies back.
            Historial.Deshacer(Historial.Todas()[0]);
            Assert.True(File.Exists(copias[0]) && File.Exists(copias[1]) && File.Exists(buena));
            Directory.Delete(dir, true); Directory.Delete(descargas, true);
        }

        [Fact]
        public void InstaladoresViejosDejaLosRecientesYLoQueNoEsInstalador()
        {
            Ajustes.Instancia.DiasInstaladores = 30;
            string dir = Path.Combine(Util.Perfil, "Downloads", "m2inst");
            // With a 30-day limit, the 60-day .msi is listed and marked, while the 29-day one in a
            // subfolder is not listed, and the 60-day .txt is not an installer.
            string viejo = Archivo(Path.Combine(dir, "viejo.msi"), new byte[10], 60), nuevo = Archivo(Path.Combine(dir, "sub", "nuevo.msi"), new byte[10], 29);
            string texto = Archivo(Path.Combine(dir, "viejo.txt"), new byte[10], 60);
            var p = Chat("instaladores viejos");
            Assert.Contains(p.Elementos, e => e.Ruta == viejo && e.Marcado);
            Assert.DoesNotContain(p.Elementos, e => e.Ruta == nuevo || e.Ruta == texto);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void QueOcupaMasSumaPorTipoYListaLosGrandes()
        {
            string dir = Path.Combine(Util.Perfil, "m2esp"), peli = Path.Combine(dir, "peli.mp4");
            string nota = Archivo(Path.Combine(dir, "nota.pdf"), new byte[1000]);
            // 11 << 20 is 11534336 bytes, an 11 MiB file made without writing data.
            using (var f = File.Create(peli)) f.SetLength(11 << 20);
            var inf = (InformeEspacio)Chat("qué ocupa más").Datos;
            var car = inf.Carpetas.Single(x => x.Ruta == dir);
            // The folder's type totals put the .mp4 in slot 0 and the 1000-byte .pdf in slot 3,
            // and they add up to the folder's size.
            Assert.True(car.PorTipo[0] == 11 << 20 && car.PorTipo[3] == 1000 && car.Bytes == car.PorTipo.Sum());
            Assert.Equal(inf.Carpetas.Sum(x => x.Bytes), inf.PorTipo.Sum());
            Assert.Contains(inf.Archivos, a => a.Ruta == peli);
            // The list of big files holds the 11 MiB video but not the 1000-byte note.
            Assert.DoesNotContain(inf.Archivos, a => a.Ruta == nota);
            Directory.Delete(dir, true);
        }
    }
}
