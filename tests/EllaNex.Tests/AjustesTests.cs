/*
 * Checks that settings saved through Ajustes.Instancia are read back by a new Ajustes, that saving
 * refreshes the list Util.EsProtegida checks, and that settings which failed to load are not saved
 * over the file. The shared instance is changed and written to disk for real, so finally restores
 * and saves the earlier values.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace EllaNex.Tests
{
    public class AjustesTests
    {
        [Fact]
        public void SeGuardanYSeLeenConLasCarpetasProtegidas()
        {
            var a = Ajustes.Instancia;
            var antes = new List<string>(a.Protegidas); int dias = a.DiasCuarentena;
            string datos = Path.Combine(Util.Perfil, "Datos");
            try
            {
                Assert.False(Util.EsProtegida(Path.Combine(datos, "x.txt")));
                // Util.Dentro ignores the trailing separator and case, so the checks below match
                // the folder and anything inside it, but not a sibling whose name only starts with
                // it.
                a.Protegidas = new List<string> { datos + Path.DirectorySeparatorChar };
                a.DiasCuarentena = 12;
                a.Guardar();
                // Guardar renueva la lista que consulta EsProtegida.
                Assert.True(Util.EsProtegida(Path.Combine(datos, "x.txt")));
                Assert.True(Util.EsProtegida(datos.ToUpperInvariant()));
                Assert.False(Util.EsProtegida(datos + "2"));

                var leido = new Ajustes();
                leido.Cargar();
                Assert.Equal(12, leido.DiasCuarentena);
                Assert.Equal(a.Protegidas, leido.Protegidas);

                // Si el archivo no se pudo leer (bloqueado por otro programa), no se pisa.
                string ruta = Path.Combine(Util.CarpetaDatos, "ajustes.txt"), texto = File.ReadAllText(ruta);
                var sinLeer = new Ajustes();
                // The exclusive lock covers only Cargar and is released before Guardar runs, so a
                // false result there comes from the failed load, not from a locked file.
                using (new FileStream(ruta, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) sinLeer.Cargar();
                Assert.False(sinLeer.Guardar());
                Assert.Equal(texto, File.ReadAllText(ruta));
            }
            finally { a.Protegidas = antes; a.DiasCuarentena = dias; a.Guardar(); }
        }
    }
}
