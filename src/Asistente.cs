/*
 * Turns a person's free-text request into a Respuesta for the basic mode using only local
 * regular-expression rules, with no AI involved. Interpretar normalizes the text and strips a
 * leading greeting and courtesy phrase. It then runs an ordered chain of checks and returns at the
 * first one that matches: confirmations, quarantine and undo requests, an optional hand-off to the
 * AI, opening tools, the Problemas table, and file jobs such as cleaning, searching, ordering and
 * creating folders. The longer jobs are not run here; each is wrapped as a Tarea delegate that
 * calls Motor or Extras. Hay supplies word-start matching for most checks, and Recortar maps
 * matched normalized fragments back to the person's own spelling. When nothing matches, the result
 * is flagged for the AI and carries the Pro plan offer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;

namespace EllaNex
{
    /// <summary>Lógica del asistente en modo básico.
    /// Interpreta lo que escribe la persona y le explica el qué y el porqué antes de ofrecer una acción.</summary>
    public static class Asistente
    {
        public const string Ayuda =
            "En el modo b\u00e1sico puedo hacer esto (escr\u00edbelo como quieras):\n" +
            "  - \"limpia el PC\" o \"limpieza r\u00e1pida\": temporales, cach\u00e9s y papelera\n" +
            "  - cu\u00e9ntame un problema: \"va lento\", \"tarda en arrancar\", \"no tengo sonido\", \"quiero hacer una partici\u00f3n\"...\n" +
            "  - \"abre el administrador de tareas\" (o cualquier herramienta de Windows)\n" +
            "  - \"busca duplicados\": copias repetidas de tus archivos\n" +
            "  - \"fotos casi iguales\": r\u00e1fagas y copias de WhatsApp aunque no sean id\u00e9nticas\n" +
            "  - \"instaladores viejos\": .exe y .msi olvidados en Descargas\n" +
            "  - \"\u00bfpor qu\u00e9 se me llena el disco?\": qu\u00e9 ha crecido desde la \u00faltima vez\n" +
            "  - \"pasa archivos al otro disco\": si C est\u00e1 lleno y tienes otro disco con sitio\n" +
            "  - \"programas que no uso\": los que llevas meses sin abrir\n" +
            "  - \"qu\u00e9 ocupa m\u00e1s\": las carpetas y archivos m\u00e1s pesados\n" +
            "  - \"ordena Descargas\" (o Escritorio, Documentos, o una ruta)\n" +
            "  - \"busca factura luz\": encontrar archivos por nombre\n" +
            "  - \"crea la carpeta Facturas 2026 en Documentos\"\n" +
            "  - \"deshaz\": volver atr\u00e1s lo \u00faltimo\n" +
            "  - \"\u00bfqu\u00e9 has quitado?\" o \"\u00bfqu\u00e9 hay en la cuarentena?\"\n" +
            "  - \"vac\u00eda la papelera\" / \"vac\u00eda la cuarentena\"\n" +
            "Siempre te explico lo que voy a hacer y no toco nada hasta que pulses Aplicar.";

        /// <summary>Problemas habituales de Windows y qué hace el asistente con cada uno.
        /// Cada entrada explica primero el motivo y luego las herramientas a las que lleva.</summary>
        private static readonly List<Problema> Problemas = new List<Problema>
        {
            new Problema(new[] {
                "recomiendas", "recomendacion", "recomiendame", "que me sugieres",
                "un consejo", "que hago", "por donde empiezo", "mejorar mi (pc|ordenador)",
                "dejar el pc a punto", "mantenimiento"},
                "Te recomiendo empezar por una limpieza r\u00e1pida: la preparo ahora y t\u00fa decides con Aplicar.\n" +
                "Si adem\u00e1s tarda en arrancar, quita los programas que se abren solos:\n[[abrir:inicio]]",
                new[] { "inicio" }, true),

            new Problema(new[] {
                "particion", "particiones", "particionar", "formatear (el |un |la )?disco",
                "formatea (el |un |la )?disco", "letra de (la )?unidad", "disco nuevo",
                "no aparece el disco", "no me sale el disco", "ampliar (la )?unidad",
                "ampliar el disco", "unir particiones"},
                "Las particiones se hacen con Administraci\u00f3n de discos, la herramienta oficial de Windows. " +
                "Yo no las toco: un error ah\u00ed puede borrar un disco entero y no hay cuarentena que lo deshaga.\n\n" +
                "1. Primero haz una copia de lo importante:\n[[abrir:copia]]\n" +
                "2. Abre Administraci\u00f3n de discos. Para hacer sitio a una partici\u00f3n nueva: " +
                "clic derecho en C: > Reducir volumen. En el espacio libre que queda: clic derecho > " +
                "Nuevo volumen simple. Desde ah\u00ed tambi\u00e9n cambias letras o preparas un disco nuevo (Inicializar).\n" +
                "[[abrir:discos]]\n" +
                "3. Al terminar, la unidad nueva aparece en el Explorador; no hace falta reiniciar.",
                new[] { "copia", "discos" }, false),

            new Problema(new[] {
                "tarda (mucho )?en (arrancar|encender|iniciar)", "arranque lento",
                "arranca lento", "enciende lento", "tarda en arrancar", "al encender"},
                "Lo que m\u00e1s alarga el arranque son los programas que se abren solos al encender.\n\n" +
                "1. Desactiva los que no necesites nada m\u00e1s encender " +
                "(no se desinstalan, solo dejan de arrancar solos):\n[[abrir:inicio]]\n" +
                "2. Reinicia para notar la diferencia:\n[[reiniciar]]\n" +
                "3. Si sigue lento, mira en el Administrador de tareas qu\u00e9 programa gasta m\u00e1s al arrancar:\n" +
                "[[abrir:tareas]]\n" +
                "Mientras, reviso la basura que tambi\u00e9n ralentiza...",
                new[] { "inicio", "tareas" }, true),

            new Problema(new[] {
                "va lento", "muy lento", "lentitud", "se congela", "se queda pillado",
                "va a tirones", "se ralentiza", "acelera", "optimiza", "optimizar", "mas rapido", "rendimiento"},
                "Para que vaya m\u00e1s r\u00e1pido, por orden de lo que m\u00e1s ayuda:\n\n" +
                "1. Mira qu\u00e9 programa est\u00e1 gastando procesador o memoria y ci\u00e9rralo:\n[[abrir:tareas]]\n" +
                "2. Quita los programas que se abren solos al encender:\n[[abrir:inicio]]\n" +
                "3. Si est\u00e1 enchufado, elige el modo de energ\u00eda de mejor rendimiento:\n[[abrir:energia]]\n" +
                "4. En un PC antiguo, quitar los efectos visuales lo hace m\u00e1s \u00e1gil:\n[[abrir:efectos]]\n" +
                "5. Reinicia para aplicar los cambios:\n[[reiniciar]]\n" +
                "Y yo limpio la basura: reviso temporales, cach\u00e9s y papelera...",
                new[] { "tareas", "inicio", "energia", "efectos" }, true),

            new Problema(new[] {
                "disco al 100", "disco al cien", "el disco va a tope", "uso de disco"},
                "Cuando el disco est\u00e1 al 100 % casi siempre es un programa concreto " +
                "(una actualizaci\u00f3n, el antivirus, una sincronizaci\u00f3n).\n\n" +
                "1. En el Administrador de tareas, ordena por la columna Disco y ver\u00e1s cu\u00e1l es:\n[[abrir:tareas]]\n" +
                "2. Si no queda claro, el Monitor de recursos lo muestra con m\u00e1s detalle:\n[[abrir:recursos]]\n" +
                "3. Si es Windows Update, d\u00e9jalo terminar y reinicia:\n[[reiniciar]]",
                new[] { "tareas", "recursos" }, false),

            new Problema(new[] {
                "desinstala", "desinstalar", "quitar (un |el |los )?programas?",
                "programas que no uso", "borrar (un |el |los )?programas?", "eliminar (un |el |los )?programas?"},
                "Los programas se quitan desde Aplicaciones instaladas, as\u00ed se van enteros, con sus restos, " +
                "y no se rompe nada.\n\n" +
                "1. Busca el que no uses, pulsa los tres puntos y Desinstalar:\n[[abrir:programas]]\n" +
                "2. Despu\u00e9s dime \"limpia el PC\" y quito los restos que hayan quedado.",
                new[] { "programas" }, false),

            new Problema(new[] {
                "actualiza(r)? windows", "actualizaciones(?! antiguas)", "windows update", "actualizar el pc"},
                "Conviene tener Windows al d\u00eda: las actualizaciones arreglan fallos y cierran agujeros de seguridad.\n\n" +
                "1. Abre Windows Update y pulsa Buscar actualizaciones:\n[[abrir:actualizaciones]]\n" +
                "2. Cuando termine de instalar, reinicia:\n[[reiniciar]]",
                new[] { "actualizaciones" }, false),

            new Problema(new[] {
                "virus", "malware", "antivirus", "hackead", "troyano", "publicidad rara",
                "anuncios raros", "me han hackeado"},
                "Windows ya trae un antivirus bueno, no hace falta instalar otro.\n\n" +
                "1. Abre Seguridad de Windows > Protecci\u00f3n antivirus > Opciones de examen > Examen completo. " +
                "Tarda un rato, pero revisa todo el PC:\n[[abrir:seguridad]]\n" +
                "2. Revisa si hay programas que no recuerdas haber instalado y qu\u00edtalos:\n[[abrir:programas]]\n" +
                "3. Reinicia al terminar:\n[[reiniciar]]",
                new[] { "seguridad", "programas" }, false),

            new Problema(new[] {
                "pantallazo", "pantalla azul", "se cuelga", "se reinicia solo", "se apaga solo",
                "se bloquea", "error critico", "se cierra solo"},
                "Vamos a averiguar por qu\u00e9 falla:\n\n" +
                "1. El Monitor de confiabilidad muestra un calendario con cada fallo y el programa que lo caus\u00f3:\n" +
                "[[abrir:confiabilidad]]\n" +
                "2. Pon Windows al d\u00eda, que corrige muchos cuelgues:\n[[abrir:actualizaciones]]\n" +
                "3. Si son pantallazos azules frecuentes, comprueba la memoria RAM " +
                "(te pedir\u00e1 reiniciar; guarda antes lo que tengas abierto):\n[[abrir:memoria]]",
                new[] { "confiabilidad", "actualizaciones", "memoria" }, false),

            new Problema(new[] {
                "driver", "drivers", "controlador", "controladores", "no funciona el (raton|teclado|usb|microfono)",
                "no detecta", "no reconoce", "tarjeta grafica"},
                "Cuando un aparato no funciona suele ser el driver:\n\n" +
                "1. En el Administrador de dispositivos, busca el que tenga un aviso amarillo y haz clic derecho > " +
                "Actualizar controlador:\n[[abrir:dispositivos]]\n" +
                "2. Windows Update tambi\u00e9n instala drivers (mira en Opciones avanzadas > Actualizaciones opcionales):\n" +
                "[[abrir:actualizaciones]]\n" +
                "3. Reinicia para que el driver nuevo se cargue:\n[[reiniciar]]",
                new[] { "dispositivos", "actualizaciones" }, false),

            new Problema(new[] {
                "internet", "wifi", "wi fi", "la red", "no tengo conexion", "sin conexion",
                "no carga las paginas"},
                "Vamos por orden con la conexi\u00f3n:\n\n" +
                "1. Los Solucionadores de problemas arreglan solos muchos fallos de internet:\n[[abrir:solucionar]]\n" +
                "2. Si sigue igual, en Red e Internet, abajo del todo, Restablecimiento de red lo deja como nuevo:\n" +
                "[[abrir:red]]\n" +
                "3. Reinicia el PC (y si puedes, tambi\u00e9n el router):\n[[reiniciar]]",
                new[] { "solucionar", "red" }, false),

            new Problema(new[] {
                "sonido", "audio", "altavoz", "altavoces", "auriculares", "no se oye", "microfono"},
                "1. En Sonido elige por d\u00f3nde sale el audio (altavoces o auriculares) y por d\u00f3nde entra el micr\u00f3fono:\n" +
                "[[abrir:sonido]]\n" +
                "2. Si sigue sin o\u00edrse, el Solucionador de problemas de audio lo revisa solo:\n[[abrir:solucionar]]",
                new[] { "sonido", "solucionar" }, false),

            new Problema(new[] {
                "impresora", "imprimir", "no imprime", "escaner"},
                "1. En Impresoras y esc\u00e1neres a\u00f1ade la impresora o, si no imprime, entra en ella y pulsa " +
                "Ejecutar el solucionador de problemas:\n[[abrir:impresoras]]\n" +
                "2. Si no aparece, reinicia el PC y la impresora:\n[[reiniciar]]",
                new[] { "impresoras" }, false),

            new Problema(new[] { "bluetooth" },
                "1. Abre Bluetooth y dispositivos y pulsa Agregar dispositivo, con el aparato en modo emparejar:\n" +
                "[[abrir:bluetooth]]",
                new[] { "bluetooth" }, false),

            new Problema(new[] {
                "resolucion", "brillo", "dos monitores", "segundo monitor", "letra (muy )?pequena",
                "texto pequeno", "se ve pequeno", "se ve grande"},
                "1. En Pantalla cambias la resoluci\u00f3n, el tama\u00f1o del texto (Escala), el brillo y la " +
                "configuraci\u00f3n de varios monitores:\n[[abrir:pantalla]]",
                new[] { "pantalla" }, false),

            new Problema(new[] {
                "copia de seguridad", "backup", "copias de seguridad", "no perder mis archivos"},
                "1. La copia de seguridad de Windows guarda tus carpetas en OneDrive o en un disco externo:\n" +
                "[[abrir:copia]]\n" +
                "2. Y antes de un cambio grande, crea un punto de restauraci\u00f3n: si algo sale mal, Windows vuelve atr\u00e1s:\n" +
                "[[abrir:puntos]]",
                new[] { "copia", "puntos" }, false),

            new Problema(new[] {
                "punto de restauracion", "puntos de restauracion", "restaurar sistema", "restaurar el sistema"},
                "1. En Protecci\u00f3n del sistema pulsa Crear para guardar un punto de restauraci\u00f3n, " +
                "o Restaurar sistema para volver a uno anterior. Tus documentos no se tocan:\n[[abrir:puntos]]",
                new[] { "puntos" }, false),

            new Problema(new[] {
                "formatear el pc", "formatear el ordenador", "reinstalar windows",
                "restablecer (el pc|windows|el ordenador)", "dejarlo de fabrica", "como nuevo"},
                "Dejar Windows como nuevo borra los programas, as\u00ed que vamos con cuidado:\n\n" +
                "1. Haz antes una copia de seguridad de tus archivos:\n[[abrir:copia]]\n" +
                "2. Despu\u00e9s, en Recuperaci\u00f3n > Restablecer este PC, elige Mantener mis archivos:\n[[abrir:recuperacion]]",
                new[] { "copia", "recuperacion" }, false),

            new Problema(new[] { "bateria", "modo de energia", "plan de energia", "se calienta" },
                "1. En Energ\u00eda y bater\u00eda elige Mejor rendimiento cuando est\u00e9 enchufado, o Ahorro de bater\u00eda:\n" +
                "[[abrir:energia]]\n" +
                "2. Si se calienta mucho, mira qu\u00e9 programa est\u00e1 forzando el procesador:\n[[abrir:tareas]]",
                new[] { "energia", "tareas" }, false),

            new Problema(new[] {
                "windows old", "windows\\.old", "actualizaciones antiguas",
                "archivos del sistema", "archivos de windows"},
                "1. Abre el Liberador de espacio de Windows, pulsa Limpiar archivos del sistema y marca Windows.old " +
                "y las actualizaciones antiguas:\n[[abrir:liberador]]\n" +
                "2. Para que Windows lo haga solo a partir de ahora, activa el Sensor de almacenamiento:\n" +
                "[[abrir:almacenamiento]]",
                new[] { "liberador", "almacenamiento" }, false),

            new Problema(new[] {
                "que pc tengo", "que procesador", "cuanta ram tengo", "cuanta memoria tengo",
                "que windows tengo", "caracteristicas del pc", "modelo del pc"},
                "", new[] { "informacion" }, false),
        };

        /// <summary>Nombre que usa la persona → clave de herramienta.</summary>
        private static readonly Dictionary<string, string> NombresHerramienta = new Dictionary<string, string>
        {
            {"administrador de tareas", "tareas"}, {"gestor de tareas", "tareas"},
            {"aplicaciones de inicio", "inicio"}, {"programas de inicio", "inicio"},
            {"administracion de discos", "discos"}, {"administrador de discos", "discos"},
            {"gestor de discos", "discos"}, {"particiones", "discos"},
            {"windows update", "actualizaciones"}, {"actualizaciones", "actualizaciones"},
            {"seguridad de windows", "seguridad"}, {"antivirus", "seguridad"}, {"defender", "seguridad"},
            {"visor de eventos", "eventos"}, {"servicios", "servicios"},
            {"administrador de dispositivos", "dispositivos"},
            {"monitor de recursos", "recursos"}, {"monitor de confiabilidad", "confiabilidad"},
            {"liberador", "liberador"}, {"aplicaciones instaladas", "programas"},
            {"programas instalados", "programas"}, {"informacion del sistema", "informacion"},
            {"configuracion de pantalla", "pantalla"}, {"impresoras", "impresoras"},
            {"bluetooth", "bluetooth"}, {"punto de restauracion", "puntos"},
            {"proteccion del sistema", "puntos"}, {"desfragmentar", "optimizar"},
            {"optimizar unidades", "optimizar"}, {"sonido", "sonido"},
        };

        /// <summary>Ofrecimiento del plan Pro.</summary>
        public static string InvitacionPro(string motivo)
        {
            // The plan wording is fixed text in this method, with the lowest price from Ventana. The
            // motivo passed in is placed first, followed by a space.
            return motivo + " Con un plan de EllaNex (desde " + Ventana.PrecioEsencial + ", con consultas a la IA cada mes) " +
                "te contesto cualquier pregunta sobre tu PC como un t\u00e9cnico, mirando tu ordenador, y aplico " +
                "los cambios con un clic. Los tienes en Ajustes.\n\n" +
                "Ahora mismo puedo con \u00f3rdenes como \"limpia el PC\", \"va lento\", \"qu\u00e9 ocupa m\u00e1s\" u \"ordena Descargas\".";
        }

        /// <summary>¿Alguna de las palabras aparece al principio de una palabra del texto?</summary>
        private static bool Hay(string t, params string[] ps)
        {
            // Each pattern is a regex fragment prefixed with \b but with no closing boundary, so
            // it matches at the start of a word and may run into a longer word: "limpia" also hits
            // "limpiar", and "duplicad" hits "duplicados". Fragments can carry their own groups,
            // lookaheads or an end anchor, as in "herramientas$". The method returns true as soon
            // as any fragment matches, and false when none is given.
            return ps.Any(p => Regex.IsMatch(t, @"\b" + p));
        }

        /// <summary>Interpreta la petición de la persona en modo básico (reglas locales, sin IA).</summary>
        public static Respuesta Interpretar(string original)
        {
            // Applies the same rules with hayIA set to false, so the early hand-off of open
            // questions is skipped; the final fallback still sets PasarAIA.
            return Interpretar(original, false);
        }

        /// <summary>
        /// The checks run in a fixed order, and the first one that matches fills the Respuesta and
        /// returns, so moving a block changes the meaning. For example, a question about past
        /// cleaning must be caught before the cleaning keywords, and the Problemas table before the
        /// generic papelera, duplicate and space rules. Each branch sets only some fields: Texto
        /// for a reply, Especial for aplicar, cancelar or herramientas, AbrirYa for a tool,
        /// Herramientas for suggested tools, Tarea for deferred work, and PasarAIA for the AI.
        /// </summary>
        public static Respuesta Interpretar(string original, bool hayIA)
        {
            var r = new Respuesta();
            // t is the normalized text used for every match. The patterns in this method are
            // written in lowercase without accents, so they rely on Util.Normalizar producing that
            // form. original is kept so that names and paths can later be copied back with the
            // person's capitals and accents through Recortar.
            string t = Util.Normalizar(original).Trim();

            // An empty or blank message gets the help text and nothing else.
            if (t == "")
            {
                r.Texto = Ayuda;
                return r;
            }

            // "Hola, limpia el PC" / "Hola, ¿cuánto espacio tengo?":
            // el saludo no impide hacer la orden. Solo responde de palabra si no hay nada más que pedir.
            Match saludo = Regex.Match(t, "^(hola|buenas( tardes| noches)?|buenos dias|hey|ey|oye)\\b[\\s,.!]*");
            // The match also takes in trailing spaces, commas, dots and exclamation marks. For
            // "hola, limpia el pc" the greeting covers "hola, " (6 characters), and t becomes
            // "limpia el pc".
            if (saludo.Success)
            {
                // If the greeting spans the whole text, as in "buenas noches!", no order is left,
                // and the reply is the help text preceded by a greeting.
                if (saludo.Length >= t.Length)
                {
                    r.Texto = "Hola. " + Ayuda;
                    return r;
                }
                t = t.Substring(saludo.Length).Trim();
                // The same number of characters is cut from original, so both strings start at the
                // request itself and Recortar can line them up. Math.Min keeps Substring in range
                // if original is shorter.
                original = original.Substring(Math.Min(original.Length, saludo.Length)).Trim();
            }

            // Peticiones de cortesía que no cambian el sentido: "¿puedes limpiar?" es "limpia".
            t = Regex.Replace(t, "^(por favor|porfa|me puedes|puedes|podrias|quiero que|necesito que)\\s+", "").Trim();

            // Preguntas de explicación: van antes de "limpia|limpiar", o se ejecutaría la orden en vez de responder.
            if (Hay(t, "ayuda(?!\\w* a )", "que puedes", "que sabes", "como funciona", "menu", "que haces", "para que sirves")) { r.Texto = Ayuda; return r; }

            // d is t without surrounding spaces and punctuation, and it is used for the one-word
            // replies below. Those patterns must match the whole of d, so "no" cancels but "no
            // tengo sonido" does not.
            string d = t.Trim(' ', '.', '!', '?', ',');
            // A bare confirmation sets Especial to "aplicar" with no text. "vale" on its own is
            // not listed here but in the thanks list below, so it only gets a polite reply.
            if (Regex.IsMatch(d, "^(si|sii+|vale si|si hazlo|hazlo|aplica|aplicalo|aplicar|adelante|dale|venga|ok hazlo|de acuerdo hazlo|confirmo|si, aplica|si aplica)$"))
            { r.Especial = "aplicar"; return r; }
            // A bare refusal sets Especial to "cancelar"; "para" counts only when it is the whole
            // message.
            if (Regex.IsMatch(d, "^(cancela|cancelar|cancelalo|para|parar|paralo|detente|stop|no|no gracias|dejalo|olvidalo|mejor no|no lo hagas|ahora no)$"))
            { r.Especial = "cancelar"; return r; }
            // Acknowledgements, optionally followed by "gracias", get a short reply and no action.
            if (Regex.IsMatch(d, "^(gracias|muchas gracias|genial|perfecto|vale|ok|okey|de acuerdo|entendido|guay|bien|muy bien|estupendo)( gracias)?$"))
            { r.Texto = "De nada. Si necesitas algo más, aquí estoy."; return r; }
            // Farewells likewise get only a reply.
            if (Regex.IsMatch(d, "^(adios|hasta luego|chao|nos vemos|hasta manana)$"))
            { r.Texto = "Hasta luego. Tu PC queda en buenas manos."; return r; }

            // The number of days is read from Ajustes.Instancia.DiasCuarentena each time this text
            // is built, so the reply follows the current setting.
            if (Hay(t, "que es la cuarentena", "para que (sirve|es) la cuarentena", "como funciona la cuarentena"))
            { r.Texto = "La cuarentena es una carpeta oculta (EllaNexCuarentena) en cada disco. Cuando quito duplicados " +
                        "o instaladores no los borro: los muevo ah\u00ed. Durante " + Ajustes.Instancia.DiasCuarentena +
                        " d\u00edas puedes recuperarlos desde Historial o dici\u00e9ndome \"deshaz\". Pasado ese tiempo se borran solos, " +
                        "o antes si me dices \"vac\u00eda la cuarentena\".";
              return r; }
            // Answers questions about safety or damage. Both explanation checks come before the
            // quarantine and cleaning rules, so "es seguro vaciar la cuarentena" is answered
            // rather than acted on.
            if (Hay(t, "es seguro", "puedo fiarme", "me vas a borrar", "borras algo", "es peligroso", "romper", "estropear"))
            { r.Texto = "Si. Nunca toco Windows, Archivos de programa, AppData ni las carpetas que protejas en Ajustes. " +
                        "Antes de cambiar nada te enseño la lista y espero a que pulses Aplicar. Los temporales y cachés se " +
                        "borran porque los programas los vuelven a crear; tus archivos (duplicados, instaladores) van a la " +
                        "cuarentena y se pueden recuperar. Y cualquier orden o movimiento se puede deshacer.";
              return r; }

            // "qué tipo de cuarentena has limpiado": pregunta sobre algo ya hecho -> informe de lo quitado
            bool esPregunta = original.Contains("?") || Regex.IsMatch(t, @"^(que|cual|cuales|cuanto|cuantos|como|donde|por que|puedes decirme|dime|me dices|hay|has|habia)\b");
            // esPasado looks for past forms of cleaning and removing. "quitado", "borrado" or
            // "eliminado" on its own is enough, so "¿qué se ha borrado?" counts.
            bool esPasado = Hay(t, "limpiamos", "limpiado", "limpiaste", "acabamos", "has quitado", "has borrado", "has eliminado",
                                "quitaste", "borraste", "has hecho", "hiciste", "se ha borrado", "quitado", "borrado", "eliminado");
            // Questions, and phrases like "que has" even without a question mark, go on to the
            // report test. If that inner test fails, control falls through to the later rules.
            if (esPregunta || Hay(t, "que tipo", "que has", "que hiciste", "que se ha", "dime que"))
            {
                // Questions that look back on past work, or that mention basura or cuarentena
                // without asking to empty or clean them, only produce a report. Nothing in this
                // branch changes the disk.
                if (esPasado || (Hay(t, "basura", "cuarentena") && !Hay(t, "vacia", "vaciar", "limpia", "borra", "elimina", "libera")))
                { r.Texto = "Miro qu\u00e9 he quitado y qu\u00e9 hay en la cuarentena..."; r.Tarea = (p, c) => Motor.InformeCuarentena(); return r; }
            }

            // deshacer
            if (Hay(t, "deshaz", "deshacer", "vuelve atras", "volver atras", "recupera", "restaura(?!cion|r (el )?sistema)", "me he equivocado"))
            { r.Texto = "Miro qué fue lo último que hice..."; r.Tarea = (p, c) => Motor.DeshacerUltima(); return r; }

            // cuarentena
            if (Hay(t, "cuarentena"))
            {
                // Undo is tested just before this block, so "recupera lo de la cuarentena" undoes
                // instead of reaching here. Within a quarantine request, any emptying verb chooses
                // VaciarCuarentena.
                bool vaciar = Hay(t, "vacia", "vaciar", "borra", "elimina", "libera");
                if (vaciar) { r.Texto = "Reviso la cuarentena..."; r.Tarea = (p, c) => Motor.VaciarCuarentena(); return r; }
                // Any other mention of the quarantine gets the same report used for questions
                // about past work.
                r.Texto = "Miro qué hay en la cuarentena..."; r.Tarea = (p, c) => Motor.InformeCuarentena(); return r;
            }

            // === Modo experto con IA: preguntas abiertas ===
            // Si no es una orden concreta de este modo básico y parece una pregunta o una petición libre,
            // se la paso al Pro para que se comporte como un técnico que ve el PC.
            if (hayIA)
            {
                // Runs only when the AI is available. A message looks like a question if it has
                // "?" or "¿", or starts with a question or advice word such as "deberia" or "es
                // normal".
                bool parecePregunta = original.Contains("?") || original.Contains("¿")
                    || Regex.IsMatch(t, @"^(como|que|cual|cuales|cuanto|cuanta|cuantos|por que|porque|puedo|deberia|es normal|me recomiendas|sabes|explica|explicame)\b");
                // esOrden lists words that the later rules of this method handle, so "¿qué ocupa
                // más?" or "¿dónde está la factura?" stays local instead of going to the AI.
                bool esOrden = Hay(t, "ocupa", "ocupan", "ocupando", "duplicad", "repetid", "copias", "instalador", "papelera",
                                      "cuarentena", "busca", "buscame", "encuentra", "donde esta", "donde estan",
                                      "ordena", "organiza", "deshaz", "crea", "limpieza rapida", "limpia", "libera", "libre", "libres", "queda", "quedan", "parecid", "casi iguales", "rafaga",
                                      "otro disco", "crecido", "se llena", "se me llena", "llenando", "no uso", "no utilizo", "olvidad", "sin usar",
                                      "avisame", "vigila");
                // Open questions without such words go to the AI with empty text. For example,
                // "¿por qué se calienta?" goes to the AI even though the Problemas table has an
                // entry for "se calienta".
                if (parecePregunta && !esOrden)
                { r.PasarAIA = true; r.Texto = ""; return r; }
            }

            // abrir una herramienta de Windows
            if (Regex.IsMatch(t, @"^(abre|abreme|abrir|lanza|ejecuta|ensename|muestrame)\b"))
            {
                // Only reached for messages starting with an opening verb. Each known name is
                // looked for anywhere in t with plain Contains, and the first one found while
                // enumerating the dictionary wins. If none is found, nothing is returned here and
                // the later rules still run.
                foreach (var kv in NombresHerramienta)
                {
                    if (t.Contains(kv.Key))
                    {
                        // The dictionary value is a tool key that HerramientasWin.Por resolves;
                        // the reply is built from its Nombre, Para and optional Aviso.
                        var h = HerramientasWin.Por(kv.Value);
                        // AbrirYa carries the tool key instead of a Tarea, and the reply announces
                        // the opening in the present tense.
                        r.AbrirYa = kv.Value;
                        // The warning line is added only when the tool has an Aviso.
                        r.Texto = "Abro " + h.Nombre + ". " + h.Para + (h.Aviso != null ? "\nOjo: " + h.Aviso : "");
                        return r;
                    }
                }
            }
            // General requests for Windows tools switch to the tools page through Especial;
            // "herramientas$" matches only when the text ends with that word.
            if (Hay(t, "herramientas de windows", "herramientas del sistema", "panel de control", "configuracion de windows", "herramientas$"))
            { r.Especial = "herramientas"; r.Texto = "Te abro la página Herramientas: están agrupadas por lo que quieres hacer, con una explicación de cada una."; return r; }

            // fotos muy parecidas
            if (Hay(t, "parecid", "casi iguales", "casi identic", "similares", "rafaga"))
            {
                // Near-duplicate photos are checked before the duplicate rule, so "copias
                // parecidas" gets the image comparison rather than the exact-content search.
                r.Texto = "Comparo tus fotos mirando la imagen, no el nombre. " +
                          "La primera vez tarda unos minutos...";
                // Both delegate arguments, p and c, are passed on to Extras; the comparison runs
                // only when the Tarea is invoked.
                r.Tarea = (p, c) => Extras.FotosParecidas(p, c);
                return r;
            }

            // pasar archivos al otro disco
            if (Hay(t, "otro disco", "al disco d", "a la unidad d", "pasar a d\\b", "pasa a d\\b", "mueve a d\\b", "disco del sistema lleno", "c lleno", "disco c lleno"))
            {
                // Phrases about a second drive or a full C: drive. Patterns such as "pasa a d\\b"
                // need the closing boundary, so "pasa a documentos" does not count.
                r.Texto = "Miro si conviene pasar archivos grandes a tu otro disco...";
                r.Tarea = (p, c) => Extras.PasarAOtroDisco(p, c);
                return r;
            }

            // qué ha crecido
            if (Hay(t, "crecido", "ha cambiado", "se llena", "se me llena", "llenando", "quien se come", "que se come", "come el espacio", "come espacio", "pierdo espacio", "perdiendo espacio"))
            {
                // Growth questions land here, including "se me llena el disco", before the generic
                // space rule further down would react to "disco".
                r.Texto = "Mido tus carpetas y lo comparo con la última vez...";
                r.Tarea = (p, c) => Extras.QueHaCrecido(p, c);
                return r;
            }

            // programas que no se usan
            if (Hay(t, "programas que no uso", "programas que no utilizo", "no uso nunca", "programas olvidados",
                       "programas sin usar", "que programas puedo (quitar|desinstalar|borrar)",
                       "que puedo desinstalar", "sobran programas"))
            {
                // This check comes before the Problemas table, whose uninstall entry also matches
                // "programas que no uso".
                r.Texto = "Miro qué programas tienes y cuándo los abriste por última vez...";
                // Besides the scan, "programas" is added to Herramientas so the installed-apps
                // tool is offered as well.
                r.Herramientas.Add("programas");
                r.Tarea = (p, c) => Extras.ProgramasSinUsar(p, c);
                return r;
            }

            // vigilante
            if (Hay(t, "avisame", "vigila", "aviso automatico", "avisos automaticos", "notificacion"))
            {
                // Only reports the state of the Vigilante setting; this branch does not change it
                // and points to Ajustes instead.
                r.Texto = Ajustes.Instancia.Vigilante
                    ? "Ya lo hago: una vez al día miro tu PC en segundo plano y solo te aviso si el disco se queda " +
                      "sin sitio, si se acumula basura o si algo crece de golpe. Se cambia en Ajustes."
                    : "El aviso automático está apagado. Actívalo en Ajustes y miraré tu PC una vez al día; " +
                      "solo te avisaré si el disco se llena, se acumula basura o algo crece de golpe.";
                return r;
            }

            // problemas habituales: se consulta la base y se explica ANTES de ofrecer la herramienta
            foreach (var problema in Problemas)
            {
                // Entries are tried in list order, using the same \b-prefixed matching as Hay, and
                // the first entry with a matching key wins. So "no funciona el microfono" reaches
                // the drivers entry before the sound entry, and the update entry's "(?! antiguas)"
                // lets "actualizaciones antiguas" pass on to the Windows.old entry.
                if (problema.Claves.Any(k => Regex.IsMatch(t, @"\b" + k)))
                {
                    // The entry's tool keys are added to Herramientas for the caller to offer; the
                    // [[abrir:...]] and [[reiniciar]] markers in the text are left as they are
                    // here.
                    r.Herramientas.AddRange(problema.Herramientas);
                    // An entry with empty text, such as the PC-information one, is answered with
                    // Diagnostico.Informe() computed at this moment.
                    r.Texto = problema.Texto != "" ? problema.Texto : Diagnostico.Informe();
                    // Entries flagged Limpiar also queue a quick clean, and their texts announce
                    // that cleaning.
                    if (problema.Limpiar) r.Tarea = (p, c) => Motor.LimpiezaRapida(p);
                    return r;
                }
            }

            // vaciar papelera
            if (Hay(t, "papelera"))
            {
                // Reached only when no earlier rule took the message, so "vacía la papelera" ends
                // here. The reply speaks of measuring the bin, while the Tarea is VaciarPapelera.
                r.Texto = "Miro cuanto ocupa la papelera...";
                r.Tarea = (p, c) => Motor.VaciarPapelera();
                return r;
            }

            // duplicados
            if (Hay(t, "duplicad", "repetid", "copias"))
            {
                // "copias" also appears in "copias de seguridad", but that phrase is caught
                // earlier by the backup entry in Problemas.
                r.Texto = "Busco archivos repetidos comparando su contenido. Con discos grandes puede tardar unos minutos...";
                r.Tarea = (p, c) => Motor.Duplicados(p, c);
                return r;
            }

            // instaladores en Descargas
            if (Hay(t, "instalador"))
            {
                // Only the first delegate argument, p, is passed to Motor.Instaladores.
                r.Texto = "Reviso tus carpetas de Descargas...";
                r.Tarea = (p, c) => Motor.Instaladores(p);
                return r;
            }

            // crear carpeta: "crea la carpeta X [en <donde>] [y guarda/mete/pon dentro <que>]"
            string cuerpo = t, extra = "";
            // Separar el "y ..." final de forma amplia ("... y que esten dentro"), sin quedar atrapado en un "que" concreto.
            Match despues = Regex.Match(t, @"\s+(y\s+que|y\s+en\s+ella|y\s+dentro|donde|en\s+la\s+que|para\s+que|con\s+(?:las|los|mis|fotos|videos)|y\s+(?:mete|meta|pon|ponga|anade|mueve|guarda|copia|coloca|pasa))\b");
            // despues finds where a trailing clause starts, such as "y mete dentro...", "donde..."
            // or "con mis fotos...". It is split off only when the text before it asks to create a
            // folder; otherwise cuerpo stays t and extra stays empty. Example: "crea la carpeta
            // viaje y mete dentro las fotos" gives cuerpo "crea la carpeta viaje" and extra " y
            // mete dentro las fotos".
            if (despues.Success && Regex.IsMatch(t.Substring(0, despues.Index), @"\b(crea(?:r|me)?|hazme|haz)\b.*\bcarpeta\b"))
            {
                extra = t.Substring(despues.Index);
                cuerpo = t.Substring(0, despues.Index);
            }
            // Group 1 is the folder name, taken lazily up to an optional " en <place>", which is
            // group 2 and runs to the end. For "crea la carpeta facturas 2026 en documentos",
            // group 1 is "facturas 2026" and group 2 is "documentos".
            Match crear = Regex.Match(cuerpo, @"\b(?:crea(?:r|me)?|hazme|haz)\s+(?:una\s+|la\s+|nueva\s+|una\s+nueva\s+)?carpeta(?:\s+nueva)?\s+(?:llamada\s+|que\s+se\s+llame\s+|con\s+el\s+nombre\s+(?:de\s+)?)?(.+?)(?:\s+en\s+(.+))?$");
            if (crear.Success)
            {
                // The name is copied back from original through Recortar, so it keeps the person's
                // capitals and accents.
                string nombre = Recortar(original, crear.Groups[1].Value);
                // "carpeta para añadir mis caras": lo que sigue al "para" es el uso de la carpeta,
                // así que se llama "Mis caras" y no "Para añadir mis caras".
                Match paraUso = Regex.Match(Util.Normalizar(nombre), @"^para\s+(?:anadir\s+|guardar\s+|meter\s+|poner\s+)?(?:mis\s+|las\s+|los\s+)?(.+?)(?:\s+mias|\s+mios)?$");
                // Turns a purpose into a name. For "para añadir mis caras", the pattern drops
                // "para", the optional verb and "mis", leaving "caras", so the folder becomes "Mis
                // caras".
                if (paraUso.Success)
                {
                    string uso = paraUso.Groups[1].Value.Trim();
                    string usoOriginal = Recortar(nombre, uso);
                    // The recovered part is lowercased and placed after "Mis".
                    nombre = "Mis " + (usoOriginal.Length == uso.Length ? usoOriginal.ToLowerInvariant() : uso);
                }
                string nNorm = Util.Normalizar(nombre);
                // Without an explicit " en <place>", the base folder is guessed from the name:
                // photo or image words give Imagenes, video words give Videos, music words give
                // Musica, and anything else gives Documentos. So "crea la carpeta fotos playa"
                // goes under Imagenes.
                string donde = crear.Groups[2].Success ? Recortar(original, crear.Groups[2].Value)
                    : Regex.IsMatch(nNorm, @"\b(fotos?|imagenes?)\b") ? "Imagenes"
                    : Regex.IsMatch(nNorm, @"\bvideos?\b") ? "Videos"
                    : Regex.IsMatch(nNorm, @"\b(musica|canciones)\b") ? "Musica" : "Documentos";
                // ResolverCarpeta turns the place into a path; a null result stops here with a
                // reply listing the places it accepts.
                string basePath = Motor.ResolverCarpeta(donde);
                if (basePath == null) { r.Texto = "No encuentro la carpeta \"" + donde + "\". Dime Escritorio, Documentos, Descargas o una ruta completa."; return r; }
                // Spaces are trimmed first, then quotes, dots, question marks and commas at either
                // end; a lowercase first letter is then raised, so "facturas 2026" becomes
                // "Facturas 2026".
                nombre = nombre.Trim().Trim('"', '.', '?', ',');
                if (nombre.Length > 0 && char.IsLower(nombre[0])) nombre = char.ToUpper(nombre[0]) + nombre.Substring(1);
                // Only the path is built here; the folder itself is not created.
                string ruta = Path.Combine(basePath, nombre);
                // Si además pide meter dentro fotos o vídeos de unas personas: no se reconocen caras,
                // así que se le explica y se ofrece lo que sí se puede hacer.
                string avisoNoSe = null;
                // Looks in the original spelling of the trailing clause for "fotos de X" or
                // "vídeos con X" running to the end, and captures X with its capitals.
                Match personasDe = Regex.Match(Recortar(original, extra), @"(?:fotos?|imágenes?|imagenes?|vídeos?|videos?)\s+(?:de|con)\s+(.+?)[\.\?!]*$", RegexOptions.IgnoreCase);
                // The photo request counts only when there is a trailing clause that mentions
                // photos, images or videos, and it either uses words about appearing, faces or
                // people, or names something starting with a capital letter after "de" or "con". A
                // lowercase "fotos de playa" does not qualify.
                bool pideMeterFotos = extra != "" && Regex.IsMatch(extra, @"\b(fotos?|imagenes?|videos?)\b")
                    && (Regex.IsMatch(extra, @"\b(salg\w*|salen|aparezc\w*|aparecen|esten|estan|caras?|personas?)\b")
                        || (personasDe.Success && char.IsUpper(personasDe.Groups[1].Value.Trim()[0])));
                if (pideMeterFotos)
                {
                    // Falls back to "esas personas" when no name was captured.
                    string personas = personasDe.Success ? personasDe.Groups[1].Value.Trim() : "esas personas";
                    // The suggested search uses only the first space-separated word of the
                    // captured names.
                    avisoNoSe = "Lo de meter dentro las fotos de " + personas + " no lo puedo hacer solo: EllaNex no " +
                        "reconoce caras (y no envía tus fotos a ningún sitio para averiguarlo), así que no sé en qué " +
                        "fotos sale cada persona. Lo que sí puedo, cuando tengas la carpeta: buscarte fotos por " +
                        "nombre, por fecha o por carpeta (por ejemplo \"busca fotos de 2024\" o las de la carpeta del móvil) " +
                        "y moverlas ahí, o la abres tú y arrastras las que quieras. Si los nombres de los archivos " +
                        "llevan su nombre, prueba \"busca " + personas.Split(' ')[0] + "\".";
                }
                // Path.GetFileName shows just the final folder name, and the reply states that
                // nothing is created yet.
                r.Texto = "Te preparo la carpeta \"" + Path.GetFileName(ruta) + "\". No la creo hasta que me digas.";
                if (avisoNoSe != null) r.Texto += "\n\n" + avisoNoSe;
                // The path is fixed now and captured by the delegate; CrearCarpeta runs only when
                // the Tarea is invoked.
                r.Tarea = (p, c) => Motor.CrearCarpeta(ruta); return r;
            }
            // mover: sin donde ir es ambiguo
            if (Hay(t, "mueve", "mover", "muevelos", "traslada", "trasladar"))
            {
                // Move requests that are not in the folder-creation form get only an explanation
                // and the ordering alternative; no Tarea is set.
                r.Texto = "Todavía no muevo archivos sueltos por orden directa. Lo que sí hago es ordenar una carpeta: coloco cada archivo en una subcarpeta por tipo (los PDF en Documentos, las fotos en Imagenes...). Dime por ejemplo \"ordena Descargas\" o \"ordena D:\\Fotos\". Y siempre se puede deshacer.";
                return r;
            }
            // borrar archivos concretos es peligroso
            if (Hay(t, "elimina", "borra", "borrar", "eliminar", "quita"))
            {
                // Delete words lead to a refusal unless they name something the cleaning rules
                // handle. In that case control continues, so "borra los temporales" goes on to the
                // cleaning rule below.
                if (!Hay(t, "temporal", "cache", "basura", "duplicad", "repetid", "copias", "instalador", "papelera", "cuarentena"))
                { r.Texto = "Para no equivocarme, no borro archivos o carpetas concretas por orden escrita. Puedo " +
                            "buscarlos para que los veas (\"busca ...\") y abrir su carpeta con doble clic, o limpiar lo que es seguro: " +
                            "temporales, duplicados, instaladores viejos y la papelera."; return r; }
            }
            // ordenar una carpeta
            Match orden = Regex.Match(t, @"\b(?:ordena|organiza|recoge|clasifica|pon en orden)\w*\s+(?:la\s+carpeta\s+|el\s+|la\s+|mis\s+|mi\s+)?(.+)$");
            // Ordering takes everything after the verb and an optional article as the place:
            // "ordena mis descargas" gives "descargas", which is then copied back in its original
            // spelling.
            if (orden.Success)
            {
                string donde = Recortar(original, orden.Groups[1].Value);
                string carpeta = Motor.ResolverCarpeta(donde);
                // An unresolved place gets a reply with examples and no Tarea.
                if (carpeta == null) { r.Texto = "No se que carpeta es \"" + donde + "\". Prueba con Descargas, Escritorio, Documentos o una ruta completa (por ejemplo D:\\Fotos)."; return r; }
                // If the message mentions a date, year or month, the reply adds that sorting is by
                // file type only.
                r.Texto = "Miro que hay suelto en " + carpeta + "..." + (Hay(t, "fecha", "año", "ano", "mes") ? " (lo ordeno por tipo de archivo; por fecha todavia no)" : "");
                // The resolved folder path is captured for Motor.Ordenar.
                r.Tarea = (p, c) => Motor.Ordenar(carpeta); return r;
            }

            // busca "X"
            if (Regex.IsMatch(d, "^(busca|buscar|buscame|encuentra)$"))
            { r.Texto = "Dime que busco, por ejemplo: busca factura luz, busca fotos playa o busca videos grandes."; return r; }
            // "quiero ver mis fotos", "enseñame los videos", "muestrame las fotos"
            Match porTipoQuiero = Regex.Match(t, @"\b(?:quiero ver|ver|ense\u00F1ame|ensename|muestrame|ense\u00F1a|ensena)\s+(?:mis\s+|las\s+|los\s+|todas\s+mis\s+|todos\s+mis\s+)?(fotos|imagenes|videos|pdfs?|documentos|musica|canciones)(.*)$");
            // Viewing requests by type build the query from the type word plus whatever follows
            // it, so "muestrame las fotos de 2024" searches with "fotos" followed by the rest of
            // the phrase.
            if (porTipoQuiero.Success)
            {
                string q = (porTipoQuiero.Groups[1].Value + " " + porTipoQuiero.Groups[2].Value).Trim();
                r.Texto = "Busco tus " + porTipoQuiero.Groups[1].Value + "...";
                r.Tarea = (p, c) => Motor.Buscar(q, p, c); return r;
            }
            // "busca <nombre/tipo>" (corto y sin relleno): quitamos el determinante inicial,
            // que en español no debería formar parte del nombre buscado (si no, no casa nada)
            Match busca = Regex.Match(t, @"\b(?:busca|buscame|encuentra|encuentrame|donde esta|donde estan|localiza)\w*\s+(?:el\s+|la\s+|los\s+|las\s+|un\s+|una\s+|archivos?\s+|ficheros?\s+)*(.+)$");
            // Search takes the rest of the text after the verb, skipping any run of articles and
            // "archivo" or "fichero" words. Messages that also mention basura or espacio are left
            // to the space and cleaning rules below.
            if (busca.Success && !Hay(t, "basura", "espacio"))
            {
                // The query is restored to its original spelling and stripped of quotes, question
                // marks and dots; a query of fewer than two characters gets a request for a name
                // instead.
                string q = Recortar(original, busca.Groups[1].Value).Trim().Trim('"', '?', '.');
                if (q.Length < 2) { r.Texto = "Dime que nombre busco, por ejemplo: busca factura luz."; return r; }
                r.Texto = "Busco \"" + q + "\"...";
                r.Tarea = (p, c) => Motor.Buscar(q, p, c); return r;
            }

            // preguntas sobre el PC y su estado
            if (Hay(t, "libre", "libres", "queda", "quedan", "disponible") && Hay(t, "espacio", "disco", "gigas", "gb\\b", "megas", "sitio", "tengo"))
            {
                // Free-space questions need both a word about remaining space and a word about
                // disk, size or "tengo".
                var sb = new System.Text.StringBuilder("Ahora mismo:\n");
                // Lists each drive from Util.Unidades with its label when it has one, then its
                // free and total space formatted by Util.Tamano.
                foreach (var unidad in Util.Unidades())
                    sb.Append("  " + unidad.Name.TrimEnd('\\') + (string.IsNullOrEmpty(unidad.VolumeLabel) ? "" : " (" + unidad.VolumeLabel + ")") + ": " +
                              Util.Tamano(unidad.AvailableFreeSpace) + " libres de " + Util.Tamano(unidad.TotalSize) + "\n");
                sb.Append("\nSi quieres ganar sitio, dime \"limpia el PC\" o \"qué ocupa más\".");
                r.Texto = sb.ToString();
                return r;
            }
            // Other size questions: freeing words get the quick clean, and anything else gets the
            // space survey from Motor.Espacio.
            if (Hay(t, "ocupa", "espacio", "pesa", "grande", "lleno", "disco", "gigas", "gb\\b"))
            {
                if (Hay(t, "libera", "liberar", "hazme sitio", "hacer sitio"))
                { r.Texto = "Empiezo por lo seguro: temporales, cachés y papelera..."; r.Tarea = (p, c) => Motor.LimpiezaRapida(p); return r; }
                r.Texto = "Mido qué ocupa más en tus discos...";
                r.Tarea = (p, c) => Motor.Espacio(p, c); return r;
            }
            // RAM
            if (Hay(t, "ram\\b", "memoria ram"))
            {
                // RAM requests never start a RAM action. Only when they also ask for cleaning is
                // the quick clean queued; otherwise the reply just points to "limpia el PC".
                string info = "La RAM no hace falta limpiarla: Windows la reparte y la vacía solo. Los programas que prometen " +
                              "\"liberar RAM\" la vacían a la fuerza y luego todo va más lento mientras se vuelve a llenar. " +
                              "Si notas el PC lento, ayuda más cerrar los programas que no uses o reiniciar de vez en cuando.";
                if (Hay(t, "limpia", "limpieza", "basura", "temporal", "cache"))
                { r.Texto = info + "\n\nLa caché sí: reviso temporales, cachés, registros viejos y la papelera..."; r.Tarea = (p, c) => Motor.LimpiezaRapida(p); return r; }
                r.Texto = info + "\n\nLo que sí te puedo limpiar son temporales, cachés y la papelera: dime \"limpia el PC\".";
                return r;
            }
            // limpieza rápida
            if (Hay(t, "limpia", "limpieza", "basura", "temporal", "cache", "libera"))
            { r.Texto = "Reviso temporales, cachés, registros viejos y la papelera..."; r.Tarea = (p, c) => Motor.LimpiezaRapida(p); return r; }

            // Lo que no entiende el modo básico se pasa al modo experto; mientras, se ofrece el Pro.
            r.PasarAIA = true;
            // Anything left unmatched is flagged for the AI whatever hayIA was, and the text
            // explains basic mode and offers the Pro plan through InvitacionPro.
            r.Texto = InvitacionPro("Para esa pregunta necesito el modo experto. Ahora estoy en el modo básico, que entiende órdenes concretas.");
            return r;
        }

        /// <summary>Devuelve el fragmento tal como lo escribió la persona (con sus mayúsculas y tildes).</summary>
        private static string Recortar(string original, string fragmentoNormalizado)
        {
            // The normalized fragment is searched in the normalized original with an ordinal
            // comparison.
            string ot = Util.Normalizar(original);
            int i = ot.IndexOf(fragmentoNormalizado, StringComparison.Ordinal);
            // The original text is copied only when normalizing kept the length, so that positions
            // line up; otherwise, or when the fragment is not found, the normalized fragment is
            // returned. Example: if "Crea la carpeta Facturas" normalizes to the same text in
            // lowercase, the fragment "facturas" is found at index 16 and "Facturas" is returned.
            if (i >= 0 && ot.Length == original.Length) return original.Substring(i, fragmentoNormalizado.Length);
            return fragmentoNormalizado;
        }
    }
}
