/*
 * xUnit tests that start a Python stub server as a child process and point the app's settings at
 * it, to exercise licence activation and refresh, update checking and download, and the AI agent.
 * Each test wraps its work in a Suplente, which snapshots some fields of the shared
 * Ajustes.Instancia when built and restores and saves them when disposed. The last test also
 * answers with two canned replies from an in-process HttpListener, to check that a tool result
 * goes back to the model.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace EllaNex.Tests
{
    // Licencia, Actualizador y la IA contra el suplente de los servidores (stubs/servidor.py).
    public class ServidoresTests
    {
        // Arranca el suplente en un puerto libre y apunta ahí el servidor de EllaNex; al terminar lo
        // para y deja los ajustes como estaban.
        sealed class Suplente : IDisposable
        {
            readonly Process proceso;
            readonly string servidorEllaNex = Ajustes.Instancia.ServidorEllaNex, servidor = Ajustes.Instancia.Servidor, clave = Ajustes.Instancia.ClaveCifrada;
            readonly DateTime comprobada = Ajustes.Instancia.LicComprobada;
            public readonly string Url;

            public Suplente(string argumentos)
            {
                // Climbs parent directories from the test binaries until one contains
                // stubs/servidor.py.
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs", "servidor.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
                // Port 0 lets the stub choose a free port, and standard output is redirected so
                // the address it prints can be read back.
                proceso = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "servidor.py") + "\" --port 0 " + argumentos) { UseShellExecute = false, RedirectStandardOutput = true });
                // Blocks until the stub writes its first line, which becomes both Url and the
                // EllaNex server setting.
                Ajustes.Instancia.ServidorEllaNex = Url = proceso.StandardOutput.ReadLine();
            }

            public void Dispose()
            {
                // Kill can throw if the process has already exited; that is swallowed so the
                // settings are still restored.
                try { proceso.Kill(); } catch { }
                var a = Ajustes.Instancia;
                a.ServidorEllaNex = servidorEllaNex; a.Servidor = servidor; a.ClaveCifrada = clave; a.LicComprobada = comprobada;
                // Saving writes the restored values to storage, not just to the in-memory
                // instance.
                a.Guardar();
            }
        }

        [Fact]
        public void ActivarSinClaveYRechazada()
        {
            using (new Suplente(""))
            {
                // La clave vacía no llega al servidor; la que llega, el suplente la rechaza.
                Assert.Equal("Pega la clave que te llegó por email.", Licencia.Activar(" ").Error);
                var r = Licencia.Activar("EN-1234");
                Assert.False(r.Ok);
                Assert.Equal("Esta clave no es válida.", r.Error);
                Assert.Equal("", Ajustes.Instancia.LicClave);
                // Comprobada hace poco: no pregunta; forzada, sí.
                Ajustes.Instancia.LicComprobada = DateTime.UtcNow.AddHours(-1);
                // LicComprobada is an hour old here, so the unforced refresh reports Ok without
                // asking, while the forced one reaches the stub and is rejected.
                Assert.True(Licencia.Actualizar(false).Ok);
                Assert.Equal("Esta clave no es válida.", Licencia.Actualizar(true).Error);
                // Nothing listens on loopback port 1, so the connection fails and the connection
                // error is reported.
                Ajustes.Instancia.ServidorEllaNex = "http://127.0.0.1:1";
                Assert.Equal("No he podido conectar con el servidor de EllaNex.", Licencia.Activar("EN-1234").Error);
            }
        }

        [Fact]
        public void ActualizacionConsultaDescargaYSumaMala()
        {
            // The test assembly itself is the file the stub serves, so the download can be
            // compared byte for byte.
            var exe = typeof(Licencia).Assembly.Location;
            using (new Suplente("--version 9.0 --notas Novedades --exe \"" + exe + "\""))
            {
                var i = Actualizador.Consultar();
                Assert.True(Actualizador.HayNueva(i));
                // Starting at -1 makes the assertion prove that the progress callback ran and
                // reached 100.
                int visto = -1;
                var bajado = Actualizador.Descargar(i, p => visto = p);
                Assert.Equal(100, visto);
                Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(bajado));
                // A wrong hash must make Descargar throw and delete what it downloaded, as the
                // next assertion checks.
                i.Sha256 = "00";
                Assert.Equal("La descarga no es correcta; no la instalo.", Assert.Throws<Exception>(() => Actualizador.Descargar(i, null)).Message);
                Assert.False(File.Exists(bajado));
                Actualizador.Limpiar();
            }
            // Neither "2.1" nor the non-numeric "nueva" counts as newer.
            Assert.False(Actualizador.HayNueva(new Actualizador.Info { Version = "2.1" }) || Actualizador.HayNueva(new Actualizador.Info { Version = "nueva" }));
            // A stub started without --version makes Consultar return null.
            using (new Suplente("")) Assert.Null(Actualizador.Consultar());
        }

        [Fact]
        public void IAConRondaDeHerramientaYClaveMala()
        {
            // This stub accepts only the key "buena", which is why "mala" below produces the
            // invalid-key message.
            using (var s = new Suplente("--clave buena"))
            {
                var a = Ajustes.Instancia;
                a.Servidor = s.Url + "/v1/messages";
                a.Clave = "buena";
                // El suplente pide diagnostico_pc y contesta citando la primera línea del informe.
                var r = new AgenteIA().Conversar("¿me explicas qué hace diagnostico_pc?", null, null, null);
                Assert.Contains(Diagnostico.Informe().Split('\n')[0].Trim(), r);
                a.Clave = "mala";
                Assert.Equal("La clave de la IA no es valida. Revisala en Ajustes.", Assert.Throws<Exception>(() => new AgenteIA().Conversar("hola", null, null, null)).Message);

                // Una respuesta cortada en max_tokens con una llamada a herramienta: su resultado
                // vuelve al modelo en la siguiente petición.
                var libre = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); libre.Start();
                // Binding port 0 and stopping again yields a free port number for the
                // HttpListener.
                int puerto = ((IPEndPoint)libre.LocalEndpoint).Port; libre.Stop();
                var oyente = new HttpListener(); oyente.Prefixes.Add("http://127.0.0.1:" + puerto + "/"); oyente.Start();
                string pedido = null;
                // Serves exactly two requests in order; pedido ends up holding the body of the
                // second one, the request sent after the tool call.
                Task.Run(() =>
                {
                    foreach (var respuesta in new[] {
                        "{\"content\":[{\"type\":\"tool_use\",\"id\":\"t1\",\"name\":\"diagnostico_pc\",\"input\":{}}],\"stop_reason\":\"max_tokens\"}",
                        "{\"content\":[{\"type\":\"text\",\"text\":\"Listo\"}],\"stop_reason\":\"end_turn\"}" })
                    {
                        var c = oyente.GetContext();
                        pedido = new StreamReader(c.Request.InputStream).ReadToEnd();
                        var b = Encoding.UTF8.GetBytes(respuesta);
                        c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
                    }
                });
                try
                {
                    a.Servidor = "http://127.0.0.1:" + puerto + "/v1/messages";
                    a.Clave = "buena";
                    Assert.Equal("Listo", new AgenteIA().Conversar("¿qué PC tengo?", null, null, null));
                    // The follow-up request must carry the result for tool call t1.
                    Assert.Contains("\"tool_use_id\":\"t1\"", pedido);
                }
                finally { oyente.Close(); }
            }
        }
    }
}
