/*
 * Exercises the file engine through the chat and through direct Motor calls. It covers sorting
 * Downloads, creating folders, moving onto clashing names, searching, quarantine and refusing
 * program or protected folders. Changes are undone by a later "deshaz" order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EllaNex.Tests
{
    // Ordenar, crear, mover, buscar, deshacer y la cuarentena, como los piden el chat y las páginas.
    public class MotorArchivosTests
    {
        static readonly DateTime Antes = DateTime.Now.AddDays(-3);

        /// <summary>
        /// Deletes the folder with all its contents when present and recreates it empty, so every
        /// run starts from the same state; ExtrasTests uses it too.
        /// </summary>
        internal static string Nueva(string ruta)
        {
            if (Directory.Exists(ruta)) Directory.Delete(ruta, true);
            Directory.CreateDirectory(ruta);
            return ruta;
        }

        static string Escribir(string ruta, DateTime fecha)
        {
            // Each file holds its own path, so no two files share content.
            File.WriteAllText(ruta, ruta);
            File.SetLastWriteTime(ruta, fecha);
            return ruta;
        }

        static Propuesta Chat(string orden) { return Asistente.Interpretar(orden).Tarea(null, () => false); }

        [Fact]
        public void OrdenarDescargasDejaLoQueSeDescargaYSeDeshaceUnaVez()
        {
            string d = Nueva(Path.Combine(Util.Perfil, "Downloads"));
            foreach (var n in new[] { "foto.jpg", "informe.pdf", "peli.part" }) Escribir(Path.Combine(d, n), Antes);
            var p = Chat("ordena Descargas");
            // A partial download (.part) is listed but blocked.
            Assert.True(p.Elementos.Single(x => x.Ruta.EndsWith("peli.part")).Bloqueado);
            p.Aplicar(null);
            Assert.True(File.Exists(Path.Combine(d, "Imagenes", "foto.jpg")) && File.Exists(Path.Combine(d, "Documentos", "informe.pdf")));
            // deshaz proposes undoing the latest change; its title is the original title prefixed
            // with "Deshacer ".
            var u = Chat("deshaz");
            Assert.Equal("Deshacer " + p.Titulo, u.Titulo);
            u.Aplicar(null);
            // File system entries include folders, so this also checks that the Imagenes and
            // Documentos folders made by Aplicar are gone.
            Assert.Equal(new[] { "foto.jpg", "informe.pdf", "peli.part" }, Directory.GetFileSystemEntries(d).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            // La misma propuesta otra vez: ya está deshecha.
            Assert.Contains("ya se deshizo", u.Aplicar(null));
        }

        [Fact]
        public void CrearCarpetaDesdeElChatYDeshacerLaQuita()
        {
            string r = Path.Combine(Motor.ResolverCarpeta("Documentos"), "Facturas 2026");
            if (Directory.Exists(r)) Directory.Delete(r, true);
            var p = Chat("crea la carpeta Facturas 2026 en Documentos");
            Assert.Contains("Facturas 2026", p.Titulo);
            p.Aplicar(null);
            Assert.True(Directory.Exists(r));
            Assert.True(Motor.CrearCarpeta(r).SoloInforme);
            Chat("deshaz").Aplicar(null);
            Assert.False(Directory.Exists(r));
        }

        [Fact]
        public void CarpetasDeProgramaOProtegidasNoSeTocan()
        {
            Assert.Contains("programa", Motor.Ordenar(Util.CarpetaDatos).Explicacion);
            Assert.True(Motor.CrearCarpeta(Path.Combine(Util.CarpetaDatos, "Nueva", "Otra")).SoloInforme);
            string prot = Nueva(Path.Combine(Util.Perfil, "Protegida"));
            string f = Escribir(Path.Combine(prot, "a.txt"), Antes);
            // Util.EsProtegida keeps its own copy of the list, so after Ajustes changes the copy
            // must be dropped with ReiniciarProtegidas before the change counts.
            Ajustes.Instancia.Protegidas.Add(prot); Util.ReiniciarProtegidas();
            try
            {
                Assert.Contains("protegida", Motor.Ordenar(prot).Explicacion);
                Assert.True(Motor.Mover(new List<string> { f }, Util.Perfil).SoloInforme);
            }
            finally { Ajustes.Instancia.Protegidas.Remove(prot); Util.ReiniciarProtegidas(); }
        }

        [Fact]
        public void MoverUsaUnNombreLibreYSaltaLoQueFalta()
        {
            string a = Nueva(Path.Combine(Util.Perfil, "MoverA")), b = Nueva(Path.Combine(Util.Perfil, "MoverB"));
            string f = Escribir(Path.Combine(a, "x.txt"), Antes);
            Escribir(Path.Combine(b, "x.txt"), Antes);
            // The second path does not exist, so its element at index 1 comes back blocked. The
            // first file clashes with x.txt in MoverB and lands as x (2).txt.
            var p = Motor.Mover(new List<string> { f, Path.Combine(a, "falta.txt") }, b);
            Assert.True(p.Elementos[1].Bloqueado);
            p.Aplicar(null);
            Assert.True(File.Exists(Path.Combine(b, "x (2).txt")) && !File.Exists(f));
        }

        [Fact]
        public void BuscarPorPalabrasYPorTipoYAnio()
        {
            string d = Nueva(Path.Combine(Util.Perfil, "Buscar"));
            var en2024 = new DateTime(2024, 6, 1);
            Escribir(Path.Combine(d, "Factura_Luz marzo.pdf"), Antes);
            Escribir(Path.Combine(d, "factura agua.pdf"), Antes);
            Escribir(Path.Combine(d, "playa.jpg"), en2024);
            Escribir(Path.Combine(d, "cumple 2024.png"), DateTime.Now);
            Escribir(Path.Combine(d, "playa 2024.pdf"), en2024);
            Escribir(Path.Combine(d, "nieve.jpg"), new DateTime(2023, 1, 1));
            // Results can come from anywhere the search looks, so only names still present in the
            // test folder are kept, sorted for comparison.
            Func<string, IEnumerable<string>> buscar = q => Chat(q).Elementos.Select(x => Path.GetFileName(x.Ruta)).Where(x => File.Exists(Path.Combine(d, x))).OrderBy(x => x);
            Assert.Equal(new[] { "Factura_Luz marzo.pdf" }, buscar("busca factura luz"));
            // 2024 photos match by write date (playa.jpg) or by the year in the name (cumple
            // 2024.png, written today); the 2023 photo and the 2024 PDF are left out.
            Assert.Equal(new[] { "cumple 2024.png", "playa.jpg" }, buscar("busca fotos de 2024"));
        }

        [Fact]
        public void CuarentenaSeInformaSeOfreceVaciarYSeDeshace()
        {
            string f = Escribir(Path.Combine(Nueva(Path.Combine(Util.Perfil, "Cuarentena")), "viejo.iso"), Antes);
            long b = new FileInfo(f).Length;
            // Moves the file into quarantine under the label the later report must show.
            Motor.ACuarentena("Prueba de cuarentena", new List<ArchivoInfo> { new ArchivoInfo { Ruta = f, Bytes = b } }, null);
            Assert.False(File.Exists(f));
            Assert.Contains(Chat("¿qué hay en la cuarentena?").Detalle, l => l.Contains("Prueba de cuarentena") && l.Contains("se borra en " + Ajustes.Instancia.DiasCuarentena));
            var vaciar = Chat("vacía la cuarentena");
            // At least b, since the quarantine may still hold items from other tests.
            Assert.True(vaciar.Verbo == "Vaciar" && vaciar.Bytes >= b);
            // Vaciar was only proposed and never applied, so the latest change is the quarantine
            // move, and undoing it puts the file back.
            Chat("deshaz").Aplicar(null);
            Assert.True(File.Exists(f));
        }
    }
}
