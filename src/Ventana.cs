/*
 * Main window of a Windows Forms tool that cleans, measures and organizes the PC. It has a left
 * sidebar of pages, a centre area that is rebuilt on every navigation, and a chat panel on the
 * right. Ir renders a page and records back/forward history. Page actions run through Lanzar and
 * Ejecutar as background tasks that return a Propuesta. That result is shown in the page if the
 * user is still there, or kept in pendientes and posted as a chat card if not. Aplicar carries out
 * a proposal, and MarcarPropuesta updates every button registered for it. The ocupado flag lets
 * one job run at a time, and the volatile cancelar flag is polled by the running task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EllaNex {
 /// <summary>
 /// The main form. Every page, the chat and all background jobs share the fields below, so one
 /// window instance owns all of that state.
 /// </summary>
 public class Ventana : Form {
  Panel lateral, centro, chat;
  PanelChat mensajes;
  TextBox entrada;
  Label estado;
  /// <summary>
  /// Sidebar buttons keyed by page name. Ir compares these keys with the requested page to paint
  /// the active button.
  /// </summary>
  readonly Dictionary<string, Button> nav = new Dictionary<string, Button>();
  readonly AgenteIA ia = new AgenteIA();
  /// <summary>
  /// Set on the UI thread and read from worker threads through the Func&lt;bool&gt; given to each
  /// task, hence volatile. Ejecutar and PreguntarIA reset it before and after each job.
  /// </summary>
  volatile bool cancelar;
  /// <summary>
  /// Single busy flag for the whole window, changed only through Ocupado. Lanzar, Aplicar, Enviar,
  /// Recuperar and the update flow all refuse or wait while it is true.
  /// </summary>
  bool ocupado;
  /// <summary>
  /// The proposal currently drawn in the centre. PanelDe compares against it by reference to find
  /// the on-screen result panel.
  /// </summary>
  Propuesta actual;
  string paginaActual = "";
  /// <summary>
  /// paginaTrabajo is the page that started the running job and panelTrabajo is its progress card.
  /// They let Recuperar reattach that card when the user returns to the page.
  /// </summary>
  string paginaTrabajo;
  Control panelTrabajo;
  /// <summary>
  /// Results that finished while the user was on another page, keyed by page name. Recuperar shows
  /// each one once and removes it.
  /// </summary>
  readonly Dictionary<string, Propuesta> pendientes = new Dictionary<string, Propuesta>();
  LinkLabel enlaceCancelar;
  CartelProgreso cartel;
  Label pie;
  /// <summary>
  /// Back/forward list of visited views. posHist is -1 while the list is empty and otherwise
  /// indexes the current entry.
  /// </summary>
  readonly List<Vista> historia = new List<Vista>();
  int posHist = -1;
  Button btnAtras, btnAdelante;
  Label lblDonde;
  /// <summary>
  /// Debounce timer for centre resizes, so widths are recalculated once after resizing stops rather
  /// than on every intermediate size.
  /// </summary>
  System.Windows.Forms.Timer relojAncho;
  /// <summary>
  /// Most recent proposal shown anywhere, page or chat. Typed "apply" and "cancel" commands in the
  /// chat act on it.
  /// </summary>
  Propuesta ultimaPropuesta;
  /// <summary>
  /// For each proposal, the apply buttons that have not been replaced yet, and the status labels
  /// that replaced them.
  /// </summary>
  readonly Dictionary<Propuesta, List<Button>> botonesAplicar = new Dictionary<Propuesta, List<Button>>();
  readonly Dictionary<Propuesta, List<Label>> estadosAplicar = new Dictionary<Propuesta, List<Label>>();
  // Precios y cupos, en un solo sitio para no tenerlos repetidos en cinco textos.
  internal const string PrecioEsencial = "14,99 €/año", PrecioPlus = "24,99 €/año", PrecioTotal = "39,99 €/año", PrecioTotalMes = "4,99 €/mes", PrecioPaquete = "2,99 €";
  /// <summary>
  /// Monthly question quotas per plan, the size of the extra question pack and the number of free
  /// trial questions. They are used in the plan texts and as a fallback quota in Ajustes.
  /// </summary>
  internal const int CupoEsencial = 30, CupoPlus = 150, PreguntasPaquete = 150, ConsultasPrueba = 5;

  // Lo que va en el pie del lateral: la versión, el plan y cuánto queda.
  string TextoPie() {
   // Example: plan "Gratis" with 3 credits gives "Version X - Gratis" plus a second line "3
   // consultas IA de prueba". The "desarrollador" plan gets no credit line at all.
   string plan = Licencia.Plan;
   string t = "Version " + Programa.Version + "   -   " + plan;
   if (plan == "Gratis") t += "\n" + Licencia.Creditos + " consultas IA de prueba";
   else if (plan != "desarrollador") t += "\n" + Licencia.Creditos + " consultas IA";
   // The administrator tag joins the second line with " - " when one exists; otherwise it starts a
   // new line.
   if (Util.EsAdmin()) t += (t.Contains("\n") ? "  -  " : "\n") + "administrador";
   return t;
  }
  void ActualizarPie() {
   // Callable from any thread. Off the UI thread it re-posts itself with BeginInvoke and returns
   // at once.
   if (InvokeRequired) { BeginInvoke(new Action(ActualizarPie)); return; }
   if (pie != null) pie.Text = TextoPie();
   if (chat != null) chat.Invalidate(true); // volver a dibujar los créditos del asistente
  }

  // Las acciones aplicadas (de las propuestas o de una tarjeta del chat) siguen
  // localizables aunque el usuario se haya ido a otra página.
  void MarcarPropuesta(Propuesta p, string texto, Color color) {
   List<Button> bs;
   if (botonesAplicar.TryGetValue(p, out bs)) {
    // Disposed or detached buttons belong to pages the user has left, so they get no label.
    foreach (Button b in bs) if (!b.IsDisposed && b.Parent != null) {
     var e = new Label { Text = texto, AutoSize = true, Font = Estilo.F(9.5f, FontStyle.Bold), ForeColor = color, Margin = new Padding(Estilo.S(4), Estilo.S(9), 0, 0) };
     b.Parent.Controls.Add(e); b.Visible = false;
     List<Label> ls;
     if (!estadosAplicar.TryGetValue(p, out ls)) estadosAplicar[p] = ls = new List<Label>();
     ls.Add(e);
    }
    // Removing the entry makes the replacement happen once. Further calls fall through to the
    // label update below.
    botonesAplicar.Remove(p);
   }
   List<Label> viejos;
   // Labels created by earlier calls are updated in place, including ones made in this same call.
   if (estadosAplicar.TryGetValue(p, out viejos)) foreach (Label l in viejos) if (!l.IsDisposed) { l.Text = texto; l.ForeColor = color; }
  }
  /// <summary>
  /// Adds buttons to a proposal's list without replacing earlier ones. A proposal shown both as a
  /// chat card and in a page therefore has its buttons in both places switched to the status label
  /// together.
  /// </summary>
  void Registrar(Propuesta p, params Button[] bs) {
   List<Button> l;
   if (!botonesAplicar.TryGetValue(p, out l)) botonesAplicar[p] = l = new List<Button>();
   l.AddRange(bs);
  }

  public Ventana() {
   Text = "EllaNex - gestor del PC";
   var wa = Screen.PrimaryScreen.WorkingArea;
   // Each dimension takes the smaller of the preferred size and a share of the primary screen's
   // working area. On a 1280 px wide working area, 96% is 1228, which wins over a larger preferred
   // width.
   Size = new Size(Math.Min(Estilo.S(1240), (int)(wa.Width * 0.96)), Math.Min(Estilo.S(800), (int)(wa.Height * 0.94)));
   // The minimum size is kept 40 px under the working area so the window can still fit on small
   // screens.
   MinimumSize = new Size(Math.Min(Estilo.S(1000), wa.Width - 40), Math.Min(Estilo.S(620), wa.Height - 40));
   StartPosition = FormStartPosition.CenterScreen;
   BackColor = Estilo.Fondo;
   Font = Estilo.F(10);
   // With AutoScaleMode None, WinForms does not rescale these controls by font or DPI on its own.
   AutoScaleMode = AutoScaleMode.None;
   // A failure to extract the executable's icon is ignored and the default icon stays.
   try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

   // The chat is added before the sidebar, and area is brought to front afterwards. This order in
   // Controls decides which docked panel claims each window edge first and which one fills the
   // rest.
   CrearChat();
   CrearLateral();

   // Barra de retroceso/avance + área de contenido.
   var area = new Panel { Dock = DockStyle.Fill, BackColor = Estilo.Fondo };
   var barra = new Panel { Dock = DockStyle.Top, Height = Estilo.S(44), BackColor = Estilo.Fondo };
   btnAtras = Estilo.Mini("←  Atrás"); btnAtras.Location = new Point(Estilo.S(30), Estilo.S(9)); btnAtras.Margin = new Padding(0);
   btnAdelante = Estilo.Mini("Adelante  →");
   btnAtras.Click += delegate { Atras(); };
   btnAdelante.Click += delegate { Adelante(); };
   lblDonde = new Label { AutoSize = true, Font = Estilo.F(9.5f), ForeColor = Estilo.TextoSuave };
   barra.Controls.Add(btnAtras); barra.Controls.Add(btnAdelante); barra.Controls.Add(lblDonde);
   // Forward sits 6 units right of Back, and the location label is vertically centred on Back's
   // height. This is recomputed on every layout of the bar.
   barra.Layout += delegate {
    btnAdelante.Location = new Point(btnAtras.Right + Estilo.S(6), btnAtras.Top);
    lblDonde.Location = new Point(btnAdelante.Right + Estilo.S(14), btnAtras.Top + (btnAtras.Height - lblDonde.Height) / 2);
   };
   var tip = new ToolTip(); tip.SetToolTip(btnAtras, "Volver a lo que estabas viendo (Alt + flecha izquierda)"); tip.SetToolTip(btnAdelante, "Ir hacia delante (Alt + flecha derecha)");
   centro = new Panel {
    Dock = DockStyle.Fill, BackColor = Estilo.Fondo,
    Padding = new Padding(Estilo.S(32), Estilo.S(8), Estilo.S(32), Estilo.S(20)),
    AutoScroll = true
   };
   area.Controls.Add(centro); area.Controls.Add(barra);
   centro.BringToFront();   // que rellene el hueco de debajo de la barra
   Controls.Add(area);
   area.BringToFront();     // el orden de Dock depende del orden de creación

   // Every centro resize restarts the 180 ms timer. Tick stops it and runs AjustarAnchos once, so
   // a drag-resize triggers one pass at the end.
   relojAncho = new System.Windows.Forms.Timer { Interval = 180 };
   relojAncho.Tick += delegate { relojAncho.Stop(); AjustarAnchos(); };
   centro.Resize += delegate { relojAncho.Stop(); relojAncho.Start(); };

   KeyPreview = true;
   // Botones 4 y 5 del ratón (atrás/adelante del navegador).
   Application.AddMessageFilter(new BotonesRaton(this));
   cartel = new CartelProgreso();
   // The click only raises the flag; the worker notices it at its next poll. The button is
   // disabled so the request cannot be sent twice, and Ejecutar's progress handler stops
   // overwriting the "Cancelando..." text.
   cartel.Cancelar.Click += delegate { cancelar = true; cartel.Cancelar.Enabled = false; cartel.Cancelar.Text = "Cancelando..."; estado.Text = "Cancelando..."; };
   Controls.Add(cartel);
   // Moves the progress overlay to position 1 in the form's child order, right behind the control
   // at index 0.
   Controls.SetChildIndex(cartel, 1);
   // Runs once, when the window first appears. It opens Inicio, replays saved chat messages with
   // guardar false so they are not written to the file again, and primes the AI agent.
   Shown += delegate {
    Ir("Inicio");
    CargarChat();
    foreach (var m in historialChat.ToList()) Burbuja(m.Texto, m.Mio, m.H, false);
    // Only messages from the last two days go back to the agent, with the [[...]] button markers
    // stripped from their text.
    ia.Recordar(historialChat.Where(m => m.Fecha > DateTime.UtcNow.AddDays(-2).Ticks)
     .Select(m => new KeyValuePair<bool, string>(m.Mio, MarcaBoton.Replace(m.Texto, ""))));
    if (historialChat.Count > 0) {
     // With earlier history, a time separator and a short greeting follow the replayed bubbles.
     // Without history, the full introduction is shown instead.
     mensajes.Controls.Add(new Label { Text = "—  " + DateTime.Now.ToString("dd/MM HH:mm") + "  —", AutoSize = true, ForeColor = Estilo.TextoSuave, Font = Estilo.F(8.5f), Margin = new Padding(Estilo.S(110), Estilo.S(4), 0, Estilo.S(10)) });
     Burbuja("Hola de nuevo. ¿En qué te ayudo hoy?", false, null, false);
    } else Burbuja("Hola, soy el asistente de EllaNex. Te ayudo a liberar espacio, a tener el PC ordenado y a resolver lo que le pase.\n\nEscríbeme con tus palabras, por ejemplo \"limpia el PC\", \"va muy lento\", \"no tengo sonido\" u \"ordena Descargas\". Siempre te explico lo que voy a hacer y no toco nada hasta que pulses Aplicar." + (Ajustes.Instancia.ProActivo ? "\n\nCon la IA puedes preguntarme lo que quieras sobre tu PC." : ""), false, null, false);
    // ¿Acaba de actualizarse EllaNex? Avisarlo una vez y limpiar el instalador viejo.
    var aj = Ajustes.Instancia;
    if (aj.VersionVista != "" && aj.VersionVista != Programa.Version) {
     Burbuja("EllaNex se ha actualizado a la versión " + Programa.Version + "." + (aj.NotasNuevas != "" ? " Novedades: " + aj.NotasNuevas : "") + " Tus ajustes, tu historial y tu licencia siguen igual.", false, null, true);
     Actualizador.Limpiar();
    }
    // Settings are written only when the version or the pending release notes actually change, so
    // a normal start does not save.
    if (aj.VersionVista != Programa.Version || aj.NotasNuevas != "") { aj.VersionVista = Programa.Version; aj.NotasNuevas = ""; aj.Guardar(); }
    // License refresh and update check run off the UI thread. The continuation runs on the UI
    // thread, so it can touch controls directly.
    Task.Run(() => { Licencia.Actualizar(false); return Actualizador.Consultar(); })
     .ContinueWith(t => {
      ActualizarPie();
      // Reading t.Result on a faulted task would rethrow, so a failed check becomes null and
      // HayNueva decides what that means.
      var i = t.Exception == null ? t.Result : null;
      if (Actualizador.HayNueva(i)) OfrecerActualizacion(i);
     }, TaskScheduler.FromCurrentSynchronizationContext());
   };
  }

  // ---------------------------------------------------------------- lateral
  void CrearLateral() {
   // The sidebar is a fixed-width left dock. marca, lista, discos and pie are docked inside it.
   lateral = new Panel { Dock = DockStyle.Left, Width = Estilo.S(220), BackColor = Estilo.Lateral };
   var marca = new Panel { Dock = DockStyle.Top, Height = Estilo.S(92), BackColor = Estilo.Lateral };
   marca.Paint += delegate(object s, PaintEventArgs e) {
    Estilo.Escudo(e.Graphics, new RectangleF(Estilo.S(22), Estilo.S(24), Estilo.S(40), Estilo.S(44)));
    using (var f = Estilo.F(19, FontStyle.Bold)) e.Graphics.DrawString("EllaNex", f, Brushes.White, Estilo.S(70), Estilo.S(26));
    using (var f = Estilo.F(8.5f)) using (var b = new SolidBrush(Color.FromArgb(140, 196, 172))) e.Graphics.DrawString("gestor del PC", f, b, Estilo.S(73), Estilo.S(60));
   };
   var lista = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
    WrapContents = false, Padding = new Padding(Estilo.S(12), Estilo.S(6), Estilo.S(12), Estilo.S(6)), BackColor = Estilo.Lateral };
   // Each entry pairs a page name, which is also the Ir key, with a glyph code point drawn later
   // in the Segoe MDL2 Assets font.
   foreach (var op in new[] {
     Tuple.Create("Inicio", "\uE80F"), Tuple.Create("Limpiar", "\uE74D"), Tuple.Create("A fondo", "\uE8B7"),
     Tuple.Create("Espacio", "\uEDA2"), Tuple.Create("Ordenar", "\uE8CB"), Tuple.Create("Buscar", "\uE721"),
     Tuple.Create("Historial", "\uE81C"), Tuple.Create("Herramientas", "\uE90F"), Tuple.Create("Ajustes", "\uE713"),
   }) {
    var nombre = op.Item1;
    var b = new BotonPlano(true) { Text = "   " + nombre, TextAlign = ContentAlignment.MiddleLeft,
     FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(220, 230, 245), BackColor = Estilo.Lateral,
     Width = Estilo.S(196), Height = Estilo.S(44), Font = Estilo.F(11), Cursor = Cursors.Hand,
     Margin = new Padding(0, 0, 0, Estilo.S(4)), Tag = op.Item2, UseVisualStyleBackColor = false };
    b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = Estilo.LateralHover;
    // el icono se dibuja encima; guardamos su código en Tag
    b.Paint += delegate(object s, PaintEventArgs e) {
     var bt = (Button)s;
     using (var f = new Font("Segoe MDL2 Assets", 12f)) using (var br = new SolidBrush(bt.ForeColor))
      e.Graphics.DrawString((string)bt.Tag, f, br, Estilo.S(12), Estilo.S(13));
    };
    b.Text = "        " + nombre; // hueco para el icono
    // nombre is a new local on every iteration, so each button's handler navigates to its own
    // page.
    b.Click += delegate { Ir(nombre); };
    nav[nombre] = b;
    lista.Controls.Add(b);
   }
   pie = new Label { Dock = DockStyle.Bottom, Height = Estilo.S(54),
    ForeColor = Color.FromArgb(140, 160, 190), Font = Estilo.F(8.5f), Padding = new Padding(Estilo.S(18), 0, 0, 0),
    Text = TextoPie(),
    TextAlign = ContentAlignment.MiddleLeft };
   // Panel autoajustable (evita el layout Dock dentro de Dock).
   var discos = new Panel { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
    BackColor = Estilo.Lateral, Padding = new Padding(Estilo.S(18), Estilo.S(6), Estilo.S(18), 0) };
   // PanelDiscos gets the sidebar width minus the 18-unit padding on each side.
   discos.Controls.Add(new PanelDiscos(Estilo.S(220) - Estilo.S(36), true) { Location = new Point(Estilo.S(18), Estilo.S(6)) });
   // Docked children are laid out from the last added. So marca takes the top, pie the bottom,
   // discos sits just above pie, and lista fills what remains.
   lateral.Controls.Add(lista); lateral.Controls.Add(discos); lateral.Controls.Add(pie); lateral.Controls.Add(marca);
   Controls.Add(lateral);
  }

  // ------------------------------------------------------------ navegación
  void Ir(string pagina) { Ir(pagina, null, true); }
  /// <summary>
  /// Renders a page into a fresh flow panel in centro. registrar false is used by Atras and
  /// Adelante so replaying history does not add entries. A non-null mostrar displays that proposal
  /// instead of starting a new scan.
  /// </summary>
  void Ir(string pagina, Propuesta mostrar, bool registrar) {
   if (registrar) {
    var previa = (posHist >= 0 && posHist < historia.Count) ? historia[posHist] : null;
    // A new entry is added only when the page or the shown proposal changes. Clicking the current
    // page again does not pile up duplicates, but the assistant page "" always gets a new entry.
    if (previa == null || previa.Pagina != pagina || !ReferenceEquals(previa.Prop, mostrar) || pagina == "") {
     // Like a browser, visiting something new after going back discards the forward entries.
     if (posHist < historia.Count - 1) historia.RemoveRange(posHist + 1, historia.Count - posHist - 1);
     historia.Add(new Vista { Pagina = pagina, Prop = mostrar });
     // History is capped at 60 entries. The oldest is dropped and posHist is set to the last entry
     // right after.
     if (historia.Count > 60) historia.RemoveAt(0);
     posHist = historia.Count - 1;
    }
   }
   ActualizarNav();
   paginaActual = pagina;
   // Highlights the sidebar button whose key matches the page. Pages without a button, such as ""
   // and "Activar", leave all buttons unhighlighted.
   foreach (var kv in nav) kv.Value.BackColor = kv.Key == pagina ? Estilo.LateralActivo : Estilo.Lateral;
   // Clearing the centre disposes the previous page's controls. actual is reset because no
   // proposal is on screen until one is rendered below.
   LimpiarCentro();
   actual = null;

   // Las páginas se ordenan con un flujo LIGADO a la ventana: así el ancho de
   // cada cosa sale del ancho que tiene el centro AHORA (al abrir y al
   // redimensionar), y no de un ancho congelado a mano.
   var cont = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
    FlowDirection = FlowDirection.TopDown, WrapContents = false };
   centro.Controls.Add(cont);
   // Read after cont is added, so it reflects the centre's current client width.
   int ancho = AnchoCentro;

   // Page "" shows only the proposal and returns early. For a named page, any pending result for
   // it is dropped because this proposal is about to be displayed explicitly.
   if (mostrar != null) {                       // "qué encontró" desde Historial
    if (pagina == "") { cont.Controls.Add(VistaPropuesta(mostrar, ancho)); return; }
    pendientes.Remove(pagina);
   }
   switch (pagina) {
    case "Inicio":     PaginaInicio(cont, ancho); break;
    case "Limpiar":
     cont.Controls.Add(Estilo.Titulo("Limpieza rápida", 18));
     cont.Controls.Add(Estilo.Parrafo("Temporales, cachés del navegador, informes de errores, registros viejos de NinjaTrader y MetaTrader, y la papelera. Nada de tus archivos personales.", ancho));
     // Opening Limpiar starts the scan by itself, unless Recuperar put back a running job, a
     // pending result or the busy notice.
     if (mostrar == null && !Recuperar(pagina, cont, ancho)) Lanzar(cont, ancho, "Revisando...", (p, c) => Motor.LimpiezaRapida(p));
     break;
    case "A fondo":
     cont.Controls.Add(Estilo.Titulo("Limpieza a fondo", 18));
     cont.Controls.Add(Estilo.Parrafo("Busca copias repetidas, fotos casi iguales e instaladores olvidados, pasa a otro disco lo que no usas y te dice qué programas llevas meses sin abrir. Lo que quites va a una cuarentena de " + Ajustes.Instancia.DiasCuarentena + " días y lo que muevas vuelve con Deshacer.", ancho));
     var fila = Fila();
     var ops = new List<Button>();
     fila.Controls.Add(Estilo.Opcion("Buscar duplicados", ops, delegate { Lanzar(cont, ancho, "Buscando duplicados...", (p, c) => Motor.Duplicados(p, c)); }));
     fila.Controls.Add(Estilo.Opcion("Fotos casi iguales", ops, delegate { Lanzar(cont, ancho, "Comparando tus fotos (la primera vez tarda más)...", (p, c) => Extras.FotosParecidas(p, c)); }));
     fila.Controls.Add(Estilo.Opcion("Instaladores viejos", ops, delegate { Lanzar(cont, ancho, "Revisando Descargas...", (p, c) => Motor.Instaladores(p)); }));
     fila.Controls.Add(Estilo.Opcion("Pasar a otro disco", ops, delegate { Lanzar(cont, ancho, "Buscando archivos grandes que no usas...", (p, c) => Extras.PasarAOtroDisco(p, c)); }));
     fila.Controls.Add(Estilo.Opcion("Programas que no usas", ops, delegate { Lanzar(cont, ancho, "Mirando tus programas...", (p, c) => Extras.ProgramasSinUsar(p, c)); }));
     fila.MaximumSize = new Size(ancho, 0);
     cont.Controls.Add(fila);
     if (mostrar != null) {
      // The option to highlight is found by matching the first word of each button's text against
      // the proposal title. Example: "Fotos casi iguales" gives "Fotos", which matches a title
      // starting with "Fotos". The duplicates button is special-cased because its text starts with
      // "Buscar" while the title starts with "Duplicados".
      var boton = ops.FirstOrDefault(x => mostrar.Titulo.StartsWith(x.Text.Split(' ')[0], StringComparison.OrdinalIgnoreCase)
       || (x.Text.StartsWith("Buscar") && mostrar.Titulo.StartsWith("Duplicados")));
      if (boton != null) Estilo.Activar(boton, ops);
     }
     break;
    case "Espacio":
     cont.Controls.Add(Estilo.Titulo("Qué ocupa más", 18));
     cont.Controls.Add(Estilo.Parrafo("Mide tus discos y te enseña las carpetas y archivos mas pesados. Solo mira: no cambia nada.", ancho));
     var filaEspacio = Fila();
     var bots = new List<Button>();
     var bDisco = Estilo.Opcion("Qué ocupa más", bots, delegate { Lanzar(cont, ancho, "Midiendo...", (p, c) => Motor.Espacio(p, c)); });
     var bCrece = Estilo.Opcion("Qué ha crecido últimamente", bots, delegate { Lanzar(cont, ancho, "Midiendo tus carpetas...", (p, c) => Extras.QueHaCrecido(p, c)); });
     filaEspacio.Controls.Add(bDisco); filaEspacio.Controls.Add(bCrece); cont.Controls.Add(filaEspacio);
     // "Qué ha crecido" is highlighted only for a proposal with that title prefix. Otherwise the
     // default disk measurement is.
     Estilo.Activar(mostrar != null && mostrar.Titulo.StartsWith("Qué ha crecido") ? bCrece : bDisco, bots);
     // As with Limpiar, a fresh measurement starts only when there is nothing to restore.
     if (mostrar == null && !Recuperar(pagina, cont, ancho)) Lanzar(cont, ancho, "Midiendo...", (p, c) => Motor.Espacio(p, c));
     break;
    case "Ordenar":
     PaginaOrdenar(cont, ancho);
     break;
    case "Buscar":
     PaginaBuscar(cont, ancho);
     break;
    case "Historial":
     PaginaHistorial(cont, ancho);
     break;
    case "Herramientas":
     PaginaHerramientas(cont, ancho);
     break;
    case "Ajustes":
     PaginaAjustes(cont, ancho);
     break;
    case "Activar":
     PaginaActivar(cont, ancho);
     break;
   }
   // Limpiar and Espacio already called Recuperar inside the switch, so they are excluded here to
   // avoid a second restore attempt.
   if (mostrar != null) cont.Controls.Add(VistaPropuesta(mostrar, ancho));
   else if (pagina != "Limpiar" && pagina != "Espacio") Recuperar(pagina, cont, ancho);
  }

  // El ancho útil del centro AHORA: de él salen los anchos de todo.
  int AnchoCentro { get { return Math.Max(Estilo.S(500), centro.ClientSize.Width - Estilo.S(70)); } }

  // Texto del título y estado de los botones ←→.
  void ActualizarNav() {
   // Called from Ir, which can run before the navigation bar exists.
   if (btnAtras == null) return;
   btnAtras.Enabled = posHist > 0;
   btnAdelante.Enabled = posHist >= 0 && posHist < historia.Count - 1;
   var v = (posHist >= 0 && posHist < historia.Count) ? historia[posHist] : null;
   // Example: an entry for page "Limpiar" with a proposal shows "Limpiar  ›  <title>". Page "" is
   // labelled "Asistente".
   lblDonde.Text = v == null ? "" : (v.Pagina == "" ? "Asistente" : v.Pagina) + (v.Prop != null ? "  ›  " + v.Prop.Titulo : "");
  }
  void Atras() {
   // registrar false moves within the list without truncating or adding entries.
   if (posHist > 0) { posHist--; var v = historia[posHist]; Ir(v.Pagina, v.Prop, false); }
  }
  void Adelante() {
   if (posHist < historia.Count - 1) { posHist++; var v = historia[posHist]; Ir(v.Pagina, v.Prop, false); }
  }
  /// <summary>
  /// Prop is mutable so AnotarResultado can attach a result that arrives after the entry was
  /// created.
  /// </summary>
  class Vista { public string Pagina; public Propuesta Prop; }
  // Apunta en la entrada del historial la última propuesta de esa página (la que
  // se recibe después, en streaming), para que al volver se vea completa.
  void AnotarResultado(string pagina, Propuesta p) {
   // Only the current entry is updated, and only when it belongs to that page. Passing null, as
   // the "Ahora no" button does, forgets the result so going back does not show it again.
   if (posHist >= 0 && posHist < historia.Count && historia[posHist].Pagina == pagina) {
    historia[posHist].Prop = p; ActualizarNav();
   }
  }

  // Botones laterales del ratón (X1 = atrás, X2 = adelante).
  class BotonesRaton : IMessageFilter {
   const int WM_XBUTTONUP = 0x020C;
   readonly Ventana v;
   public BotonesRaton(Ventana v) { this.v = v; }
   public bool PreFilterMessage(ref Message m) {
    // Returning false lets every other message, and X-button releases over other windows, pass on
    // normally.
    if (m.Msg != WM_XBUTTONUP || v.IsDisposed || Form.ActiveForm != v) return false;
    // For this message, the high word of wParam identifies the extra mouse button: 1 for the first
    // (back), 2 for the second (forward).
    int boton = (int)((m.WParam.ToInt64() >> 16) & 0xFFFF);
    if (boton == 1) v.Atras();
    else if (boton == 2) v.Adelante();
    else return false;
    // Returning true consumes the message so no control also handles it.
    return true;
   }
  }

  // Teclado: Alt+Izq/Der.
  protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
   // Handled at command-key level, so Alt+arrows navigate even while a text box has focus.
   if (keyData == (Keys.Alt | Keys.Left)) { Atras(); return true; }
   if (keyData == (Keys.Alt | Keys.Right)) { Adelante(); return true; }
   return base.ProcessCmdKey(ref msg, keyData);
  }

  void AjustarAnchos() {
   // Nothing to adjust before the first page is rendered.
   if (centro.Controls.Count == 0) return;
   int ancho = AnchoCentro;
   // Layout is suspended during the walk so all the new widths are applied in a single layout
   // pass.
   centro.SuspendLayout();
   foreach (Control c in centro.Controls) Ajustar(c, ancho, 0);
   centro.ResumeLayout(true);
  }
  /// <summary>
  /// Recursive width pass. Galeria and VistaEspacio resize themselves at width minus the 40-unit
  /// card padding. Panels tagged "resultado" take the full width and their children are handled one
  /// level deeper. Labels and flow panels are touched only if they already had a MaximumSize, so
  /// auto-width controls keep their natural size.
  /// </summary>
  void Ajustar(Control c, int ancho, int nivel) {
   foreach (Control h in c.Controls) {
    if (h is Galeria) ((Galeria)h).AjustarAncho(ancho - Estilo.S(40));
    else if (h is VistaEspacio) ((VistaEspacio)h).AjustarAncho(ancho - Estilo.S(40));
    else if (h.Tag as string == "resultado") { h.Width = ancho; Ajustar(h, ancho, nivel + 1); }
    else {
     // Lo que llena el centro, y lo de dentro un punto menos (el Padding del centro
     // ya deja el hueco; con los dos lados se quedaba diminuta).
     if (h is Label && h.MaximumSize.Width > 0) h.MaximumSize = new Size(nivel == 0 ? ancho : ancho - Estilo.S(40), 0);
     // List boxes are resized only inside result cards (level above 0), never at page level.
     if (h is ListBox && nivel > 0) h.Width = ancho - Estilo.S(40);
     if (h is FlowLayoutPanel && h.MaximumSize.Width > 0) h.MaximumSize = new Size(nivel == 0 ? ancho : ancho - Estilo.S(40), 0);
     // Flow panels nested in a card are walked at the same level, so their labels get the
     // card-inner width.
     if (h is FlowLayoutPanel && nivel > 0) Ajustar(h, ancho, nivel);
    }
   }
  }
  void LimpiarCentro() {
   // The running job's progress card is detached before disposal so it survives navigation and
   // Recuperar can reattach it later.
   if (panelTrabajo != null && panelTrabajo.Parent != null) panelTrabajo.Parent.Controls.Remove(panelTrabajo);
   var viejos = centro.Controls.Cast<Control>().ToList();
   centro.Controls.Clear();
   foreach (Control v in viejos) { try { v.Dispose(); } catch { } } // libera las miniaturas
  }

  // -------------------------------------------------------------- páginas
  bool Recuperar(string pagina, FlowLayoutPanel cont, int ancho) {
   // Si lo que se está haciendo es de esta página, la jaula (con su botón Cancelar) vuelve a ponerse.
   if (ocupado && paginaTrabajo == pagina && panelTrabajo != null && !panelTrabajo.IsDisposed) { cont.Controls.Add(panelTrabajo); return true; }
   // A finished result is shown once. It is removed from pendientes and written into the current
   // history entry so back/forward can show it again.
   Propuesta p;
   if (pendientes.TryGetValue(pagina, out p)) { pendientes.Remove(pagina); cont.Controls.Add(VistaPropuesta(p, ancho)); AnotarResultado(pagina, p); return true; }
   // Only the pages that start a scan on open get the busy notice. Other pages simply render their
   // buttons.
   if (ocupado && (pagina == "Limpiar" || pagina == "Espacio")) { cont.Controls.Add(AvisoOcupado(ancho)); return true; }
   return false;
  }
  Control AvisoOcupado(int ancho) {
   // The card is tagged "resultado" so Lanzar replaces it and AjustarAnchos resizes it like any
   // result card.
   var tarjeta = new Panel { Tag = "resultado", Width = ancho, Height = Estilo.S(110), BackColor = Estilo.Tarjeta,
    Margin = new Padding(0, Estilo.S(10), 0, 0) };
   tarjeta.Controls.Add(new Label { Text = "Ahora mismo estoy con otra tarea" + (string.IsNullOrEmpty(paginaTrabajo) ? "" : " (" + paginaTrabajo + ")") + ". Cuando acabe, vuelve a pulsar aquí o cancélala.",
    Font = Estilo.F(10.5f), ForeColor = Estilo.TextoSuave, AutoSize = true, MaximumSize = new Size(ancho - Estilo.S(40), 0), Location = new Point(Estilo.S(20), Estilo.S(18)) });
   var cancelar = Estilo.Boton("Cancelar la otra tarea", false, true);
   cancelar.Location = new Point(Estilo.S(20), Estilo.S(56));
   // this.cancelar is the shared field; the unqualified name here is the local button. The click
   // only raises the flag, and the running job ends on its own.
   cancelar.Click += delegate { this.cancelar = true; cancelar.Enabled = false; cancelar.Text = "Cancelando..."; };
   tarjeta.Controls.Add(cancelar);
   return tarjeta;
  }

  void PaginaHerramientas(FlowLayoutPanel cont, int ancho) {
   cont.Controls.Add(Estilo.Titulo("Herramientas de Windows", 18));
   cont.Controls.Add(Estilo.Parrafo("Las herramientas que trae Windows, explicadas en cristiano y a un clic. Para lo delicado (particiones, drivers, restablecer el PC) te llevo a la herramienta oficial en vez de hacerlo a ciegas. Si no sabes cuál necesitas, cuéntale tu problema al asistente con tus palabras: \"va lento\", \"no tengo sonido\", \"quiero hacer una partición\"...", ancho));
   foreach (var grupo in HerramientasWin.Grupos) {
    cont.Controls.Add(new Label { Text = grupo, AutoSize = true, Font = Estilo.F(12, FontStyle.Bold),
     ForeColor = Estilo.Azul, Margin = new Padding(0, Estilo.S(14), 0, Estilo.S(6)) });
    // Tools are listed under their group heading, in the order of HerramientasWin.Grupos.
    foreach (var h in HerramientasWin.Todas.Where(x => x.Grupo == grupo)) {
     var tarjeta = new Panel { Width = ancho, BackColor = Color.White,
      Margin = new Padding(0, 0, 0, Estilo.S(8)), Padding = new Padding(Estilo.S(14), Estilo.S(10), Estilo.S(14), Estilo.S(10)) };
     var b = Estilo.Boton("Abrir", false, true); b.Font = Estilo.F(9.5f); b.Margin = new Padding(0);
     // id is copied per iteration so each card's button opens its own tool.
     var id = h.Id;
     b.Click += delegate {
      string r = HerramientasWin.Abrir(id);
      // A message starting with "No" is treated as a failure and said in the chat. Any other
      // return value is not shown.
      if (r.StartsWith("No")) Decir(r, false);
     };
     // The description wraps 150 units short of the card width, leaving room for the button on the
     // right.
     int anchoTexto = ancho - Estilo.S(150);
     var titulo = new Label { Text = h.Nombre, AutoSize = true, Font = Estilo.F(10.5f, FontStyle.Bold), ForeColor = Estilo.Texto, Location = new Point(Estilo.S(14), Estilo.S(10)) };
     var desc = new Label { Text = h.Para + (h.Aviso != null ? "\nOjo: " + h.Aviso : ""), AutoSize = true, MaximumSize = new Size(anchoTexto, 0),
      Font = Estilo.F(9.5f), ForeColor = Estilo.TextoSuave, Location = new Point(Estilo.S(14), Estilo.S(34)) };
     tarjeta.Controls.Add(titulo); tarjeta.Controls.Add(desc); tarjeta.Controls.Add(b);
     // Card height is the description's preferred height plus 46 for the title and padding, with a
     // floor of 64.
     tarjeta.Height = Math.Max(Estilo.S(64), desc.PreferredSize.Height + Estilo.S(46));
     // The button is right-aligned 16 units from the edge and vertically centred in the final card
     // height.
     b.Location = new Point(ancho - b.PreferredSize.Width - Estilo.S(16), (tarjeta.Height - b.PreferredSize.Height) / 2);
     // The border is painted by hand on each repaint, one pixel inside the card's bounds.
     tarjeta.Paint += delegate(object s, PaintEventArgs e) { using (var pen = new Pen(Estilo.Borde)) e.Graphics.DrawRectangle(pen, 0, 0, tarjeta.Width - 1, tarjeta.Height - 1); };
     cont.Controls.Add(tarjeta);
    }
   }
  }

  static FlowLayoutPanel Fila() {
   return new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Margin = new Padding(0, Estilo.S(4), 0, Estilo.S(8)) };
  }

  void PaginaInicio(FlowLayoutPanel cont, int ancho) {
   // The Windows user name is lowercased and then title-cased. For example, "ADMIN" becomes
   // "Admin".
   cont.Controls.Add(Estilo.Titulo("Hola, " + System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Environment.UserName.ToLowerInvariant()), 18));
   cont.Controls.Add(Estilo.Parrafo("Este es el estado de tus discos. Con un clic quito la basura sin tocar nada tuyo.", ancho));

   // Without a plan that can apply changes, a notice and a link to the plans page come first. The
   // notice is red for an expired plan and blue for the free version.
   if (!Licencia.PuedeAplicar) {
    cont.Controls.Add(new Label { Text = Licencia.Caducada ? AvisoCaducada() : "Estás usando la versión gratuita: analizo todo tu PC y te enseño cuánto puedes liberar. Para aplicar los cambios, elige un plan (desde " + PrecioEsencial + ").",
     AutoSize = true, MaximumSize = new Size(ancho, 0), Font = Estilo.F(10, FontStyle.Bold), ForeColor = Licencia.Caducada ? Estilo.Rojo : Estilo.Azul, Margin = new Padding(0, 0, 0, Estilo.S(6)) });
    var filaPlanes = Fila();
    var b = Estilo.Boton("Ver planes", true, true);
    b.Click += delegate { Ir("Activar"); };
    filaPlanes.Controls.Add(b); cont.Controls.Add(filaPlanes);
   }
   cont.Controls.Add(new PanelDiscos(ancho, false));      // el gráfico ocupa todo el ancho disponible

   int lotes;
   long enCuarentena = Historial.TamanoCuarentena(out lotes);
   // The quarantine line appears only when something is actually in quarantine.
   if (enCuarentena > 0) cont.Controls.Add(Estilo.Parrafo("En cuarentena: " + Util.Tamano(enCuarentena) + " (se borra solo a los " + Ajustes.Instancia.DiasCuarentena + " días; lo puedes recuperar o vaciar en Historial)."
    , ancho));
   var fila = Fila();
   var limpiar = Estilo.Boton("Limpieza rápida", true, true);
   limpiar.Click += delegate { Ir("Limpiar"); };
   var fondo = Estilo.Boton("Limpieza a fondo", false, true);
   fondo.Click += delegate { Ir("A fondo"); };
   var espacio = Estilo.Boton("Qué ocupa más", false, true);
   espacio.Click += delegate { Ir("Espacio"); };
   fila.Controls.Add(limpiar); fila.Controls.Add(fondo); fila.Controls.Add(espacio);
   cont.Controls.Add(fila);
   // The first record returned by Historial.Todas() is shown as the latest change, flagged if it
   // was undone.
   var ulti = Historial.Todas().FirstOrDefault();
   if (ulti != null) cont.Controls.Add(Estilo.Parrafo("Último cambio: " + ulti.Titulo + " (" + ulti.Fecha.ToString("dd/MM HH:mm") + ")" + (ulti.Deshecha ? ", deshecho." : "."), ancho));
  }

  void PaginaOrdenar(FlowLayoutPanel cont, int ancho) {
   cont.Controls.Add(Estilo.Titulo("Ordenar una carpeta", 18));
   cont.Controls.Add(Estilo.Parrafo("Coloca los archivos sueltos en subcarpetas por tipo: Imagenes, Documentos, Videos, Musica, Comprimidos, Instaladores, Codigo y Otros. Antes de tocar nada te enseño cómo quedará, y dejo en su sitio lo que use algún programa. Se puede deshacer.", ancho));
   var fila = Fila(); fila.MaximumSize = new Size(ancho, 0);
   var ops = new List<Button>();
   var rutas = new List<Tuple<string, string>>();
   var carpetasDescargas = Util.CarpetasDescargas().Where(Directory.Exists).ToList();
   // With a single downloads folder the label is just "Descargas". With several, the one under the
   // user profile shows the user name and the others show their full path.
   foreach (var d in carpetasDescargas) rutas.Add(Tuple.Create(carpetasDescargas.Count == 1 ? "Descargas" : d.Equals(Path.Combine(Util.Perfil, "Downloads"), StringComparison.OrdinalIgnoreCase) ? "Descargas (" + Environment.UserName + ")" : d, d));
   rutas.Add(Tuple.Create("Escritorio", Environment.GetFolderPath(Environment.SpecialFolder.Desktop)));
   rutas.Add(Tuple.Create("Documentos", Environment.GetFolderPath(Environment.SpecialFolder.Personal)));
   // Paths are de-duplicated ignoring case and a trailing backslash, so Desktop or Documents
   // redirected onto the same folder get only one button.
   var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach (var r in rutas) {
    // p is a new local on every iteration, so each button orders its own folder.
    var p = r.Item2;
    if (string.IsNullOrEmpty(p)) continue;
    if (!vistas.Add(p.TrimEnd('\\'))) continue;
    // MotivoNoTocar returning a reason means the folder is off-limits, so it gets no button rather
    // than one that would fail later.
    if (Motor.MotivoNoTocar(p) != null) continue;       // redirigidas/protegidas: sin botón
    var nombre = r.Item1;
    fila.Controls.Add(Estilo.Opcion(nombre, ops, delegate { Lanzar(cont, ancho, "Mirando " + p + " y comprobando qué usan tus programas...", (prog, c) => Motor.Ordenar(p)); }));
   }
   // The option is created without an action and given its own Click handler because it opens a
   // dialog first. The ops list is only used for highlighting.
   var otra = Estilo.Opcion("Elegir otra carpeta...", ops, null);
   otra.Click += delegate {
    using (var d = new FolderBrowserDialog { Description = "Elige la carpeta que quieres ordenar" }) {
     if (d.ShowDialog(this) != DialogResult.OK) return;
     var carpeta = d.SelectedPath;
     Lanzar(cont, ancho, "Mirando la carpeta...", (prog, c) => Motor.Ordenar(carpeta));
    }
   };
   fila.Controls.Add(otra);
   // En vez de pedirle una ruta a mano: elegir DÓNDE y dejar que escriba un NOMBRE.
   var nueva = Estilo.Opcion("Crear carpeta...", ops, null);
   nueva.Click += delegate {
    using (var elegir = new FolderBrowserDialog { Description = "Elige DONDE crear la carpeta nueva" }) {
     if (elegir.ShowDialog(this) != DialogResult.OK) return;
     // Preguntar returns null on Cancel. A null or blank name stops here before anything is
     // launched.
     var nombre = Preguntar("Nombre de la carpeta nueva:", "Nueva carpeta");
     if (string.IsNullOrWhiteSpace(nombre)) return;
     // The name is trimmed and combined with the chosen parent folder. Motor.CrearCarpeta receives
     // the full path.
     var ruta = Path.Combine(elegir.SelectedPath, nombre.Trim());
     Lanzar(cont, ancho, "Preparando...", (prog, c) => Motor.CrearCarpeta(ruta));
    }
   };
   fila.Controls.Add(nueva);
   cont.Controls.Add(fila);
  }

  void PaginaBuscar(FlowLayoutPanel cont, int ancho) {
   cont.Controls.Add(Estilo.Titulo("Buscar archivos", 18));
   cont.Controls.Add(Estilo.Parrafo("Escribe palabras del nombre del archivo. Busco en tu usuario y en el resto de discos.", ancho));
   var fila = Fila();
   var caja = new TextBox { Width = Estilo.S(380), Font = Estilo.F(12), Margin = new Padding(0, Estilo.S(2), Estilo.S(10), Estilo.S(10)) };
   var b = Estilo.Boton("Buscar", true, true);
   Action go = delegate {
    var q = caja.Text.Trim();
    // Queries shorter than two characters are silently ignored.
    if (q.Length >= 2) Lanzar(cont, ancho, "Buscando...", (prog, c) => Motor.Buscar(q, prog, c));
   };
   b.Click += delegate { go(); };
   // Enter searches too. SuppressKeyPress keeps the key from also reaching the text box.
   caja.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; go(); } };
   fila.Controls.Add(caja); fila.Controls.Add(b);
   cont.Controls.Add(fila);
   caja.Focus();
  }

  void PaginaHistorial(FlowLayoutPanel cont, int ancho) {
   cont.Controls.Add(Estilo.Titulo("Historial", 18));
   int lotes;
   long q = Historial.TamanoCuarentena(out lotes);
   cont.Controls.Add(Estilo.Parrafo("Todo lo que ha hecho EllaNex. Lo que fue a cuarentena, se movió o se creó se puede deshacer. En cuarentena ahora: " + Util.Tamano(q) + ".", ancho));
   // Only the newest 300 records are listed, each item keeping its Accion in Tag for the undo
   // button.
   var lv = new ListView { View = View.Details, FullRowSelect = true, Width = ancho, Height = Estilo.S(360), Font = Estilo.F(10), BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.Nonclickable };
   lv.Columns.Add("Fecha", Estilo.S(120));
   // The description column takes what the other three columns (360) and 50 units of margin leave,
   // but never less than 220.
   lv.Columns.Add("Qué se hizo", Math.Max(Estilo.S(220), ancho - Estilo.S(410)));
   lv.Columns.Add("Espacio", Estilo.S(100));
   lv.Columns.Add("Estado", Estilo.S(140));
   foreach (var a in Historial.Todas().Take(300)) {
    var it = new ListViewItem(new[] {
     a.Fecha.ToString("dd/MM/yy HH:mm"), a.Titulo,
     a.Bytes > 0 ? Util.Tamano(a.Bytes) : "",
     a.Deshecha ? "deshecho" : (a.SePuedeDeshacer ? "se puede deshacer" : "hecho") });
    it.Tag = a; lv.Items.Add(it);
   }
   cont.Controls.Add(lv);
   var fila = Fila();
   var deshacer = Estilo.Boton("Deshacer el seleccionado", true, true);
   deshacer.Click += delegate {
    if (lv.SelectedItems.Count == 0) { Decir("Selecciona primero una linea del historial.", false); return; }
    var a = (Accion)lv.SelectedItems[0].Tag;
    // The message explains why the undo is refused: either the action was already undone, or
    // otherwise it is treated as a temp-file cleanup.
    if (!a.SePuedeDeshacer) { Decir("Ese cambio no se puede deshacer (" + (a.Deshecha ? "ya se deshizo" : "era una limpieza de temporales") + ").", false); return; }
    // Undo goes through Lanzar like any scan. It produces a proposal that the user still has to
    // apply.
    Lanzar(cont, ancho, "Preparando...", (prog, c) => Motor.DeshacerAccion(a));
   };
   var vaciar = Estilo.Boton("Vaciar la cuarentena", false, true);
   vaciar.Click += delegate { Lanzar(cont, ancho, "Midiendo la cuarentena...", (p, c) => Motor.VaciarCuarentena()); };
   fila.Controls.Add(deshacer); fila.Controls.Add(vaciar);
   cont.Controls.Add(fila);
  }

  void BotonesPlanes(FlowLayoutPanel cont) {
   var fila = Fila();
   var ess = Estilo.Boton("Esencial · " + PrecioEsencial, false, true); ess.Click += delegate { Licencia.Abrir(Licencia.UrlComprar("esencial")); };
   var plus = Estilo.Boton("Plus · " + PrecioPlus + "  (recomendado)", true, true); plus.Click += delegate { Licencia.Abrir(Licencia.UrlComprar("plus")); };
   var tot = Estilo.Boton("Total · " + PrecioTotal, false, true); tot.Click += delegate { Licencia.Abrir(Licencia.UrlComprar("total")); };
   var totM = Estilo.Boton("Total · " + PrecioTotalMes, false, true); totM.Click += delegate { Licencia.Abrir(Licencia.UrlComprar("total_mes")); };
   // Plus is added first so the recommended plan leads the row, although it was created second.
   fila.Controls.Add(plus); fila.Controls.Add(ess); fila.Controls.Add(tot); fila.Controls.Add(totM);
   cont.Controls.Add(fila);
  }

  void PaginaActivar(FlowLayoutPanel cont, int ancho) {
   cont.Controls.Add(Estilo.Titulo("Planes de EllaNex", 18));
   cont.Controls.Add(Estilo.Parrafo("Gratis analizo todo tu PC y te enseño lo que sobra. Con un plan lo aplico con un clic y tienes el técnico IA cada mes. Todos los planes incluyen todas las funciones; solo cambia cuántas consultas a la IA tienes:", ancho));
   cont.Controls.Add(Estilo.Parrafo("  •  Esencial (" + PrecioEsencial + "): " + CupoEsencial + " consultas al mes.\n  •  Plus (" + PrecioPlus + "): " + CupoPlus + " consultas al mes. El que recomiendo.\n  •  Total (" + PrecioTotal + " o " + PrecioTotalMes + "): consultas ilimitadas, con uso razonable.\nSe renuevan solos y los cancelas cuando quieras. La clave vale para 2 ordenadores.", ancho));
   BotonesPlanes(cont);
   cont.Controls.Add(Estilo.Titulo("¿Ya tienes tu clave?", 12));
   cont.Controls.Add(Estilo.Parrafo("Al comprar te llega por email. Pégala aquí para activar este PC (solo hace falta una vez).", ancho));
   var fila = Fila();
   var caja = new TextBox { Width = Estilo.S(420), Font = Estilo.F(12), Margin = new Padding(0, Estilo.S(2), Estilo.S(10), Estilo.S(10)) };
   var b = Estilo.Boton("Activar", true, true);
   var aviso = new Label { AutoSize = true, MaximumSize = new Size(ancho, 0), Font = Estilo.F(10), ForeColor = Estilo.Rojo, Margin = new Padding(0, Estilo.S(4), 0, Estilo.S(10)) };
   // The button is disabled while the key is checked in the background. A thrown exception is
   // turned into a Respuesta carrying its message, so both failure kinds end up in the same red
   // notice.
   Action activar = delegate {
    var clave = caja.Text.Trim();
    b.Enabled = false; aviso.ForeColor = Estilo.TextoSuave; aviso.Text = "Comprobando la clave...";
    Task.Run(() => Licencia.Activar(clave)).ContinueWith(delegate(Task<Licencia.Respuesta> t) {
     b.Enabled = true;
     var r = t.Exception == null ? t.Result : new Licencia.Respuesta { Error = t.Exception.GetBaseException().Message };
     // On failure the button comes back enabled and the error stays visible under the box.
     if (!r.Ok) { aviso.ForeColor = Estilo.Rojo; aviso.Text = r.Error; return; }
     ActualizarPie();
     Decir("Plan " + Licencia.Plan + " activado. Gracias por tu compra. Ya puedo aplicar todo lo que te proponga y tienes " + Licencia.Creditos + " consultas a la IA este mes: pregúntame lo que necesites de tu PC.", false);
     // After a successful activation the user is taken to Inicio, which no longer shows the plan
     // notice if the plan can now apply.
     Ir("Inicio");
    }, TaskScheduler.FromCurrentSynchronizationContext());
   };
   b.Click += delegate { activar(); };
   caja.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; activar(); } };
   fila.Controls.Add(caja); fila.Controls.Add(b);
   cont.Controls.Add(fila);
   cont.Controls.Add(aviso);
   cont.Controls.Add(Estilo.Parrafo("¿No encuentras la clave? Busca en tu correo un email de Creem con tu compra de EllaNex (mira también en Spam).", ancho));
  }

  void PaginaAjustes(FlowLayoutPanel cont, int ancho) {
   var c = Ajustes.Instancia;
   cont.Controls.Add(Estilo.Titulo("Ajustes", 18));
   cont.Controls.Add(Estilo.Titulo("Tu EllaNex", 12));
   string plan = Licencia.Plan;
   string txt;
   // The status text depends on the plan, checked in this order: developer, free, Store, expired,
   // then any paid plan.
   if (plan == "desarrollador") {
    txt = string.IsNullOrEmpty(c.Clave) ? "Modo desarrollador: la IA esta apagada. Pon tu clave de Claude en Opciones avanzadas (abajo) para usarla."
     : "Modo desarrollador: la IA usa tu propia clave (Opciones avanzadas, abajo).";
   } else if (plan == "Gratis") {
    txt = "Versión gratuita: analizo todo y te enseño lo que sobra, pero para aplicar los cambios hace falta un plan. Te quedan " + Licencia.Creditos + " consultas de prueba a la IA.";
   } else if (plan == "Store") {
    txt = "EllaNex de Microsoft Store. Te quedan " + Licencia.Creditos + " consultas a la IA.";
   } else if (Licencia.Caducada) {
    txt = AvisoCaducada();
   } else {
    // A ValidaHasta of DateTime.MinValue means no end date is known, so the "hasta el..." part is
    // left out.
    txt = "Plan " + plan + (Licencia.ValidaHasta > DateTime.MinValue ? " hasta el " + Licencia.ValidaHasta.ToLocalTime().ToString("dd/MM/yyyy") + " (se renueva solo mientras tengas la suscripción activa)" : "") + ". ";
    txt += plan == "Total" ? "Consultas a la IA ilimitadas (uso razonable): te quedan " + Licencia.Creditos + " este mes."
     : ("Te quedan " + Licencia.Creditos + " consultas a la IA; cada mes se recargan hasta " + (Licencia.Cupo > 0 ? Licencia.Cupo : (plan == "Plus" ? CupoPlus : CupoEsencial)) + ".");
   }
   if (c.LicEmail != "" && Licencia.ConCuenta) txt += "\nCuenta: " + c.LicEmail;
   cont.Controls.Add(Estilo.Parrafo(txt, ancho));
   // Free and expired users get the plan buttons plus a shortcut to the key box on the Activar
   // page.
   if (plan == "Gratis" || Licencia.Caducada) {
    BotonesPlanes(cont);
    var fc = Fila();
    var bTiene = Estilo.Boton("Ya tengo una clave", false, true); // lleva a la caja de claves
    bTiene.Click += delegate { Ir("Activar"); };
    fc.Controls.Add(bTiene); cont.Controls.Add(fc);
   }
   if (Licencia.ConCuenta) {
    var fila = Fila();
    // The extra question pack is offered only to active plans other than Total.
    if (!Licencia.Caducada && plan != "Total") {
     var paq = Estilo.Boton(PreguntasPaquete + " consultas extra (" + PrecioPaquete + ")", false, true);
     paq.Click += delegate { Licencia.Abrir(Licencia.UrlComprar("creditos")); };
     fila.Controls.Add(paq);
    }
    var act = Estilo.Boton("Ya he pagado: actualizar", false, true);
    act.Click += delegate {
     act.Enabled = false;
     // After the refresh the footer is updated. If the user is still on Ajustes, the page is
     // rebuilt so the new plan and credits show.
     Task.Run(() => Licencia.Actualizar(true)).ContinueWith(t => {
      var r = t.Exception == null ? t.Result : new Licencia.Respuesta { Error = t.Exception.GetBaseException().Message };
      ActualizarPie();
      Decir(r.Ok ? "Datos actualizados: plan " + Licencia.Plan + ", " + Licencia.Creditos + " consultas disponibles." : "No he podido actualizar: " + r.Error, false);
      if (paginaActual == "Ajustes") Ir("Ajustes");
     }, TaskScheduler.FromCurrentSynchronizationContext());
    };
    fila.Controls.Add(act);
    cont.Controls.Add(fila);
    var quitar = Estilo.Boton("Quitar la licencia de este PC", false, true);
    quitar.Font = Estilo.F(9);
    quitar.Click += delegate {
     // Default answer is not Yes. Anything other than Yes leaves the license untouched.
     if (MessageBox.Show(this, "EllaNex pasará a la versión gratuita en este PC (la clave sigue siendo tuya para usarla en otro). Para liberar la plaza de este equipo escríbenos desde la web.\n\n¿Continuar?", "EllaNex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
     Licencia.QuitarDeEsteEquipo(); ActualizarPie(); Ir("Ajustes");
    };
    var filaQuitar = Fila(); filaQuitar.Controls.Add(quitar); cont.Controls.Add(filaQuitar);
   }
   // Actualizaciones
   cont.Controls.Add(Estilo.Titulo("Versión", 12));
   cont.Controls.Add(Estilo.Parrafo("Tienes la versión " + Programa.Version + ". Al abrir EllaNex miro si hay una nueva y te la ofrezco: se instala en un clic y conservas todo.", ancho));
   var filaAct = Fila();
   var bAct = Estilo.Boton("Buscar actualizaciones", false, true);
   bAct.Click += delegate { BuscarActualizaciones(bAct); };
   filaAct.Controls.Add(bAct); cont.Controls.Add(filaAct);
   // Cuarentena y protegidas
   cont.Controls.Add(Estilo.Titulo("Seguridad", 12));
   var filaDias = Fila();
   filaDias.Controls.Add(new Label { Text = "Días en cuarentena:", AutoSize = true, Margin = new Padding(0, Estilo.S(6), Estilo.S(6), 0) });
   // The stored value is clamped to 1..365 first, because NumericUpDown throws when Value is set
   // outside its Minimum and Maximum.
   var dias = new NumericUpDown { Minimum = 1, Maximum = 365, Value = Math.Max(1, Math.Min(365, c.DiasCuarentena)), Width = Estilo.S(70) };
   filaDias.Controls.Add(dias);
   cont.Controls.Add(filaDias);
   cont.Controls.Add(Estilo.Parrafo("Carpetas protegidas (una por línea). EllaNex nunca mueve ni borra nada dentro de ellas, además de Windows, Archivos de programa y AppData:", ancho));
   var prot = new TextBox { Multiline = true, WordWrap = false, ScrollBars = ScrollBars.Both, Width = Math.Min(ancho, Estilo.S(700)), Height = Estilo.S(130),
    Font = Estilo.F(9.5f), Text = string.Join("\r\n", c.Protegidas) };
   cont.Controls.Add(prot);
   var vig = new CasillaPlana { Text = "Avisarme si el disco se llena o se acumula basura (lo miro una vez al día, en segundo plano, y solo aviso si merece la pena)", Checked = c.Vigilante, AutoSize = true, MaximumSize = new Size(ancho, 0), Margin = new Padding(0, Estilo.S(10), 0, 0) };
   cont.Controls.Add(vig);
   // Avanzado (desarrollador): clave y modelo.
   TextBox clave = null, servidor = null, modelo = null, servEllaNex = null;
   if (Licencia.Desarrollo) {
    cont.Controls.Add(Estilo.Titulo("Opciones avanzadas (desarrollador)", 12));
    cont.Controls.Add(Estilo.Parrafo("Clave propia de la API de Claude (si la pones, la IA no gasta créditos ni pasa por el servidor). Déjala vacía para probar como un cliente.", ancho));
    clave = new TextBox { Width = Estilo.S(460), UseSystemPasswordChar = true, Text = c.Clave, Font = Estilo.F(10) };
    cont.Controls.Add(clave);
    servidor = new TextBox { Width = Estilo.S(460), Text = c.Servidor, Font = Estilo.F(9), Margin = new Padding(0, Estilo.S(8), 0, 0) };
    modelo = new TextBox { Width = Estilo.S(220), Text = c.Modelo, Font = Estilo.F(9), Margin = new Padding(0, Estilo.S(8), 0, 0) };
    servEllaNex = new TextBox { Width = Estilo.S(460), Text = c.ServidorEllaNex, Font = Estilo.F(9), Margin = new Padding(0, Estilo.S(8), 0, Estilo.S(12)) };
    cont.Controls.Add(new Label { Text = "Servidor de la IA (con clave propia)", AutoSize = true, ForeColor = Estilo.TextoSuave, Margin = new Padding(0, Estilo.S(10), 0, 0) });
    cont.Controls.Add(servidor);
    cont.Controls.Add(new Label { Text = "Modelo", AutoSize = true, ForeColor = Estilo.TextoSuave, Margin = new Padding(0, Estilo.S(6), 0, 0) });
    cont.Controls.Add(modelo);
    cont.Controls.Add(new Label { Text = "Servidor de EllaNex (licencias y créditos)", AutoSize = true, ForeColor = Estilo.TextoSuave, Margin = new Padding(0, Estilo.S(6), 0, 0) });
    cont.Controls.Add(servEllaNex);
   }
   var filaG = Fila();
   filaG.Margin = new Padding(0, Estilo.S(14), 0, 0);
   var guardar = Estilo.Boton("Guardar", true, true);
   guardar.Click += delegate {
    if (clave != null) { c.Clave = clave.Text.Trim(); c.Servidor = servidor.Text.Trim(); c.Modelo = modelo.Text.Trim(); c.ServidorEllaNex = servEllaNex.Text.Trim(); }
    c.DiasCuarentena = (int)dias.Value;
    // Lines are trimmed and blank ones dropped, so empty lines never become protected paths.
    c.Protegidas = prot.Lines.Select(x => x.Trim()).Where(x => x != "").ToList();
    c.Vigilante = vig.Checked;
    bool guardado = c.Guardar();
    // The watcher is registered or removed in the background only for installed builds or
    // developer mode. Its values are copied to locals first and any failure there is ignored.
    if (Instalador.EsInstalado || Licencia.Desarrollo) { var exe = Application.ExecutablePath; var on = c.Vigilante; Task.Run(delegate { try { if (on) Vigilante.Asegurar(exe); else Vigilante.Quitar(); } catch { } }); }
    // The assistant's agent is reset after every save, and the chat reports whether Guardar
    // succeeded.
    ia.Reiniciar();
    ActualizarPie();
    Decir(guardado ? "Ajustes guardados." : "No he podido guardar los ajustes. Prueba otra vez en un momento.", false);
   };
   filaG.Controls.Add(guardar);
   if (!Util.EsAdmin()) {
    var adm = Estilo.Boton("Abrir como administrador", false, true);
    adm.Click += delegate {
     try {
      // Relaunches the executable elevated with the "/esperar" argument and exits this instance.
      // If elevation is refused, Process.Start throws, the catch runs and the app stays open.
      var info = new ProcessStartInfo(Application.ExecutablePath, "/esperar") { Verb = "runas", UseShellExecute = true };
      Process.Start(info);
      Application.Exit();
     } catch { }
    };
    filaG.Controls.Add(adm);
   }
   cont.Controls.Add(filaG);
   cont.Controls.Add(Estilo.Parrafo("EllaNex " + Programa.Version + "  ·  " + c.ServidorEllaNex + "  ·  Tus datos se quedan en tu PC: al servidor solo llegan tu licencia y, si usas la IA, las preguntas que le hagas.", ancho));
  }

  // ------------------------------------------------- lanzar operación + chat
  void Lanzar(FlowLayoutPanel cont, int ancho, string aviso, Func<IProgress<string>, Func<bool>, Propuesta> tarea) {
   // While another job runs, any previous result card on this page is replaced by the busy notice
   // and nothing starts.
   if (ocupado) {
    var viejo = cont.Controls.OfType<Control>().FirstOrDefault(x => x.Tag as string == "resultado");
    if (viejo != null) cont.Controls.Remove(viejo);
    cont.Controls.Add(AvisoOcupado(ancho));
    return;
   }
   // A page holds at most one result card. The old one is removed before the progress card goes
   // in.
   var anterior = cont.Controls.OfType<Control>().FirstOrDefault(x => x.Tag as string == "resultado");
   if (anterior != null) cont.Controls.Remove(anterior);
   var res = new Panel { Tag = "resultado", Width = ancho, Height = Estilo.S(70), BackColor = Estilo.Tarjeta,
    Margin = new Padding(0, Estilo.S(10), 0, 0), Padding = new Padding(Estilo.S(20)) };
   var prog = new Label { Text = aviso, Font = Estilo.F(11), ForeColor = Estilo.TextoSuave, AutoSize = true, Location = new Point(Estilo.S(20), Estilo.S(22)) };
   res.Controls.Add(prog);
   cont.Controls.Add(res);
   var pagina = paginaActual;                       // a dónde hay que devolver el resultado al acabar
   // Progress text goes to the card's label unless a cancel is under way, so "Cancelando..." is
   // not overwritten.
   Ejecutar(TituloDe(pagina, aviso), pagina, tarea, t => { if (!cancelar) prog.Text = t; }, delegate(Propuesta p) {
    var raiz = res.Parent;
    // Comparing raiz.Parent with centro matters because Ir builds a new container on every visit.
    // A container left over from an earlier visit to the same page fails this test.
    bool visible = raiz != null && paginaActual == pagina && raiz.Parent == centro;   // el usuario sigue en esta página
    if (raiz != null) raiz.Controls.Remove(res);
    res.Dispose();
    // The job is over, so Recuperar must no longer try to reattach its card.
    panelTrabajo = null; paginaTrabajo = null;
    // A null result means cancel or failure. If the page is on screen, a "Empezar de nuevo" button
    // tagged "resultado" replaces the progress card and reopens the page.
    if (p == null) {
     if (visible) {
      var atras = Estilo.Boton("Empezar de nuevo", false, true); atras.Tag = "resultado";
      atras.Margin = new Padding(0, Estilo.S(12), 0, 0);
      atras.Click += delegate { Ir(pagina); };
      raiz.Controls.Add(atras);
     }
     return;
    }
    if (visible) { raiz.Controls.Add(VistaPropuesta(p, ancho)); AnotarResultado(pagina, p); }
    else { pendientes[pagina] = p; Tarjeta(p); }     // se ve al volver o desde Historial
   });
   // Set after Ejecutar starts. The continuation is posted to the UI thread, which is busy in this
   // method, so these values are in place before the completion handler reads them.
   paginaTrabajo = pagina;
   panelTrabajo = res;
  }

  /// <summary>
  /// Builds the title for the progress overlay. Example: page "A fondo" with aviso "Revisando
  /// Descargas..." gives "Revisando instaladores viejos". Other pages fall back to the aviso
  /// without its trailing dots, so "Midiendo tus carpetas..." becomes "Midiendo tus carpetas".
  /// </summary>
  static string TituloDe(string pagina, string aviso) {
   switch (pagina) {
    case "Limpiar":  return "Buscando basura para limpiar";
    case "Espacio":  return "Midiendo lo que ocupa cada carpeta";
    case "Buscar":   return "Buscando archivos";
    case "A fondo":
     if (aviso.StartsWith("Buscando duplicados")) return "Buscando copias repetidas";
     if (aviso.StartsWith("Revisando Descargas")) return "Revisando instaladores viejos";
     break;
   }
   return aviso.TrimEnd('.');
  }

  /// <summary>
  /// Shared runner for page and chat jobs. It marks the window busy, shows the overlay with a
  /// cancel option, runs the task on the thread pool, and calls alTerminar exactly once on the UI
  /// thread.
  /// </summary>
  void Ejecutar(string titulo, string clave, Func<IProgress<string>, Func<bool>, Propuesta> tarea, Action<string> alAvanzar, Action<Propuesta> alTerminar) {
   Ocupado(true, true);
   cancelar = false;
   estado.Text = "Trabajando...";
   Progreso.Empezar(titulo, clave);
   cartel.Mostrar(true);
   // The Progress<string> is created on the UI thread, so its callbacks run there and may touch
   // controls. Updates are dropped once a cancel was requested.
   var progreso = new Progress<string>(delegate(string t) { if (cancelar) return; estado.Text = t; Progreso.Texto = t; if (alAvanzar != null) alAvanzar(t); });
   Task.Run(() => tarea(progreso, delegate { return cancelar; }))
    .ContinueWith(delegate(Task<Propuesta> t) {
     bool cancelado = cancelar;
     // Success is reported only when the job was neither cancelled nor faulted.
     Progreso.Terminar(!cancelado && t.Exception == null);
     cartel.Ocultar();
     Ocupado(false, false);
     estado.Text = "";
     cancelar = false;
     // Cancel is checked before the exception, so a task that throws after a cancel still reads as
     // "Cancelado". Both paths hand null to alTerminar.
     if (cancelado) { Decir("Cancelado. No he cambiado nada.", false); alTerminar(null); return; }
     if (t.Exception != null) { Decir("No he podido terminar: " + t.Exception.GetBaseException().Message, false); alTerminar(null); return; }
     alTerminar(t.Result);
    }, TaskScheduler.FromCurrentSynchronizationContext());
  }

  void Ocupado(bool si, bool cancelable) {
   // Sets the busy flag that gates starting, applying and chat handling.
   ocupado = si;
   if (enlaceCancelar != null) enlaceCancelar.Visible = false; // ahora el Cancelar principal vive en la jaula de progreso
  }

  Control VistaPropuesta(Propuesta p, int ancho) {
   // Setting both fields makes a typed "apply" in the chat target the proposal now on screen.
   actual = p;
   ultimaPropuesta = p;
   int a = ancho - Estilo.S(40); // el panel tiene Padding(Estilo.S(20)) a cada lado
   var panel = new FlowLayoutPanel { Tag = "resultado", Width = ancho, AutoSize = true,
    FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Estilo.Tarjeta,
    Padding = new Padding(Estilo.S(20)), Margin = new Padding(0, Estilo.S(10), 0, 0) };
   // The size is appended to the title only for a positive byte count on proposals that are not
   // about copies.
   panel.Controls.Add(new Label { Text = p.Titulo + (p.Bytes > 0 && !p.Copias ? "   -   " + Util.Tamano(p.Bytes) : ""),
    Font = Estilo.F(13, FontStyle.Bold), ForeColor = Estilo.Texto, AutoSize = true, MaximumSize = new Size(a, 0) });
   panel.Controls.Add(new Label { Text = p.Explicacion,
    Font = Estilo.F(10.5f), ForeColor = Estilo.Texto, AutoSize = true, MaximumSize = new Size(a, 0), Margin = new Padding(0, Estilo.S(8), 0, Estilo.S(10)) });
   // Items can be marked only when there is something left to apply. Report-only and already
   // applied proposals show the counts read-only.
   bool seleccionable = !p.SoloInforme && p.Aplicar != null && !p.Aplicada;
   Galeria gal = null;
   Button ap = null;   // el botón de aplicar, para ponerle la cuenta de lo marcado
   Action contar = null;
   // A space report gets its own view instead of the detail list.
   if (p.Datos is InformeEspacio) {
    panel.Controls.Add(new VistaEspacio((InformeEspacio)p.Datos, a));
   } else if (p.Detalle.Count > 0) {
    // List height is 22 per line plus 30, clamped to 70..340. Example: 5 lines give 140; 20 lines
    // would give 470 and are capped at 340.
    var lb = new ListBox { Width = a, Height = Estilo.S(Math.Max(70, Math.Min(340, 22 * p.Detalle.Count + 30))),
     Font = Estilo.F(9.5f), BorderStyle = BorderStyle.None, HorizontalScrollbar = true,
     IntegralHeight = false };
    lb.Items.AddRange(p.Detalle.Cast<object>().ToArray());
    lb.DoubleClick += delegate {
     if (lb.SelectedItem == null) return;
     var linea = lb.SelectedItem.ToString();
     // Double-click opens the first path in the line. It starts one character before ":\" to
     // include the drive letter and is cut at "  ->" or "  (". Example: "C:\a\b.txt  -> D:\b.txt"
     // opens "C:\a\b.txt". pos > 0 requires a character before the colon.
     int pos = linea.IndexOf(":\\", StringComparison.Ordinal);
     if (pos > 0) { var ruta = linea.Substring(pos - 1).Split(new[] { "  ->", "  (" }, StringSplitOptions.None)[0].Trim(); Util.AbrirEnExplorador(ruta); }
    };
    // vista previa en miniaturas cuando la propuesta lleva tanda de archivos (duplicados, imágenes...)
    if (p.Elementos != null && p.Elementos.Count > 0) {
     // La cuenta de lo marcado y lo que pesa: para no tener que recordarlo uno mismo.
     var cuenta = new Label { AutoSize = true, Font = Estilo.F(10.5f, FontStyle.Bold), ForeColor = Estilo.Texto,
      Margin = new Padding(0, Estilo.S(2), 0, Estilo.S(8)) };
     // Recounts from the elements each time. Blocked items never count as marked or in the total,
     // and the apply button's text is refreshed alongside the counter.
     contar = delegate {
      var marcados = p.Elementos.Where(x => x.Marcado && !x.Bloqueado).ToList();
      int total = p.Elementos.Count(x => !x.Bloqueado);
      cuenta.Text = seleccionable
       ? (p.Copias ? "Marcados para quitar: " : "Seleccionados: ") + marcados.Count + " de " + total
         + "  (" + Util.Tamano(marcados.Sum(x => x.Bytes)) + ")"
       : p.Elementos.Count + " archivos";
      // Example: 3 marked items with Verbo "Quitar" give "Quitar 3 archivos  (size)". With nothing
      // marked the plain verb is shown, and the size is omitted when the marked items total zero
      // bytes.
      if (ap != null) ap.Text = marcados.Count == 0 ? p.Verbo : p.Verbo + " " + marcados.Count + (marcados.Count == 1 ? " archivo" : " archivos") + (marcados.Sum(x => x.Bytes) > 0 ? "  (" + Util.Tamano(marcados.Sum(x => x.Bytes)) + ")" : "");
     };
     panel.Controls.Add(cuenta);
     // The gallery gets the centre's height minus 150, but at least 420 units.
     int hg = Math.Max(Estilo.S(420), centro.ClientSize.Height - Estilo.S(150));
     gal = new Galeria(p, a, hg, delegate { contar(); });
     var tip = new ToolTip();
     // The filter row appears only when the files fall into more than one category. Categories are
     // listed by descending count.
     var cats = p.Elementos.GroupBy(x => Galeria.Categoria(x.Ruta)).ToDictionary(g => g.Key, g => g.Count());
     if (cats.Count > 1) {
      var fc = Fila(); fc.MaximumSize = new Size(a, 0); fc.Margin = new Padding(0, 0, 0, Estilo.S(2));
      fc.Controls.Add(new Label { Text = "Mostrar:", AutoSize = true, Font = Estilo.F(9.5f), ForeColor = Estilo.TextoSuave, Margin = new Padding(0, Estilo.S(6), Estilo.S(6), 0) });
      var ops = new List<Button>();
      var todo = Estilo.Opcion("Todo (" + p.Elementos.Count + ")", ops, delegate { gal.Filtro = "Todo"; contar(); });
      fc.Controls.Add(todo);
      var nombres = new Dictionary<string, string> { { "Imagenes", "Fotos" }, { "Videos", "Vídeos" }, { "Musica", "Música" }, { "Documentos", "Documentos" }, { "Otros", "Otros" } };
      foreach (var k in cats.OrderByDescending(x => x.Value)) {
       string clave = k.Key;
       // clave is copied per iteration so each filter button sets its own category.
       fc.Controls.Add(Estilo.Opcion(nombres[clave] + " (" + k.Value + ")", ops, delegate { gal.Filtro = clave; contar(); }));
      }
      foreach (var b in ops) { b.Font = Estilo.F(9f); b.Padding = new Padding(Estilo.S(8), Estilo.S(3), Estilo.S(8), Estilo.S(3)); b.Margin = new Padding(0, 0, Estilo.S(6), Estilo.S(6)); }
      Estilo.Activar(todo, ops);
      panel.Controls.Add(fc);
     }
     var fm = Fila(); fm.MaximumSize = new Size(a, 0); fm.Margin = new Padding(0, 0, 0, Estilo.S(2));
     if (seleccionable) {
      fm.Controls.Add(new Label { Text = p.Copias ? "Marcar para quitar:" : "Marcar:", AutoSize = true, Font = Estilo.F(9.5f), ForeColor = Estilo.TextoSuave, Margin = new Padding(0, Estilo.S(6), Estilo.S(6), 0) });
      if (p.Copias) {
       var b1 = Estilo.Mini("Lo que sugiere EllaNex"); b1.Click += delegate { gal.MarcarSugerencia(); contar(); };
       var b2 = Estilo.Mini("Las más pequeñas"); b2.Click += delegate { gal.MarcarPorTamano(true); contar(); };
       var b3 = Estilo.Mini("Las más grandes"); b3.Click += delegate { gal.MarcarPorTamano(false); contar(); };
       tip.SetToolTip(b1, "Vuelve a la propuesta inicial: en cada grupo se queda la copia que mejor está colocada.");
       tip.SetToolTip(b2, "En cada grupo marca para quitar todas menos la más grande (la de más calidad).");
       tip.SetToolTip(b3, "En cada grupo marca para quitar todas menos la más pequeña.");
       fm.Controls.Add(b1); fm.Controls.Add(b2); fm.Controls.Add(b3);
      }
      var t1 = Estilo.Mini("Todo"); t1.Click += delegate { gal.MarcarTodo(true); contar(); };
      var t0 = Estilo.Mini("Nada"); t0.Click += delegate { gal.MarcarTodo(false); contar(); };
      tip.SetToolTip(t1, "Marca todo lo que se ve con el filtro actual."); tip.SetToolTip(t0, "Desmarca todo lo que se ve con el filtro actual.");
      fm.Controls.Add(t1); fm.Controls.Add(t0);
     }
     fm.Controls.Add(new Label { Text = "   Miniaturas:", AutoSize = true, Font = Estilo.F(9.5f), ForeColor = Estilo.TextoSuave, Margin = new Padding(0, Estilo.S(6), Estilo.S(6), 0) });
     var menos = Estilo.Mini("−"); var masT = Estilo.Mini("+");
     tip.SetToolTip(menos, "Miniaturas más pequeñas (caben más)"); tip.SetToolTip(masT, "Miniaturas más grandes");
     // Thumbnail size is an index into Galeria.Anchos. The buttons disable themselves at 0 and at
     // the last index so the index stays in range.
     menos.Click += delegate { gal.Tamano--; menos.Enabled = gal.Tamano > 0; masT.Enabled = true; };
     masT.Click += delegate { gal.Tamano++; masT.Enabled = gal.Tamano < Galeria.Anchos.Length - 1; menos.Enabled = true; };
     var alternar = Estilo.Mini("Ver como lista");
     fm.Controls.Add(menos); fm.Controls.Add(masT); fm.Controls.Add(alternar);
     panel.Controls.Add(fm);
     panel.Controls.Add(gal);
     // Thumbnails are the default when elements exist. The toggle swaps visibility between gallery
     // and list and relabels itself.
     lb.Visible = false;
     alternar.Click += delegate { lb.Visible = !lb.Visible; gal.Visible = !lb.Visible; alternar.Text = lb.Visible ? "Ver miniaturas" : "Ver como lista"; };
    }
    panel.Controls.Add(lb);
   }
   if (p.Aplicada) {
    panel.Controls.Add(new Label { Text = "✓ Esto ya está aplicado.", Font = Estilo.F(10.5f, FontStyle.Bold), ForeColor = Estilo.Verde,
     AutoSize = true, Margin = new Padding(0, Estilo.S(12), 0, 0) });
   } else if (!p.SoloInforme && p.Aplicar != null) {
    var fila = Fila();
    fila.Margin = new Padding(0, Estilo.S(12), 0, 0);
    ap = Estilo.Boton(p.Verbo, true, true);
    var no = Estilo.Boton("Ahora no", false, true);
    // A proposal with elements but nothing marked (blocked ones excluded) is refused before
    // anything runs.
    ap.Click += delegate { if (p.Elementos != null && p.Elementos.Count > 0 && !p.Elementos.Any(x => x.Marcado && !x.Bloqueado)) { Decir("No has marcado nada, así que no hay nada que hacer.", false); return; }
     // ¿Ha marcado grupos enteros? Avisa, porque se queda sin ninguna copia.
     int enteros = gal != null ? gal.GruposEnteros() : 0;
     // Any group with every copy marked triggers a confirmation. Anything other than Yes cancels
     // the apply.
     if (enteros > 0 && MessageBox.Show(this, "En " + enteros + (enteros == 1 ? " grupo" : " grupos") + " has marcado todas las copias, así que no quedaría ninguna.\n\nSeguirían en la cuarentena " + Ajustes.Instancia.DiasCuarentena + " días por si te equivocas. ¿Seguir?",
      "EllaNex", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;
     ap.Enabled = false; no.Enabled = false; Aplicar(p, panel);
     // Aplicar marks the proposal as applied when it starts; if it stopped before that (busy, or
     // no plan), the buttons come back so it can be applied later.
     if (!p.Aplicada) { ap.Enabled = true; no.Enabled = true; } };
    // Both buttons are registered so MarcarPropuesta can replace them with the status text while
    // the apply runs and after it ends.
    Registrar(p, ap, no);
    no.Click += delegate {
     Decir("Vale, no he tocado nada.", false);
     // Opened from the assistant (page "") with somewhere to go back to, it returns there.
     // Otherwise the card is removed and the history entry forgets the proposal.
     if (paginaActual == "" && posHist > 0) Atras();     // la vista venía del Historial
     else { if (panel.Parent != null) panel.Parent.Controls.Remove(panel); AnotarResultado(paginaActual, null); }
    };
    fila.Controls.Add(ap); fila.Controls.Add(no);
    panel.Controls.Add(fila);
    if (!string.IsNullOrEmpty(p.Nota)) panel.Controls.Add(new Label { Text = p.Nota,
     Font = Estilo.F(9.5f), ForeColor = Estilo.TextoSuave, AutoSize = true, MaximumSize = new Size(a, 0), Margin = new Padding(0, Estilo.S(2), 0, 0) });
   }
   if (paginaActual == "") {      // se abrió desde el Historial: se puede volver
    var volver = Estilo.Mini("←  Volver");
    volver.Margin = new Padding(0, Estilo.S(14), 0, 0);
    // With no earlier entry to return to, Volver falls back to Inicio.
    volver.Click += delegate { if (posHist > 0) Atras(); else Ir("Inicio"); };
    panel.Controls.Add(volver);
   }
   if (contar != null) contar();   // cuenta y botón con los valores iniciales
   return panel;
  }

  Control PanelDe(Propuesta p) {
   // A panel is returned only for the proposal currently displayed, so chat-applied results land
   // in the page just when that page shows it.
   if (!ReferenceEquals(p, actual)) return null;
   if (centro.Controls.Count <= 0) return null;
   // centro's first child is the page container that Ir creates; the result card inside it carries
   // the "resultado" tag.
   return centro.Controls[0].Controls.OfType<Control>().FirstOrDefault(x => x.Tag as string == "resultado");
  }

  string AvisoCaducada() {
   return "Tu plan de EllaNex caducó el " + Licencia.ValidaHasta.ToLocalTime().ToString("dd/MM/yyyy") +
    ". Puedo seguir analizando tu PC y enseñarte lo que sobra, pero para limpiar, ordenar o mover hace falta un plan (desde " + PrecioEsencial + "). Deshacer cambios sigue funcionando.";
  }
  string AvisoSinPlan(Propuesta p) {
   if (Licencia.Caducada) return AvisoCaducada();
   // The recoverable size is mentioned only when the proposal frees a positive number of bytes.
   return "Esto ya está preparado" + (p.Bytes > 0 ? ": " + Util.Tamano(p.Bytes) + " que puedes recuperar" : "") +
    ". En la versión gratuita te lo enseño todo, pero para aplicarlo hace falta un plan (desde " + PrecioEsencial + ", todo incluido y con el técnico IA). Te dejo los planes a la izquierda.";
  }
  void Aplicar(Propuesta p, Control panel) {
   // Proposals whose title starts with "Deshacer" bypass the plan check, so undo works without a
   // plan. Other proposals send the user to the plans page.
   if (!Licencia.PuedeAplicar && !p.Titulo.StartsWith("Deshacer")) { Decir(AvisoSinPlan(p), false); Ir("Activar"); return; }
   if (ocupado) { Decir("Espera a que termine lo que estoy haciendo.", false); return; }
   // Cerrado antes de lanzarlo: se puede pulsar Aplicar desde el chat Y desde la
   // página, y no debe aplicarse dos veces.
   if (p.Aplicada) { Decir("Eso ya está aplicado.", false); return; }
   p.Aplicada = true;
   // All buttons registered for this proposal, in page and chat, switch to "Aplicando..." at once.
   MarcarPropuesta(p, "Aplicando...", Estilo.TextoSuave);
   Ocupado(true, false);
   estado.Text = "Aplicando...";
   Progreso.Empezar("Aplicando: " + p.Titulo, "aplicar " + p.Titulo);
   cartel.Mostrar(false);
   var progreso = new Progress<string>(delegate(string t) { estado.Text = t; Progreso.Texto = t; });
   // No cancel delegate is passed to p.Aplicar, so an apply runs to completion once started.
   Task.Run(() => p.Aplicar(progreso))
    .ContinueWith(delegate(Task<string> t) {
     Progreso.Terminar(t.Exception == null);
     cartel.Ocultar();
     Ocupado(false, false);
     estado.Text = "";
     // The chat gets either the exception message or the text returned by Aplicar.
     string msg = t.Exception != null ? "Algo ha fallado: " + t.Exception.GetBaseException().Message : t.Result;
     MarcarPropuesta(p, t.Exception != null ? "No se pudo aplicar" : "✓ Hecho", t.Exception != null ? Estilo.Rojo : Estilo.Verde);
     Decir(msg, false);
     // The result line is added to the page card only while it is still attached. Tarjeta passes
     // null, so chat-only results skip this.
     if (panel != null && panel.Parent != null) panel.Controls.Add(new Label { Text = msg,
      Font = Estilo.F(10.5f, FontStyle.Bold), ForeColor = t.Exception != null ? Estilo.Rojo : Estilo.Verde,
      AutoSize = true, MaximumSize = new Size(panel.Width - Estilo.S(40), 0), Margin = new Padding(0, Estilo.S(10), 0, 0) });
    }, TaskScheduler.FromCurrentSynchronizationContext());
  }

  // -------------------------------------------------------- panel de chat
  void CrearChat() {
   // The chat is a right-docked column: header, message list, and a bottom area with suggestions,
   // input box and status line.
   chat = new Panel { Dock = DockStyle.Right, Width = Estilo.S(390), BackColor = Color.White };
   var cab = new Panel { Dock = DockStyle.Top, Height = Estilo.S(64), BackColor = Color.White };
   cab.Paint += delegate(object s, PaintEventArgs e) {
    Estilo.Escudo(e.Graphics, new RectangleF(Estilo.S(18), Estilo.S(16), Estilo.S(28), Estilo.S(30)));
    using (var f = Estilo.F(13, FontStyle.Bold)) using (var b = new SolidBrush(Estilo.Texto)) e.Graphics.DrawString("Asistente", f, b, Estilo.S(52), Estilo.S(12));
    // The subtitle depends on Ajustes.ProActivo and is redrawn on each paint, which ActualizarPie
    // triggers by invalidating the chat.
    using (var f = Estilo.F(8.5f)) using (var b = new SolidBrush(Estilo.TextoSuave)) e.Graphics.DrawString(Ajustes.Instancia.ProActivo ? "Con IA: entiende cualquier pregunta sobre tu PC" : "Explica, propone y lo hace cuando tu digas", f, b, Estilo.S(54), Estilo.S(38));
    using (var pen = new Pen(Estilo.Borde)) e.Graphics.DrawLine(pen, 0, cab.Height - 1, cab.Width, cab.Height - 1);
   };
   var borrar = new LinkLabel { Text = "Borrar chat", AutoSize = true, Font = Estilo.F(8.5f),
    LinkColor = Estilo.TextoSuave, ActiveLinkColor = Estilo.Azul, LinkBehavior = LinkBehavior.HoverUnderline,
    Anchor = AnchorStyles.Top | AnchorStyles.Right };
   borrar.LinkClicked += delegate { BorrarChat(); };
   cab.Controls.Add(borrar);
   // Keeps the link 14 units from the header's right edge whenever the header resizes.
   cab.Resize += delegate { borrar.Location = new Point(cab.Width - borrar.PreferredWidth - Estilo.S(14), Estilo.S(14)); };

   mensajes = new PanelChat { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
    WrapContents = false, AutoScroll = true, Padding = new Padding(Estilo.S(14), Estilo.S(10), Estilo.S(8), Estilo.S(10)), BackColor = Color.White };

   var pieChat = new Panel { Dock = DockStyle.Bottom, Height = Estilo.S(140), BackColor = Color.White, Padding = new Padding(Estilo.S(14), Estilo.S(6), Estilo.S(14), Estilo.S(10)) };

   var sugerencias = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Estilo.S(64), WrapContents = true, BackColor = Color.White };
   foreach (var sug in new[] { "Limpia el PC", "Qué ocupa más", "Ordena Descargas", "Deshaz" }) {
    var b = new BotonPlano(false) { Text = sug, AutoSize = true, FlatStyle = FlatStyle.Flat, Font = Estilo.F(8.5f), ForeColor = Estilo.Azul,
     BackColor = Estilo.Suave, Cursor = Cursors.Hand, Margin = new Padding(0, 0, Estilo.S(6), Estilo.S(6)), UseVisualStyleBackColor = false };
    b.FlatAppearance.BorderSize = 0;
    // sug is copied per iteration, and a suggestion is sent exactly as if the user had typed it.
    b.Click += delegate { Enviar(sug); };
    sugerencias.Controls.Add(b);
   }

   entrada = new TextBox { Dock = DockStyle.Fill, Font = Estilo.F(11), Multiline = true, BorderStyle = BorderStyle.FixedSingle };
   entrada.KeyDown += delegate(object s, KeyEventArgs e) {
    // Enter sends; Shift+Enter falls through and inserts a new line in the multiline box.
    if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; Enviar(entrada.Text); }
   };
   var enviar = Estilo.Boton("Enviar", true, true);
   enviar.Dock = DockStyle.Right;
   enviar.AutoSize = false; enviar.Width = Estilo.S(84); enviar.Margin = new Padding(0); enviar.Padding = new Padding(0);
   enviar.Click += delegate { Enviar(entrada.Text); };
   var lineaEntrada = new Panel { Dock = DockStyle.Fill };
   lineaEntrada.Controls.Add(entrada);
   lineaEntrada.Controls.Add(enviar);

   var abajo = new Panel { Dock = DockStyle.Bottom, Height = Estilo.S(24) };
   estado = new Label { Dock = DockStyle.Fill, ForeColor = Estilo.TextoSuave, Font = Estilo.F(8.5f),
    TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
   enlaceCancelar = new LinkLabel { Text = "Cancelar", Dock = DockStyle.Right, AutoSize = true, Font = Estilo.F(9, FontStyle.Bold),
    LinkColor = Estilo.Rojo, ActiveLinkColor = Estilo.Rojo, LinkBehavior = LinkBehavior.HoverUnderline,
    Visible = false, Padding = new Padding(0, Estilo.S(3), 0, 0) };
   // Older cancel link. Ocupado keeps it hidden, and the overlay's Cancelar button is the one in
   // use.
   enlaceCancelar.LinkClicked += delegate { cancelar = true; estado.Text = "Cancelando..."; enlaceCancelar.Visible = false; };
   abajo.Controls.Add(estado); abajo.Controls.Add(enlaceCancelar);

   // lineaEntrada docks Fill and is added first, so it takes whatever space abajo (bottom) and
   // sugerencias (top) leave.
   pieChat.Controls.Add(lineaEntrada);
   pieChat.Controls.Add(sugerencias);
   pieChat.Controls.Add(abajo);

   chat.Controls.Add(mensajes); chat.Controls.Add(pieChat); chat.Controls.Add(cab);
   var borde = new Panel { Dock = DockStyle.Right, Width = Estilo.S(1), BackColor = Estilo.Borde };
   Controls.Add(chat); Controls.Add(borde);

   // Every bubble is re-fitted when the message list changes width.
   mensajes.Resize += delegate { foreach (Control b in mensajes.Controls) Ajustar(b); };
  }
  void Ajustar(Control c) {
   // Bubbles are 30 units narrower than the list and their labels another 28, so text wraps inside
   // the bubble's padding.
   int ancho = mensajes.ClientSize.Width - Estilo.S(30);
   c.MaximumSize = new Size(ancho, 0);
   foreach (Control h in c.Controls) if (h is Label) h.MaximumSize = new Size(ancho - Estilo.S(28), 0);
  }
  void Decir(string texto, bool mio) { Burbuja(texto, mio, null, true); }
  void DecirCon(string texto, IEnumerable<string> herramientas) { Burbuja(texto, false, herramientas == null ? null : herramientas.ToList(), true); }
  void Burbuja(string texto, bool mio, List<string> herramientas, bool guardar) {
   // Callable from any thread. Off the UI thread it re-posts itself with BeginInvoke.
   if (InvokeRequired) { BeginInvoke((Action)delegate { Burbuja(texto, mio, herramientas, guardar); }); return; }
   var b = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
    BackColor = mio ? Estilo.BurbujaYo : Estilo.BurbujaIA, Padding = new Padding(Estilo.S(12), Estilo.S(9), Estilo.S(12), Estilo.S(9)),
    Margin = new Padding(mio ? Estilo.S(40) : 0, 0, 0, Estilo.S(10)) };
   // La IA cuela botones como [[abrir:id]], [[abrir]] o [[reiniciar]] en lo suyo: se pintan como botones de verdad.
   var usados = new HashSet<string>();
   int desde = 0;
   // Markers are parsed only in assistant messages. Example: "Mira esto [[abrir:xyz]] y luego"
   // becomes a label "Mira esto", a button for tool xyz, then a label "y luego". [[reiniciar]]
   // becomes a red restart button. Unknown tool ids produce no button, and a tool is shown once
   // per bubble.
   if (!mio) foreach (Match m in MarcaBoton.Matches(texto)) {
    TextoBurbuja(b, texto.Substring(desde, m.Index - desde));
    desde = m.Index + m.Length;
    if (m.Groups[1].Value == "reiniciar") b.Controls.Add(BotonChat("↻ Reiniciar el PC", Estilo.Rojo, PedirReinicio));
    else { var h = HerramientasWin.Por(m.Groups[2].Value); if (h != null && usados.Add(h.Id)) b.Controls.Add(BotonHerramienta(h)); }
   }
   TextoBurbuja(b, texto.Substring(desde));
   // Tool ids passed alongside the text add a row of buttons below it. Ids already shown inline,
   // unknown ids and duplicates are skipped.
   var extra = (herramientas ?? new List<string>()).Where(x => HerramientasWin.Por(x) != null && !usados.Contains(x)).Distinct().ToList();
   if (extra.Count > 0) {
    var fila = new FlowLayoutPanel { AutoSize = true, WrapContents = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, Estilo.S(6), 0, 0) };
    foreach (var id in extra) fila.Controls.Add(BotonHerramienta(HerramientasWin.Por(id)));
    b.Controls.Add(fila);
   }
   Ajustar(b);
   // Nested button rows are capped 24 units under the bubble width, the bubble's left and right
   // padding.
   foreach (Control c in b.Controls) if (c is FlowLayoutPanel) c.MaximumSize = new Size(b.MaximumSize.Width - Estilo.S(24), 0);
   mensajes.Controls.Add(b);
   mensajes.Mostrar(b);
   // The raw text, markers included, is what gets saved, so reloading the chat rebuilds the
   // buttons.
   if (guardar) GuardarMensaje(mio, texto, herramientas);
  }
  /// <summary>
  /// Group 1 is the marker kind. Group 2 is an optional tool id of lowercase letters and
  /// underscores after a colon.
  /// </summary>
  static readonly Regex MarcaBoton = new Regex(@"\[\[(abrir|reiniciar)(?::([a-z_]+))?\]\]");
  void TextoBurbuja(FlowLayoutPanel b, string t) {
   // Surrounding spaces and line breaks around markers are trimmed. Empty pieces produce no label.
   t = (t ?? "").Trim('\r', '\n', ' ');
   if (t == "") return;
   b.Controls.Add(new Label { Text = t, AutoSize = true, Font = Estilo.F(10), ForeColor = Estilo.Texto,
    Margin = new Padding(0, Estilo.S(2), 0, Estilo.S(2)) });
  }
  Button BotonHerramienta(HerramientaWin h) {
   return BotonChat("Abrir " + h.Nombre, Estilo.Azul, delegate {
    string r = HerramientasWin.Abrir(h.Id);
    // As on the tools page, a reply starting with "No" is treated as a failure and said in the
    // chat.
    if (r.StartsWith("No")) Decir(r, false);
   });
  }
  Button BotonChat(string texto, Color color, Action accion) {
   var b = new BotonPlano(false) { Text = texto, AutoSize = true, FlatStyle = FlatStyle.Flat, Font = Estilo.F(9, FontStyle.Bold),
    ForeColor = Color.White, BackColor = color, Cursor = Cursors.Hand,
    Margin = new Padding(0, Estilo.S(4), Estilo.S(6), Estilo.S(6)), Padding = new Padding(Estilo.S(6), Estilo.S(2), Estilo.S(6), Estilo.S(2)), UseVisualStyleBackColor = false };
   b.FlatAppearance.BorderSize = 0;
   // The action runs on every click; BotonChat itself never disables the button.
   b.Click += delegate { accion(); };
   return b;
  }
  Actualizador.Info nuevaVersion;
  /// <summary>
  /// Guards against starting a second download while one is in progress.
  /// </summary>
  bool actualizando;
  void OfrecerActualizacion(Actualizador.Info i) {
   nuevaVersion = i;
   // When Actualizador.Puede is false, the update is only announced in the chat, without buttons.
   if (!Actualizador.Puede) { Decir("Hay una versión nueva de EllaNex (" + i.Version + "). (Modo desarrollador: se actualiza con Instalar EllaNex.bat.)", false); return; }
   var c = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
    BackColor = Estilo.Suave, Padding = new Padding(Estilo.S(12), Estilo.S(10), Estilo.S(12), Estilo.S(10)),
    Margin = new Padding(0, 0, 0, Estilo.S(10)), BorderStyle = BorderStyle.FixedSingle };
   c.Controls.Add(new Label { Text = "Hay una versión nueva: " + i.Version, AutoSize = true, Font = Estilo.F(10.5f, FontStyle.Bold), ForeColor = Estilo.Texto });
   c.Controls.Add(new Label { Text = (i.Notas != "" ? "Novedades: " + i.Notas + "\n\n" : "") + "Se instala en unos segundos y EllaNex se vuelve a abrir solo. Tus ajustes, tu historial, la cuarentena y tu licencia se conservan.",
    AutoSize = true, Font = Estilo.F(9.5f), ForeColor = Estilo.Texto, Margin = new Padding(0, Estilo.S(4), 0, Estilo.S(6)) });
   var fila = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
   var estadoAct = new Label { AutoSize = true, Font = Estilo.F(9), ForeColor = Estilo.TextoSuave, Margin = new Padding(0, Estilo.S(4), 0, 0) };
   Button ya = null, luego = null;
   // Both variables are declared before creation so each button's handler can disable the other.
   ya = BotonChat("Actualizar ahora", Estilo.Acento, delegate { ActualizarAhora(i, ya, luego, estadoAct); });
   // Postponing disables both buttons and re-fits the card to the longer status text.
   luego = BotonChat("Más tarde", Estilo.TextoSuave, delegate { ya.Enabled = false; luego.Enabled = false; estadoAct.Text = "Vale. Te lo vuelvo a ofrecer la próxima vez que abras EllaNex (o en Ajustes > Buscar actualizaciones)."; Ajustar(c); });
   fila.Controls.Add(ya); fila.Controls.Add(luego);
   c.Controls.Add(fila); c.Controls.Add(estadoAct);
   Ajustar(c);
   mensajes.Controls.Add(c);
   mensajes.Mostrar(c);
  }
  void ActualizarAhora(Actualizador.Info i, Button ya, Button luego, Label estadoAct) {
   if (actualizando) return;
   // Refuses while a job runs, leaving the buttons enabled so the user can retry.
   if (ocupado) { estadoAct.Text = "Espera a que termine lo que estoy haciendo y vuelve a pulsar."; return; }
   actualizando = true; ya.Enabled = false; luego.Enabled = false;
   estadoAct.Text = "Descargando la versión " + i.Version + "...";
   // Download progress arrives on a worker thread and is posted to the UI with BeginInvoke.
   // Failures of that post are ignored.
   Task.Run(() => Actualizador.Descargar(i, pct => { try { BeginInvoke(new Action(delegate { estadoAct.Text = "Descargando la versión " + i.Version + "... " + pct + " %"; })); } catch { } }))
    .ContinueWith(t => {
     // A failed download clears the guard and re-enables both buttons so the user can try again.
     if (t.Exception != null) { actualizando = false; ya.Enabled = true; luego.Enabled = true; estadoAct.Text = "No se ha podido actualizar: " + t.Exception.GetBaseException().Message + "."; return; }
     estadoAct.Text = "Comprobado. Instalando y volviendo a abrir EllaNex...";
     // The notes are saved before installing. On the next start, the Shown handler sees a new
     // version and shows them in the update bubble.
     var aj = Ajustes.Instancia; aj.NotasNuevas = i.Notas ?? ""; aj.Guardar();  // se lo cuenta al reabrir
     try { Actualizador.Instalar(t.Result); }
     catch (Exception e) { actualizando = false; ya.Enabled = true; estadoAct.Text = "No se ha podido abrir el instalador: " + e.Message; return; }
     // El instalador espera a que se cierre esta ventana sola y vuelve a abrir EllaNex.
     var reloj = new System.Windows.Forms.Timer { Interval = 600 };
     reloj.Tick += delegate {
      if (ocupado) return;   // no cerramos a mitad de una limpieza
      reloj.Stop(); Close();
     };
     reloj.Start();
    }, TaskScheduler.FromCurrentSynchronizationContext());
  }
  void BuscarActualizaciones(Button b) {
   b.Enabled = false;
   // The button shows "Buscando..." and is disabled during the check; its text is restored
   // afterwards.
   var antes = b.Text; b.Text = "Buscando...";
   Task.Run(() => Actualizador.Consultar()).ContinueWith(t => {
    b.Enabled = true; b.Text = antes;
    var i = t.Exception == null ? t.Result : null;
    // A failed or empty check is reported as a connection problem.
    if (i == null) { Decir("No he podido consultar la web de EllaNex ahora mismo. Comprueba la conexión e inténtalo luego.", false); return; }
    if (Actualizador.HayNueva(i)) OfrecerActualizacion(i);
    else Decir("Tienes la última versión de EllaNex (" + Programa.Version + ").", false);
   }, TaskScheduler.FromCurrentSynchronizationContext());
  }
  void PedirReinicio() {
   // The second button, No, is the default, so Enter alone does not restart.
   if (MessageBox.Show(this, "Se va a reiniciar el ordenador.\n\nAntes guarda lo que tengas abierto y cierra los programas que estés usando: se cerrarán sin preguntar.\n\n¿Reiniciar ahora?",
    "Reiniciar el PC", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
   try {
    // shutdown.exe with /r /t 5 restarts Windows after a 5-second delay. A failure to start it is
    // reported in the chat.
    Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 5") { CreateNoWindow = true, UseShellExecute = false });
    Decir("Reinicio el PC en 5 segundos. Al volver, abre EllaNex y seguimos donde lo dejamos.", false);
   } catch (Exception e) { Decir("No he podido reiniciar: " + e.Message + ". Hazlo desde Inicio > Apagar > Reiniciar.", false); }
  }

  // ---- Memoria del chat ----
  class MensajeGuardado { public bool Mio; public string Texto; public List<string> H; public long Fecha; }
  /// <summary>
  /// Chat history lives as chat.json in Util.CarpetaDatos.
  /// </summary>
  static string RutaChat { get { return Path.Combine(Util.CarpetaDatos, "chat.json"); } }
  List<MensajeGuardado> historialChat = new List<MensajeGuardado>();
  void CargarChat() {
   // Any read or parse error, or a null result, leaves an empty history instead of failing the
   // start.
   try { if (File.Exists(RutaChat)) historialChat = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<List<MensajeGuardado>>(File.ReadAllText(RutaChat, System.Text.Encoding.UTF8)) ?? new List<MensajeGuardado>(); } catch { historialChat = new List<MensajeGuardado>(); }
   RecortarChat();
  }
  void RecortarChat() {
   // Keeps non-empty messages from the last 30 days, then at most the newest 120. Example: 150
   // recent messages keep the last 120, skipping 30.
   long limite = DateTime.UtcNow.AddDays(-30).Ticks;
   historialChat = historialChat.Where(m => m != null && m.Fecha >= limite && !string.IsNullOrEmpty(m.Texto)).ToList();
   if (historialChat.Count > 120) historialChat = historialChat.Skip(historialChat.Count - 120).ToList();
  }
  void GuardarMensaje(bool mio, string texto, List<string> h) {
   // Stored text is cut at 6000 characters, and Fecha is UTC ticks, compared against UTC limits.
   historialChat.Add(new MensajeGuardado { Mio = mio, Texto = texto.Length > 6000 ? texto.Substring(0, 6000) : texto, H = h, Fecha = DateTime.UtcNow.Ticks });
   RecortarChat();
   // The whole trimmed list is rewritten after every message. Write failures are ignored, so the
   // chat keeps working without persistence.
   try { File.WriteAllText(RutaChat, new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(historialChat), System.Text.Encoding.UTF8); } catch { }
  }
  void BorrarChat() {
   // Nothing is deleted unless the user answers Yes.
   if (MessageBox.Show(this, "¿Borrar toda la conversación con el asistente?", "EllaNex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
   historialChat.Clear();
   try { File.Delete(RutaChat); } catch { }
   ia.Reiniciar();
   // The controls are copied to a list first because removing them while enumerating the live
   // collection would change it mid-loop.
   foreach (Control c in mensajes.Controls.Cast<Control>().ToList()) { mensajes.Controls.Remove(c); c.Dispose(); }
   // The confirmation bubble is not saved, so the new history starts empty.
   Burbuja("Conversación borrada. ¿En qué te ayudo?", false, null, false);
  }

  void Tarjeta(Propuesta p) {
   // Callable from any thread. Off the UI thread it re-posts itself with BeginInvoke.
   if (InvokeRequired) { BeginInvoke((Action)(() => Tarjeta(p))); return; }
   // Only a text summary is saved to history. After a restart the card comes back as a plain
   // message without buttons.
   GuardarMensaje(false, "Propuesta: " + p.Titulo + (p.Bytes > 0 ? " (" + Util.Tamano(p.Bytes) + ")" : "") + (string.IsNullOrEmpty(p.Explicacion) ? "" : "\n" + p.Explicacion), null);
   ultimaPropuesta = p;
   var tarjeta = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
    BackColor = Estilo.Suave, Padding = new Padding(Estilo.S(12), Estilo.S(10), Estilo.S(12), Estilo.S(10)),
    Margin = new Padding(0, 0, 0, Estilo.S(10)), BorderStyle = BorderStyle.FixedSingle };
   tarjeta.Controls.Add(new Label { Text = p.Titulo + (p.Bytes > 0 ? "  -  " + Util.Tamano(p.Bytes) : ""),
    AutoSize = true, Font = Estilo.F(10.5f, FontStyle.Bold), ForeColor = Estilo.Texto });
   tarjeta.Controls.Add(new Label { Text = p.Explicacion, AutoSize = true,
    Font = Estilo.F(9.5f), ForeColor = Estilo.Texto, Margin = new Padding(0, Estilo.S(4), 0, Estilo.S(6)) });
   var fila = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
   if (p.Detalle.Count > 0) {
    var ver = Estilo.Boton("Ver detalle", false, false);
    ver.Font = Estilo.F(9);
    ver.Click += delegate {
     // Removing pendientes entries for this proposal stops its page from also showing it later as
     // a new result.
     foreach (var vieja in pendientes.Where(x => ReferenceEquals(x.Value, p)).Select(x => x.Key).ToList()) pendientes.Remove(vieja);
     Ir("", p, true);   // abre la página desde "Qué encontró", para poder volver con ←
    };
    fila.Controls.Add(ver);
   }
   if (!p.SoloInforme && p.Aplicar != null) {
    var ap = Estilo.Boton(p.Verbo, true, false);
    ap.Font = Estilo.F(9, FontStyle.Bold);
    // Applying from the card passes no panel, so the outcome appears in the chat and on the
    // registered buttons.
    ap.Click += delegate { Aplicar(p, null); };
    // Registered alongside any page buttons, so applying from either place updates both.
    Registrar(p, ap);
    fila.Controls.Add(ap);
   }
   tarjeta.Controls.Add(fila);
   Ajustar(tarjeta);
   mensajes.Controls.Add(tarjeta);
   mensajes.Mostrar(tarjeta);
  }

  /// <summary>
  /// Handles one chat message. Special commands are checked first, then the busy state, tool
  /// opening, routing to the AI, and finally a local task run through Ejecutar.
  /// </summary>
  void Enviar(string texto) {
   texto = (texto ?? "").Trim();
   if (texto == "") return;
   entrada.Text = "";
   Decir(texto, true);
   // Licencia.IADisponible goes into the interpretation, which decides whether the text is a
   // command, a tool to open, a local task or a question for the AI.
   var r = Asistente.Interpretar(texto, Licencia.IADisponible);
   // Only a proposal that can still be applied counts as pending. Applied or report-only ones are
   // ignored.
   var ult = ultimaPropuesta != null && !ultimaPropuesta.Aplicada && !ultimaPropuesta.SoloInforme && ultimaPropuesta.Aplicar != null ? ultimaPropuesta : null;
   if (r.Especial == "cancelar") {
    // A cancel works only for a job whose overlay shows a Cancelar button. While applying, the
    // user is told to wait. With nothing running, the pending proposal is marked "Descartado" and
    // forgotten.
    if (ocupado && cartel.Cancelar.Visible) { cancelar = true; estado.Text = "Cancelando..."; enlaceCancelar.Visible = false; Decir("Vale, lo paro.", false); }
    else if (ocupado) Decir("Estoy aplicando un cambio y no conviene cortarlo a medias; termina en un momento. Luego lo puedes deshacer si quieres.", false);
    else if (ult != null) { MarcarPropuesta(ult, "Descartado", Estilo.TextoSuave); ultimaPropuesta = null; Decir("Vale, no toco nada.", false); }
    else Decir("Ahora mismo no estoy haciendo nada.", false);
    return;
   }
   // Every other request waits while a job runs.
   if (ocupado) { Decir("Estoy terminando otra tarea; en cuanto acabe te atiendo (o pulsa Cancelar, abajo).", false); return; }
   if (r.Especial == "aplicar") {
    if (ult == null) { Decir("No tengo nada pendiente de aplicar. Dime que quieres hacer, por ejemplo \"limpia el PC\".", false); return; }
    // Like the page button, blocked items do not count as marked.
    if (ult.Elementos != null && ult.Elementos.Count > 0 && !ult.Elementos.Any(x => x.Marcado && !x.Bloqueado)) { Decir("No hay nada marcado en \"" + ult.Titulo + "\". Marca lo que quieras quitar y pulsa Aplicar.", false); return; }
    Decir("Aplico: " + ult.Titulo + ".", false);
    // PanelDe returns the page card only if that proposal is on screen. Otherwise the result
    // appears just in the chat.
    Aplicar(ult, PanelDe(ult));
    return;
   }
   if (r.Especial == "herramientas") { Decir(r.Texto, false); Ir("Herramientas"); return; }
   // An immediate tool request opens it and reports only a failure message starting with "No".
   if (r.AbrirYa != null) { Decir(r.Texto, false); var msg = HerramientasWin.Abrir(r.AbrirYa); if (msg.StartsWith("No")) Decir(msg, false); return; }
   // AI questions go to PreguntarIA when ProActivo is set. Otherwise account holders with an
   // active plan get the monthly-limit message and free users the trial-used invitation.
   if (r.PasarAIA && Ajustes.Instancia.ProActivo) { PreguntarIA(texto); return; }
   if (r.PasarAIA && Licencia.ConCuenta && !Licencia.Caducada) {
    Decir("Esa pregunta necesita la IA y has usado las consultas de este mes. Se recargan cada mes; si las necesitas ya, en Ajustes tienes " + PreguntasPaquete + " consultas extra por " + PrecioPaquete + ". Mientras, entiendo órdenes como \"limpia el PC\", \"qué ocupa más\" u \"ordena Descargas\".", false);
    return;
   }
   if (r.PasarAIA && Licencia.Gratis) { Decir(Asistente.InvitacionPro("Esa pregunta necesita la IA y ya has usado tus " + ConsultasPrueba + " consultas de prueba."), false); return; }
   // Without a task, the reply, with any suggested tool buttons, is the whole answer.
   if (r.Tarea == null) { DecirCon(r.Texto, r.Herramientas); return; }
   DecirCon(r.Texto, r.Herramientas);
   // Chat jobs belong to no page, so Recuperar will not reattach anything for them.
   paginaTrabajo = null; panelTrabajo = null;
   // The overlay title is the reply's first line without trailing dots.
   string titulo = r.Texto.Split('\n')[0].TrimEnd('.');
   Ejecutar(titulo, "chat " + Util.Normalizar(texto), r.Tarea, null, delegate(Propuesta p) {
    if (p == null) return;
    // A report with no detail lines is said as a plain message. Anything else becomes a card with
    // its buttons.
    if (p.SoloInforme && p.Detalle.Count == 0) { Decir(p.Explicacion, false); return; }
    Tarjeta(p);
   });
  }

  void PreguntarIA(string texto) {
   // Same busy, cancel and overlay setup as Ejecutar, but the agent can post proposal cards
   // through Tarjeta while it is still answering.
   Ocupado(true, true);
   cancelar = false;
   paginaTrabajo = null; panelTrabajo = null;
   estado.Text = "Pensando...";
   Progreso.Empezar("Pensando la respuesta", "ia");
   cartel.Mostrar(true);
   var progreso = new Progress<string>(delegate(string t) { if (!cancelar) { estado.Text = t; Progreso.Texto = t; } });
   Task.Run(() => ia.Conversar(texto, delegate(Propuesta p) { Tarjeta(p); }, progreso, delegate { return cancelar; }))
    .ContinueWith(delegate(Task<string> t) {
     bool cancelado = cancelar;
     // Progreso.Terminar gets false here whatever the outcome.
     Progreso.Terminar(false);
     cartel.Ocultar();
     Ocupado(false, false);
     estado.Text = "";
     cancelar = false;
     // The footer is refreshed after each AI exchange so the remaining question count stays
     // current.
     ActualizarPie();
     if (cancelado) { Decir("Vale, lo dejo.", false); return; }
     if (t.Exception != null) Decir(t.Exception.GetBaseException().Message, false);
     else if (!string.IsNullOrEmpty(t.Result)) DecirCon(t.Result, ia.Sugeridas);
    }, TaskScheduler.FromCurrentSynchronizationContext());
  }

  /// <summary>
  /// Small modal dialog pre-filled with valor. It returns the typed text on Aceptar, and null on
  /// Cancelar or when the dialog is closed.
  /// </summary>
  string Preguntar(string pregunta, string valor) {
   using (var f = new Form { Text = "EllaNex", Size = new Size(Estilo.S(420), Estilo.S(170)), StartPosition = FormStartPosition.CenterParent,
    FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Estilo.F(10) }) {
    var l = new Label { Text = pregunta, Location = new Point(Estilo.S(16), Estilo.S(14)), AutoSize = true };
    var t = new TextBox { Text = valor, Location = new Point(Estilo.S(16), Estilo.S(40)), Width = Estilo.S(370) };
    var ok = new BotonPlano(true) { Text = "Aceptar", DialogResult = DialogResult.OK, Location = new Point(Estilo.S(220), Estilo.S(78)), Width = Estilo.S(80) };
    var no = new BotonPlano(true) { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(Estilo.S(306), Estilo.S(78)), Width = Estilo.S(80) };
    f.Controls.AddRange(new Control[] { l, t, ok, no });
    // Enter presses Aceptar and Escape presses Cancelar.
    f.AcceptButton = ok; f.CancelButton = no;
    return f.ShowDialog(this) == DialogResult.OK ? t.Text : null;
   }
  }
 }
}
