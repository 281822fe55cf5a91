/*
 * Keeps a fixed catalogue of Windows tools and settings pages and opens them on request. Each
 * entry records an id, a group, a display name, a purpose, a command, optional arguments and an
 * optional warning. Por finds an entry by id, Abrir looks it up and launches its command through
 * the shell, and Catalogo lists every entry as plain text. Both Abrir and Catalogo return
 * ready-to-show Spanish text, and Abrir reports an unknown id or a failed launch as a message
 * rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace EllaNex
{
    // Herramientas de Windows que ya hacen bien su trabajo: se abren con un toque.
    // Cada una usa una “dirección de Windows” (ms-settings:…, taskmgr, resmon…) o una orden de sistema.
    public class HerramientaWin
    {
        /// <summary>
        /// Id is the key Por matches exactly, Grupo holds one of the Grupos strings, Comando and
        /// Args go straight to the launcher, and Aviso stays null when the tool needs no warning.
        /// </summary>
        public string Id, Grupo, Nombre, Para, Comando, Args, Aviso;
    }

    public static class HerramientasWin
    {
        /// <summary>
        /// Args defaults to an empty string so ProcessStartInfo receives no arguments, and aviso
        /// defaults to null, which marks a tool with no warning.
        /// </summary>
        static HerramientaWin H(string id, string grupo, string nombre, string para,
            string comando, string args = "", string aviso = null)
        {
            return new HerramientaWin { Id = id, Grupo = grupo, Nombre = nombre, Para = para,
                Comando = comando, Args = args, Aviso = aviso };
        }

        /// <summary>
        /// Every entry in Todas uses one of these seven strings as its Grupo, matched by exact
        /// text, and the entries appear in the same order as this array.
        /// </summary>
        public static readonly string[] Grupos = new[]
        {
            "Rendimiento", "Espacio y discos", "Programas", "Seguridad y actualizaciones",
            "Problemas y averías", "Dispositivos y conexión", "Copias y recuperación"
        };

        /// <summary>
        /// Ids are unique in this list, so Por's first match is the only match. Only the
        /// reliability monitor passes arguments ("/rel"), and four entries carry a warning:
        /// services, disk management, memory diagnostics and recovery. Commands mix plain
        /// executables, .msc consoles and URI schemes such as ms-settings:, so all of them depend
        /// on shell execution.
        /// </summary>
        public static readonly List<HerramientaWin> Todas = new List<HerramientaWin>
        {
            H("tareas", "Rendimiento", "Administrador de tareas", "Ver qué programa está gastando procesador, memoria o disco, y cerrar el que se ha colgado.", "taskmgr.exe"),
            H("inicio", "Rendimiento", "Aplicaciones de inicio", "Quitar los programas que se abren solos al encender el PC (lo que más acelera el arranque).", "ms-settings:startupapps"),
            H("energia", "Rendimiento", "Energía y batería", "Elegir el modo de energía: más rendimiento o más batería.", "ms-settings:powersleep"),
            H("efectos", "Rendimiento", "Efectos visuales", "Quitar animaciones y transparencias para que un PC antiguo vaya más ágil.", "SystemPropertiesPerformance.exe"),
            H("recursos", "Rendimiento", "Monitor de recursos", "Ver al detalle qué está usando el disco o la red cuando el PC va a tirones.", "resmon.exe"),
            H("servicios", "Rendimiento", "Servicios", "Ver los servicios de Windows y de los programas (para usuarios avanzados).", "services.msc", "", "Cambiar servicios que no conoces puede hacer que algo deje de funcionar."),

            H("discos", "Espacio y discos", "Administración de discos", "Ver las particiones, crear o ampliar una, cambiar la letra de una unidad o preparar un disco nuevo.", "diskmgmt.msc", "", "Borrar o formatear una partición elimina todo lo que contiene. Haz una copia antes."),
            H("almacenamiento", "Espacio y discos", "Almacenamiento y Sensor de almacenamiento", "Ver qué ocupa cada disco según Windows y activar la limpieza automática.", "ms-settings:storagesense"),
            H("liberador", "Espacio y discos", "Liberador de espacio de Windows", "Borrar restos de actualizaciones antiguas y la carpeta Windows.old.", "cleanmgr.exe"),
            H("optimizar", "Espacio y discos", "Desfragmentar y optimizar unidades", "Optimizar los discos (en discos SSD Windows lo hace solo).", "dfrgui.exe"),

            H("programas", "Programas", "Aplicaciones instaladas", "Desinstalar los programas que ya no usas.", "ms-settings:appsfeatures"),
            H("predeterminadas", "Programas", "Aplicaciones predeterminadas", "Elegir con qué programa se abre cada tipo de archivo (PDF, fotos, navegador...).", "ms-settings:defaultapps"),

            H("actualizaciones", "Seguridad y actualizaciones", "Windows Update", "Instalar las actualizaciones pendientes de Windows.", "ms-settings:windowsupdate"),
            H("seguridad", "Seguridad y actualizaciones", "Seguridad de Windows", "Pasar el antivirus, revisar el firewall y la protección contra virus.", "windowsdefender:"),

            H("confiabilidad", "Problemas y averías", "Monitor de confiabilidad", "Ver un calendario de los fallos, cuelgues y pantallazos del PC, con su causa.", "perfmon.exe", "/rel"),
            H("solucionar", "Problemas y averías", "Solucionadores de problemas", "Herramientas de Windows que arreglan solas problemas de internet, sonido, impresora...", "ms-settings:troubleshoot"),
            H("memoria", "Problemas y averías", "Diagnóstico de memoria", "Comprobar si la memoria RAM tiene fallos (cuelgues y pantallazos azules).", "mdsched.exe", "", "Te pedirá reiniciar el PC; guarda antes lo que estés haciendo."),
            H("eventos", "Problemas y averías", "Visor de eventos", "Ver el registro detallado de errores de Windows (para usuarios avanzados).", "eventvwr.msc"),
            H("informacion", "Problemas y averías", "Información del sistema", "Ver el modelo del PC, el procesador, la memoria y la versión de Windows.", "msinfo32.exe"),

            H("dispositivos", "Dispositivos y conexión", "Administrador de dispositivos", "Revisar drivers cuando algo no funciona: ratón, teclado, USB, tarjeta gráfica...", "devmgmt.msc"),
            H("red", "Dispositivos y conexión", "Red e Internet", "Ver el estado del WiFi o del cable y restablecer la red.", "ms-settings:network-status"),
            H("bluetooth", "Dispositivos y conexión", "Bluetooth y dispositivos", "Conectar auriculares, ratones y otros dispositivos.", "ms-settings:bluetooth"),
            H("impresoras", "Dispositivos y conexión", "Impresoras y escáneres", "Añadir una impresora o arreglar una que no imprime.", "ms-settings:printers"),
            H("sonido", "Dispositivos y conexión", "Sonido", "Elegir altavoces o auriculares y arreglar el volumen.", "ms-settings:sound"),
            H("pantalla", "Dispositivos y conexión", "Pantalla", "Cambiar resolución, tamaño del texto, brillo o configurar dos monitores.", "ms-settings:display"),

            H("copia", "Copias y recuperación", "Copia de seguridad de Windows", "Hacer una copia de tus archivos en OneDrive o en un disco externo.", "ms-settings:backup"),
            H("puntos", "Copias y recuperación", "Puntos de restauración", "Crear un punto de restauración antes de un cambio grande, o volver a uno anterior.", "SystemPropertiesProtection.exe"),
            H("recuperacion", "Copias y recuperación", "Recuperación y restablecer el PC", "Restablecer Windows o volver a la versión anterior.", "ms-settings:recovery", "", "Restablecer el PC puede borrar tus programas y archivos. Haz una copia antes."),
        };

        /// <summary>
        /// The id comparison is case-sensitive, so "Tareas" does not find "tareas". An unknown or
        /// null id returns null.
        /// </summary>
        public static HerramientaWin Por(string id)
        {
            return Todas.FirstOrDefault(h => h.Id == id);
        }

        /// <summary>
        /// Goes through Por, so an unknown id produces a message instead of an exception.
        /// </summary>
        public static string Abrir(string id)
        {
            var h = Por(id);
            if (h == null) return "No conozco esa herramienta.";
            try
            {
                // UseShellExecute lets Windows hand .msc files and ms-settings: or
                // windowsdefender: URIs to their registered handlers, which a direct process start
                // cannot do. The returned Process is neither kept nor awaited, so the success text
                // only means the launch request was accepted.
                Process.Start(new ProcessStartInfo(h.Comando, h.Args) { UseShellExecute = true });
                return "He abierto " + h.Nombre + ".";
            }
            catch (Exception ex)
            {
                // Launch failures, for example a URI scheme with no registered handler, are turned
                // into text with the exception message appended.
                return "No he podido abrir " + h.Nombre + ": " + ex.Message;
            }
        }

        // Lista: cuáles existen y para qué sirven.
        public static string Catalogo()
        {
            // Writes one line per tool in list order, for example "tareas: Administrador de tareas
            // - Ver qué programa…". The group, command and warning are left out.
            var sb = new StringBuilder();
            foreach (var h in Todas)
                sb.AppendLine(h.Id + ": " + h.Nombre + " - " + h.Para);
            return sb.ToString();
        }
    }
}
