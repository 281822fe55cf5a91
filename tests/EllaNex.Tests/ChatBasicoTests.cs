/*
 * Sends Spanish sentences to Asistente.Interpretar and checks the fields of its answer. AbrirYa
 * names a Windows tool to open at once, Herramientas and Texto explain a problem, Tarea proposes
 * an action, and Especial marks a bare yes or no.
 */
using System.Linq;
using Xunit;

namespace EllaNex.Tests
{
    /// <summary>El chat básico: lo que entiende sin IA.</summary>
    public class ChatBasicoTests
    {
        [Fact]
        public void AbreUnaHerramientaDeWindows()
        {
            var r = Asistente.Interpretar("abre el administrador de tareas");
            Assert.Equal("tareas", r.AbrirYa);
            Assert.StartsWith("Abro Administrador de tareas", r.Texto);
        }

        [Fact]
        public void UnProblemaSeExplicaConSusHerramientas()
        {
            var r = Asistente.Interpretar("el ordenador va muy lento");
            Assert.NotEmpty(r.Herramientas);
            // Each suggested tool id must be known to HerramientasWin.Por.
            Assert.All(r.Herramientas, id => Assert.NotNull(HerramientasWin.Por(id)));
            Assert.False(string.IsNullOrEmpty(r.Texto));
            // "restauración" no es la orden de deshacer ("restaura").
            r = Asistente.Interpretar("crea un punto de restauración");
            // A null Tarea means no job is proposed; the sentence is answered with tools instead,
            // here including the id puntos.
            Assert.Null(r.Tarea);
            Assert.Contains("puntos", r.Herramientas);
        }

        [Fact]
        public void ElSaludoNoImpideLaOrden()
        {
            Assert.StartsWith("Hola.", Asistente.Interpretar("¡Hola!").Texto);
            var r = Asistente.Interpretar("¡Hola! ¿Qué es la cuarentena?");
            Assert.Contains("EllaNexCuarentena", r.Texto);
            Assert.NotNull(Asistente.Interpretar("Buenas tardes, vacía la papelera").Tarea);
        }

        [Fact]
        public void AplicarYCancelarSoloComoRespuestaEntera()
        {
            Assert.Equal("aplicar", Asistente.Interpretar("Sí, aplica").Especial);
            Assert.Equal("aplicar", Asistente.Interpretar("dale").Especial);
            Assert.Equal("cancelar", Asistente.Interpretar("No.").Especial);
            Assert.Equal("cancelar", Asistente.Interpretar("para").Especial);
            // Starting with "no" is not enough: a longer sentence gets a null Especial.
            Assert.Null(Asistente.Interpretar("no tengo sonido").Especial);
        }
    }
}
