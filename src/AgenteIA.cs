/*
 * Runs a tool-using chat with a language model over HTTPS. Each user message is added to a shared
 * message list and sent with a fixed system prompt and a table of tool schemas. Tool calls in the
 * reply are run locally and their results sent back, until a reply asks for no tools or eight
 * rounds pass. Conversar drives the loop, Llamar builds the request and turns HTTP errors into
 * user-facing exceptions, and Ejecutar maps each tool name to a text report or to a prepared
 * proposal. The list persists between calls, so Recordar or Reiniciar set it up, and Recortar
 * trims it from the front.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace EllaNex
{
    /// <summary>
    /// Asistente por chat con Claude: entiende en lenguaje natural, mira el
    /// estado del PC y propone soluciones con acciones reales de EllaNex y
    /// herramientas de Windows.
    /// </summary>
    public class AgenteIA
    {
        // Ids que la IA ha sugerido en la última respuesta (botones de herramientas).
        public readonly List<string> Sugeridas = new List<string>();

        /// <summary>
        /// History in the request's message shape: each entry has "role" and "content". Content is
        /// a plain string for typed turns, the ArrayList of reply blocks for model turns, or an
        /// ArrayList of tool_result entries for tool replies. Llamar serializes this list whole on
        /// every request.
        /// </summary>
        private readonly List<Dictionary<string, object>> mensajes = new List<Dictionary<string, object>>();
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so long histories and long replies stay under
        /// the serializer's length check, which applies both when serializing and when
        /// deserializing.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Built once at type initialisation, so the Windows tool catalogue appended at the end
        /// stays fixed for the life of the process. Conversar returns the model's text with the
        /// [[abrir:ID]] and [[reiniciar]] marks untouched.
        /// </summary>
        private static readonly string Sistema =
@"Eres el asistente de EllaNex: un técnico informático experto, amable y paciente, que habla en español de España con personas que no son técnicas. Hablas con naturalidad, como una persona, sin jerga; si usas un término técnico, lo explicas en pocas palabras.
TU TRABAJO es todo lo relacionado con el ordenador y Windows: entender el problema que te cuentan con sus palabras, averiguar la causa mirando su PC y proponer la solución. Liberar espacio, limpiar, ordenar y encontrar archivos, duplicados, rendimiento y arranque lento, programas que molestan, particiones y discos, actualizaciones, virus, drivers, sonido, red, impresoras, copias de seguridad y mantenimiento. Si te piden algo que no tiene que ver con el PC (redactar textos, programar, temas generales), di amablemente que en EllaNex solo ayudas con el ordenador.
CÓMO TRABAJAS: 1) Si el problema no está claro, haz una pregunta corta. 2) Antes de opinar, mira el PC con las herramientas (diagnostico_pc para rendimiento, memoria, arranque y programas que consumen; analizar_espacio para el disco). 3) Explica la causa con datos concretos de SU PC y da la solución en pasos numerados y cortos. 4) Lo que EllaNex puede hacer (limpiar, duplicados, instaladores, fotos casi iguales, pasar archivos a otro disco, ordenar, crear carpetas, mover, deshacer) prepáralo con las herramientas proponer_*: el usuario lo verá con un botón Aplicar. 5) Lo que se hace con una herramienta de Windows (particiones, programas de inicio, desinstalar, drivers, actualizaciones, antivirus, red, sonido, pantalla, puntos de restauración...) explícalo paso a paso y usa sugerir_herramientas para que le salga un botón que la abre.
REGLAS: nunca digas que has borrado, movido o cambiado algo: tú solo preparas propuestas o abres herramientas. No propongas tocar carpetas del sistema, de programas ni las protegidas. En lo delicado (particiones, formatear, restablecer el PC, servicios, registro) avisa del riesgo y recomienda hacer una copia o un punto de restauración antes. No recomiendes programas de terceros para ""limpiar el registro"" o ""liberar RAM"": no ayudan.
BREVEDAD: contesta corto, como en un chat: 2 a 5 frases o hasta 5 pasos de una línea. Nada de introducciones, resúmenes ni listas largas; si el usuario quiere más detalle, ya lo pedirá.
LÍMITES: EllaNex no reconoce caras ni personas en las fotos ni mira lo que hay dentro de las imágenes. Si te piden algo así (""las fotos donde sale mi hija""), dilo claro en una frase y ofrece lo que sí puedes: buscar por nombre, fecha o carpeta. Antes de crear, mover o borrar algo, di qué vas a hacer y deja que el usuario lo confirme con el botón: no des por hecho lo que no te ha pedido.
FORMATO: el chat muestra texto plano: no uses Markdown (nada de **, # ni tablas). Cuando des pasos, numéralos y pon en una línea propia, justo debajo del paso que la necesita, la marca [[abrir:ID]] (ID del catálogo de abajo): ahí le aparece al usuario el botón que abre esa herramienta. Si hay que reiniciar, pon [[reiniciar]] debajo de ese paso (le saldrá un botón que pide confirmación). Después sigue con los pasos siguientes. Ejemplo:
1. Desactiva los programas que no necesitas al encender.
[[abrir:inicio]]
2. Reinicia para que se note.
[[reiniciar]]
3. ...
HERRAMIENTAS DE WINDOWS QUE PUEDES SUGERIR (id: nombre - para qué):
" + HerramientasWin.Catalogo();

        /// <summary>
        /// Sent as "tools" on every request. Each name here must match a case in Ejecutar, because
        /// any other name gets "Herramienta desconocida." back as its result.
        /// </summary>
        private static readonly List<Dictionary<string, object>> Herramientas = new List<Dictionary<string, object>>
        {
            Herramienta("diagnostico_pc", "Foto del estado del PC: Windows, procesador, memoria RAM libre, días sin reiniciar, discos, programas que arrancan solos y procesos que más memoria usan. Solo lectura. Úsala ante problemas de lentitud, arranque, cuelgues o memoria."),
            Herramienta("sugerir_herramientas", "Muestra al usuario botones para abrir herramientas de Windows (por id del catálogo). Úsala cuando la solución pasa por una de ellas.",
                "ids|array|Ids del catálogo, por ejemplo [\"inicio\", \"tareas\"]"),
            Herramienta("analizar_espacio", "Mide el espacio libre de cada disco y lista las carpetas y archivos que mas ocupan. Solo lectura."),
            Herramienta("buscar_archivos", "Busca archivos del usuario cuyo nombre contenga el texto. Solo lectura.",
                "texto|string|Palabras del nombre del archivo"),
            Herramienta("listar_carpeta", "Lista el contenido de una carpeta (subcarpetas y archivos con su tamano). Solo lectura.",
                "ruta|string|Ruta completa o Descargas, Escritorio, Documentos, Imagenes, Videos, Musica"),
            Herramienta("ver_historial", "Lista los ultimos cambios que hizo EllaNex y si se pueden deshacer. Solo lectura."),
            Herramienta("proponer_limpieza_rapida", "Prepara la limpieza segura de temporales, caches, registros viejos y papelera."),
            Herramienta("proponer_duplicados", "Busca duplicados identicos de 1 MB o mas y prepara mandarlos a cuarentena (recuperables). Tarda varios minutos."),
            Herramienta("proponer_fotos_parecidas", "Compara las fotos por la imagen (no por el nombre) y prepara quitar las casi iguales: ráfagas, copias reenviadas por WhatsApp o guardadas con otra calidad. Se queda la de más calidad; solo marca las casi idénticas y el usuario revisa el resto. Van a cuarentena. Tarda varios minutos la primera vez."),
            Herramienta("proponer_pasar_a_otro_disco", "Si el disco del sistema tiene poco sitio y hay otro disco con espacio, prepara mover a ese disco los vídeos, fotos, música y comprimidos grandes que no se han tocado en un mes (mismas carpetas, con deshacer)."),
            Herramienta("que_ha_crecido", "Mide las carpetas del usuario y las compara con la medición anterior: dice qué ha crecido y cuánto espacio ha perdido cada disco. Úsala cuando pregunten por qué se llena el disco. Solo lectura."),
            Herramienta("programas_sin_usar", "Lista los programas instalados que el usuario no ha abierto en más de 4 meses, con lo que ocupan. Solo lectura; para desinstalar, sugiere la herramienta programas."),
            Herramienta("proponer_instaladores", "Prepara mandar a cuarentena los instaladores viejos (.exe .msi .iso) de las carpetas de Descargas."),
            Herramienta("proponer_ordenar_carpeta", "Prepara ordenar los archivos sueltos de una carpeta en subcarpetas por tipo.",
                "carpeta|string|Ruta completa o Descargas, Escritorio, Documentos"),
            Herramienta("proponer_crear_carpeta", "Prepara crear una carpeta nueva.",
                "ruta|string|Ruta completa de la carpeta nueva"),
            Herramienta("proponer_mover", "Prepara mover archivos o carpetas a otra carpeta.",
                "origenes|array|Rutas completas a mover", "destino|string|Carpeta de destino (ruta completa)"),
            Herramienta("proponer_deshacer", "Prepara deshacer el ultimo cambio de EllaNex."),
            Herramienta("proponer_vaciar_papelera", "Prepara vaciar la papelera de reciclaje."),
            Herramienta("proponer_vaciar_cuarentena", "Prepara vaciar la cuarentena de EllaNex (ya no se podra deshacer)."),
        };

        /// <summary>
        /// Builds one tool entry with a JSON-schema input_schema. Each extra argument is
        /// "name|type|description". The type "array" becomes an array of strings, and any other
        /// type is copied as written. Every parameter is listed as required. Example:
        /// "ruta|string|Ruta..." gives properties.ruta = {type: "string", description: "Ruta..."}
        /// and required = ["ruta"]. With no extra arguments the schema has empty properties and an
        /// empty required list.
        /// </summary>
        private static Dictionary<string, object> Herramienta(string nombre, string desc, params string[] props)
        {
            var p = new Dictionary<string, object>();
            var req = new List<string>();
            foreach (var t in props)
            {
                // Only the first three parts are used, so a '|' inside a description would cut it
                // short. A spec with fewer than three parts throws while the static table is being
                // built.
                var x = t.Split('|');
                if (x[1] == "array")
                    p[x[0]] = new Dictionary<string, object> { { "type", "array" }, { "items", new Dictionary<string, object> { { "type", "string" } } }, { "description", x[2] } };
                else
                    p[x[0]] = new Dictionary<string, object> { { "type", x[1] }, { "description", x[2] } };
                req.Add(x[0]);
            }
            return new Dictionary<string, object>
            {
                { "name", nombre }, { "description", desc },
                { "input_schema", new Dictionary<string, object>
                    { { "type", "object" }, { "properties", p }, { "required", req } } }
            };
        }

        /// <summary>
        /// Only the history is cleared. Sugeridas is left as it is until the next Conversar clears
        /// it.
        /// </summary>
        public void Reiniciar()
        {
            mensajes.Clear();
        }

        /// <summary>
        /// Recuerda la conversación anterior del chat: los últimos 10 turnos,
        /// empezando siempre por el usuario y alternando los papeles. Es lo que
        /// permite "hazlo" después de una propuesta: el agente recuerda qué
        /// había dicho antes y qué le había ofrecido.
        /// </summary>
        public void Recordar(IEnumerable<KeyValuePair<bool, string>> turnos)
        {
            // Key true marks a turn written by the user, and false one written by the assistant.
            // Blank turns are dropped first. Reverse, Take(10), Reverse then keeps the last ten in
            // their original order.
            var ultimos = turnos.Where(x => !string.IsNullOrWhiteSpace(x.Value))
                                .Reverse().Take(10).Reverse();
            mensajes.Clear();
            // Example: turns A1(assistant), U1, U2, A2, U3. A1 is skipped, U1 and U2 are merged as
            // "U1\nU2", and A2 is added. U3 is added and then removed below, leaving [user
            // "U1\nU2", assistant A2].
            foreach (var t in ultimos)
            {
                var rol = t.Key ? "user" : "assistant";
                if (mensajes.Count == 0 && rol != "user") continue;       // ha de empezar por el usuario
                if (mensajes.Count > 0
                    && (string)mensajes[mensajes.Count - 1]["role"] == rol)
                    // Los turnos han de alternar: los seguidos del mismo
                    // que escribe se juntan en uno solo.
                    mensajes[mensajes.Count - 1]["content"] =
                        (string)mensajes[mensajes.Count - 1]["content"] + "\n" + t.Value;
                else
                    mensajes.Add(new Dictionary<string, object>
                        { { "role", rol }, { "content", t.Value } });
            }
            // La conversación termina en la vuelta del agente, nunca en la
            // pregunta del usuario sin respuesta (sería un turno en el aire).
            if (mensajes.Count > 0 && (string)mensajes[mensajes.Count - 1]["role"] == "user")
                mensajes.RemoveAt(mensajes.Count - 1);
        }

        /// <summary>
        /// Adds texto as a user turn and runs up to 8 model rounds. Returns the text blocks of all
        /// rounds, one per line, trimmed. alProponer is called from Ejecutar once for each proposal
        /// that is ready to apply, so one call can report several proposals. cancel is polled
        /// before each round and also passed to the tools. Exceptions from Llamar reach the caller,
        /// and the user turn and any earlier rounds stay in mensajes.
        /// </summary>
        public string Conversar(string texto, Action<Propuesta> alProponer,
                                IProgress<string> prog, Func<bool> cancel)
        {
            // Sets TLS 1.2 as the process-wide protocol before any request is made. Llamar later
            // ORs it in again.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Sugeridas.Clear();
            mensajes.Add(new Dictionary<string, object> { { "role", "user" }, { "content", texto } });
            // The trim runs after the new turn is added. Recortar only removes from the front, so
            // the text just typed is kept.
            Recortar();
            var respuesta = new StringBuilder();

            // The 8-round cap bounds how many times the model can chain tool calls. When it is
            // reached, the text gathered so far is returned.
            for (int vuelta = 0; vuelta < 8; vuelta++)
            {
                // Cancellation is only checked between rounds. A request already sent is waited
                // for, up to Llamar's timeout.
                if (cancel != null && cancel()) break;
                if (prog != null) prog.Report("Pensando...");
                var r = Llamar();
                var bloques = r["content"] as ArrayList;
                // The reply is stored with its full block list, not only its text, because the
                // tool_result entries sent next refer to the tool_use ids inside it.
                mensajes.Add(new Dictionary<string, object> { { "role", "assistant" }, { "content", bloques } });

                var resultados = new ArrayList();
                foreach (Dictionary<string, object> b in bloques)
                {
                    // Text from every round is appended in order. Block types other than text and
                    // tool_use stay in the history but add nothing to the answer.
                    var tipo = b["type"] as string;
                    if (tipo == "text")
                        respuesta.AppendLine(((string)b["text"]).Trim());
                    else if (tipo == "tool_use")
                    {
                        var nombre = (string)b["name"];
                        var entrada = b.ContainsKey("input") ? b["input"] as Dictionary<string, object>
                                                             : new Dictionary<string, object>();
                        if (prog != null) prog.Report("Usando " + nombre.Replace('_', ' ') + "...");
                        string contenido;
                        // An exception from a tool becomes an "Error: ..." result for the model,
                        // so one failing tool does not end the conversation. A null input object
                        // is replaced with an empty dictionary.
                        try { contenido = Ejecutar(nombre, entrada ?? new Dictionary<string, object>(), alProponer, prog, cancel); }
                        catch (Exception e) { contenido = "Error: " + e.Message; }
                        // Example: a 12000-character listing is sent as its first 8000 characters
                        // followed by "\n...(recortado)".
                        if (contenido.Length > 8000) contenido = contenido.Substring(0, 8000) + "\n...(recortado)";
                        resultados.Add(new Dictionary<string, object>
                        {
                            { "type", "tool_result" }, { "tool_use_id", b["id"] }, { "content", contenido }
                        });
                    }
                }
                // The loop goes on while the model asked for tools and got results back, whatever
                // the stop reason (a reply cut at max_tokens may still hold a tool call, and every
                // tool_use needs its tool_result). The results go back as a single user turn, in the
                // same order as the tool_use blocks.
                if (resultados.Count == 0) break;
                mensajes.Add(new Dictionary<string, object> { { "role", "user" }, { "content", resultados } });
            }
            return respuesta.ToString().Trim();
        }

        /// <summary>
        /// Conserva las últimas 12 ida y vueltas, recortando por delante sin
        /// dejar nunca un intercambio a medias.
        /// </summary>
        private void Recortar()
        {
            // 24 messages are 12 exchanges. Each pass drops the first message, then keeps dropping
            // until the front is a user message whose content is a plain string, meaning a typed
            // turn rather than a tool_result list. This way the history never starts with an
            // assistant turn or an orphaned tool result. Example: with 25 messages and a tool
            // round at the front, the typed turn, the tool_use reply, the tool_result turn and the
            // final reply all go, stopping at the next typed turn.
            while (mensajes.Count > 24)
            {
                mensajes.RemoveAt(0);
                while (mensajes.Count > 0 && !(mensajes[0]["role"] as string == "user" &&
                                               mensajes[0]["content"] is string))
                    mensajes.RemoveAt(0);
            }
        }

        private Dictionary<string, object> Llamar()
        {
            // Settings are read on each call, so changes to the model, key or server apply from
            // the next request on.
            var cfg = Ajustes.Instancia;
            // The reply length is capped at 1500 tokens. mensajes itself is serialized, so the
            // body always carries the current history.
            var datos = new Dictionary<string, object>
            {
                { "model", cfg.Modelo }, { "max_tokens", 1500 },
                { "system", Sistema }, { "tools", Herramientas }, { "messages", mensajes }
            };
            var cuerpo = Encoding.UTF8.GetBytes(json.Serialize(datos));
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // An empty key means requests go through the EllaNex licence server, which identifies
            // the licence and reports the remaining credits.
            bool propia = cfg.Clave != "";   // con la clave del usuario hablamos en directo con Anthropic
            // With a user key the request goes to cfg.Servidor. Otherwise it goes to the licence
            // base URL plus "/v1/ia".
            var peticion = (HttpWebRequest)WebRequest.Create(propia ? cfg.Servidor : Licencia.Base + "/v1/ia");
            peticion.Method = "POST";
            peticion.ContentType = "application/json";
            // 120000 ms is two minutes, applied to GetRequestStream and GetResponse.
            peticion.Timeout = 120000;
            // Only the direct path sends the key and version headers. The licence path instead
            // hands the request to Licencia.Identificar.
            if (propia)
            {
                peticion.Headers["x-api-key"] = cfg.Clave;
                peticion.Headers["anthropic-version"] = "2023-06-01";
                peticion.Headers["x-ellanex-version"] = Programa.Version;
            }
            else Licencia.Identificar(peticion);
            try
            {
                // The body is written and its stream closed before GetResponse, which
                // HttpWebRequest requires for a POST with a body.
                using (var subida = peticion.GetRequestStream()) subida.Write(cuerpo, 0, cuerpo.Length);
                using (var resp = (HttpWebResponse)peticion.GetResponse())
                using (var lector = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    // Only the licence path reads the credits header. Its value is passed as-is,
                    // and it is null when the header is missing.
                    if (!propia) Licencia.AnotarCreditos(resp.Headers["x-ellanex-creditos"]);
                    return json.Deserialize<Dictionary<string, object>>(lector.ReadToEnd());
                }
            }
            catch (WebException e)
            {
                // HttpWebRequest throws WebException for non-success status codes too. The body of
                // e.Response is read to pull out a server "error" text. Network failures have no
                // response, so code stays 0.
                string raw = "";
                if (e.Response != null)
                    using (var lector = new StreamReader(e.Response.GetResponseStream()))
                        raw = lector.ReadToEnd();
                int code = e.Response is HttpWebResponse
                    ? (int)((HttpWebResponse)e.Response).StatusCode : 0;
                string msg = "";
                try
                {
                    // Only a top-level "error" holding a string is used. Any other shape, or a
                    // body that does not parse, leaves msg empty.
                    var obj = json.Deserialize<Dictionary<string, object>>(raw);
                    object m;
                    if (obj != null && obj.TryGetValue("error", out m) && m is string) msg = (string)m;
                }
                catch { }
                // This check must come before the general 402 branch. Otherwise an expired licence
                // would zero the credits and show the quota message instead.
                if (code == 402 && msg.Contains("caducado"))
                    throw new Exception(msg + " Mientras, sigo entendiendo las órdenes básicas y puedo enseñarte lo que sobra.");
                if (code == 402)
                {
                    // Passes "0" as if the server had reported no credits left.
                    Licencia.AnotarCreditos("0");
                    // Licencia.Gratis chooses between the trial-limit message and the
                    // monthly-quota message.
                    if (Licencia.Gratis)
                        throw new Exception(Asistente.InvitacionPro("Ya has usado tus "
                            + Ventana.ConsultasPrueba + " consultas de prueba a la IA."));
                    throw new Exception("Has usado las consultas a la IA de este mes. Se recargan cada mes; "
                        + "si las necesitas ya, en Ajustes tienes " + Ventana.PreguntasPaquete
                        + " consultas extra por " + Ventana.PrecioPaquete
                        + ". Mientras, sigo entendiendo las órdenes básicas (\"limpia el PC\", \"qué ocupa más\"...).");
                }
                // A message from the server wins. Otherwise the text depends on whether a user key
                // or the licence was used.
                if (code == 401 || code == 403)
                    throw new Exception(msg != "" ? msg : (propia
                        ? "La clave de la IA no es valida. Revisala en Ajustes."
                        : "Tu licencia no es valida en este equipo. Revisala en Ajustes."));
                if (code == 429)
                    throw new Exception(msg != "" ? msg : "Has hecho muchas consultas seguidas. Espera un minuto.");
                if (msg != "") throw new Exception(msg);
                // A code of 0 (no HTTP response, such as a timeout) shows the exception text.
                // Otherwise the status number is shown, so a 500 with no "error" field gives
                // "(500)".
                throw new Exception("No he podido conectar con la IA (" + (code == 0 ? e.Message : code.ToString()) + "). Revisa tu conexion a internet.");
            }
        }

        /// <summary>
        /// A missing key or a null value gives "", so tools get an empty string rather than null
        /// for absent arguments.
        /// </summary>
        private static string Txt(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }

        /// <summary>
        /// Gives the model the explanation plus at most 60 detail lines. Example: 75 lines become
        /// 60 lines and "... y 15 líneas más".
        /// </summary>
        private static string Resumen(Propuesta p)
        {
            var txt = new StringBuilder();
            txt.AppendLine(p.Explicacion);
            foreach (var l in p.Detalle.Take(60)) txt.AppendLine(l);
            if (p.Detalle.Count > 60) txt.AppendLine($"... y {p.Detalle.Count - 60} líneas más");
            return txt.ToString();
        }

        /// <summary>
        /// Read-only tools return their text straight from the switch. Proposal tools break out
        /// with prop set, and the shared tail decides whether to hand it to alProponer. Nothing is
        /// applied here.
        /// </summary>
        private string Ejecutar(string nombre, Dictionary<string, object> e, Action<Propuesta> alProponer,
                                IProgress<string> prog, Func<bool> cancel)
        {
            Propuesta prop = null;
            switch (nombre)
            {
                case "diagnostico_pc":
                    return Diagnostico.Informe();

                case "sugerir_herramientas":
                    var validas = new List<string>();
                    object ids;
                    // Only ids that HerramientasWin.Por recognises are kept, and a missing or
                    // non-array "ids" keeps none. Within one Conversar, Sugeridas gathers ids from
                    // every such call without duplicates.
                    if (e.TryGetValue("ids", out ids) && ids is ArrayList)
                        foreach (object v in (ArrayList)ids)
                            if (HerramientasWin.Por(v.ToString()) != null) validas.Add(v.ToString());
                    foreach (string v in validas)
                        if (!Sugeridas.Contains(v)) Sugeridas.Add(v);
                    return validas.Count == 0 ? "Ningún id válido. Usa los del catálogo."
                        : "El usuario verá botones para abrir: " + string.Join(", ",
                        validas.Select(v => HerramientasWin.Por(v).Nombre)) + ".";

                case "analizar_espacio":
                    return Resumen(Motor.Espacio(prog, cancel));

                case "buscar_archivos":
                    return Resumen(Motor.Buscar(Txt(e, "texto"), prog, cancel));

                case "ver_historial":
                    var txt = new StringBuilder();
                    // Takes the first 15 entries Historial.Todas returns. An undone entry shows
                    // "(deshecha)" even if it could also be undone.
                    foreach (Accion a in Historial.Todas().Take(15))
                        txt.AppendLine(a.Fecha.ToString("dd/MM HH:mm") + "  " + a.Titulo + "  "
                            + Util.Tamano(a.Bytes) + (a.Deshecha ? "  (deshecha)" : a.SePuedeDeshacer ? "  (se puede deshacer)" : ""));
                    return txt.Length == 0 ? "Todavia no hay cambios." : txt.ToString();

                case "listar_carpeta":
                    // ResolverCarpeta takes a full path or a folder name from the tool's
                    // description. Null means it could not be resolved.
                    var carp = Motor.ResolverCarpeta(Txt(e, "ruta"));
                    if (carp == null) return "No existe esa carpeta.";
                    var sb = new StringBuilder("Contenido de " + carp + ":\n");
                    try
                    {
                        var dir = new DirectoryInfo(carp);
                        // At most 80 subfolders and the 120 largest files are listed. If reading
                        // fails partway, the lines added so far are kept and the error text is
                        // appended.
                        foreach (var d in dir.GetDirectories().Take(80)) sb.AppendLine("[carpeta] " + d.Name);
                        foreach (var f in dir.GetFiles().OrderByDescending(x => x.Length).Take(120))
                            sb.AppendLine(Util.Tamano(f.Length) + "  " + f.Name + "  " + f.LastWriteTime.ToString("dd/MM/yyyy"));
                    }
                    catch (Exception ex) { sb.AppendLine("No se puede leer: " + ex.Message); }
                    return sb.ToString();

                // These cases only build a proposal. Whether it reaches the user is decided after
                // the switch.
                case "proponer_limpieza_rapida":  prop = Motor.LimpiezaRapida(prog); break;
                case "proponer_duplicados":       prop = Motor.Duplicados(prog, cancel); break;
                case "proponer_instaladores":     prop = Motor.Instaladores(prog); break;
                case "proponer_fotos_parecidas":  prop = Extras.FotosParecidas(prog, cancel); break;
                case "proponer_pasar_a_otro_disco": prop = Extras.PasarAOtroDisco(prog, cancel); break;
                case "que_ha_crecido":            return Resumen(Extras.QueHaCrecido(prog, cancel));
                case "programas_sin_usar":        return Resumen(Extras.ProgramasSinUsar(prog, cancel));
                case "proponer_vaciar_papelera":  prop = Motor.VaciarPapelera(); break;
                case "proponer_deshacer":         prop = Motor.DeshacerUltima(); break;
                case "proponer_vaciar_cuarentena":prop = Motor.VaciarCuarentena(); break;

                case "proponer_ordenar_carpeta":
                    var carpeta = Motor.ResolverCarpeta(Txt(e, "carpeta"));
                    if (carpeta == null) return "No existe esa carpeta.";
                    prop = Motor.Ordenar(carpeta);
                    break;

                case "proponer_crear_carpeta":
                    prop = Motor.CrearCarpeta(Txt(e, "ruta"));
                    break;

                case "proponer_mover":
                    var orig = new List<string>();
                    object o;
                    if (e.TryGetValue("origenes", out o) && o is ArrayList)
                        foreach (object v in (ArrayList)o) orig.Add(v.ToString());
                    prop = Motor.Mover(orig, Txt(e, "destino"));
                    break;

                default:
                    return "Herramienta desconocida.";
            }

            // A proposal marked SoloInforme, or one with no Aplicar action, is returned as text
            // only and never passed to alProponer.
            if (prop.SoloInforme || prop.Aplicar == null) return "No hay nada que aplicar. " + Resumen(prop);
            alProponer(prop);
            // The reply tells the model that nothing has been done yet, in line with the system
            // prompt's rule never to claim a change was made.
            return "PROPUESTA PREPARADA (el usuario la ve con un botón Aplicar; todavía NO se ha hecho nada):\n" + Resumen(prop);
        }
    }
}
