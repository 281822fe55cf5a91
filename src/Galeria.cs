using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace EllaNex {
  /// <summary>
  /// Lista de archivos con vista previa real de cada archivo, que se rellena en segundo plano mientras
  /// la ventana ya está en pantalla. Las previas se obtienen por IShellItemImageFactory, el mismo servicio
  /// que usa el Explorador de Windows, y se guardan en una caché de la galería.
  /// Los archivos se muestran por tandas: el análisis de COPIAS los agrupa por copia,
  /// y en el BARRIDO de carpetas van en una sola lista.
  /// </summary>
  public class Galeria : FlowLayoutPanel {
    public const int TandaGrupos = 25;
    public const int TandaPlanos = 60;

    static readonly HashSet<string> ExtImagen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
      ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".tif", ".tiff" };

    // Anchos seleccionables de la ficha (px), del más pequeño al más grande.
    public static readonly int[] Anchos = { 150, 185, 225, 275, 335 };

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory {
      [PreserveSig]
      int GetImage(SIZE size, int flags, out IntPtr phbm);
    }
    struct SIZE { public int cx; public int cy; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(string path, IntPtr pbc,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(IntPtr h);

    readonly Queue<Tuple<string, PictureBox>> pendientes = new Queue<Tuple<string, PictureBox>>();
    readonly Dictionary<string, Image> cache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
    readonly AutoResetEvent hayTrabajo = new AutoResetEvent(false);
    readonly ToolTip tip = new ToolTip();
    readonly Propuesta prop;
    readonly List<Tuple<ArchivoInfo, CheckBox, Control>> casillas = new List<Tuple<ArchivoInfo, CheckBox, Control>>();
    readonly Dictionary<string, Label> avisosGrupo = new Dictionary<string, Label>();
    readonly Action alCambiar;
    readonly bool agrupada;     // false = análisis de carpetas: una sola lista, no se agrupan
    readonly bool aplicable;    // se pueden marcar las casillas (modo Analizar). En Informe todo se ve pero no se marca.
    readonly List<List<ArchivoInfo>> grupos;
    List<ArchivoInfo> planos;   // en el análisis de carpetas: todos los archivos de una sola lista
    int mostrados;              // elementos ya montados (tanto grupos como archivos sueltos)
    int tamano = 1;             // índice en Anchos
    string filtro = "Todo";
    Button mas;
    Thread hilo;

    public Galeria(Propuesta p, int ancho, int alto, Action alCambiar) {
      prop = p;
      this.alCambiar = alCambiar;
      Width = ancho; Height = alto;
      AutoScroll = true;
      DoubleBuffered = true;
      BackColor = Color.FromArgb(246, 247, 251);
      Padding = new Padding(Estilo.S(6));
      aplicable = !p.SoloInforme && p.Aplicar != null;
      agrupada = p.Elementos.Any(e => e.Grupo != null);
      if (agrupada) {
        // Groups whose key starts with "~" go last. OrderBy is stable, so the original order holds
        // within each half.
        grupos = p.Elementos.GroupBy(e => e.Grupo).OrderBy(g => g.Key.StartsWith("~") ? 1 : 0)
                   .Select(g => g.ToList()).ToList();
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
      } else {
        FlowDirection = FlowDirection.LeftToRight;
        WrapContents = true;
      }
      Reconstruir();
    }

    /// <summary>True cuando estos archivos son copias de la misma foto; se muestran en grupos.</summary>
    public bool Agrupada { get { return agrupada; } }

    public int Tamano {
      get { return tamano; }
      // The index is clamped to 0..Anchos.Length-1, so any integer is accepted. Every change
      // rebuilds all the cards.
      set { tamano = Math.Max(0, Math.Min(Anchos.Length - 1, value)); Reconstruir(); }
    }

    /// <summary>Filtra la vista por tipo: "Todo", "Imagenes", "Videos", "Musica", "Documentos" u "Otros".</summary>
    public string Filtro {
      get { return filtro; }
      set { filtro = value ?? "Todo"; Reconstruir(); }
    }

    /// <summary>Tipo al que pertenece un archivo.</summary>
    public static string Categoria(string ruta) {
      string t = Motor.TipoDe(System.IO.Path.GetExtension(ruta));
      return (t == "Imagenes" || t == "Videos" || t == "Musica" || t == "Documentos") ? t : "Otros";
    }

    bool PasaFiltro(ArchivoInfo e) {
      return filtro == "Todo" || Categoria(e.Ruta) == filtro;
    }

    bool PasaFiltro(List<ArchivoInfo> g) {
      // A group is shown whole if any one of its files passes the filter, but PanelGrupo then only
      // adds the cards that pass.
      return filtro == "Todo" || g.Any(PasaFiltro);
    }

    /// <summary>Archivos que pasan el filtro, en el mismo orden en que se muestran.</summary>
    public IEnumerable<ArchivoInfo> Visibles() {
      // Returns files in the order of Elementos, not the sorted planos order, so the marking
      // actions cover every filtered file.
      if (!agrupada) return prop.Elementos.Where(PasaFiltro);
      return grupos.Where(PasaFiltro).SelectMany(g => g);
    }

    public void Reconstruir() {
      SuspendLayout();
      // Removing and then disposing each control frees their handles. Queued requests for those
      // PictureBoxes are cleared just below and skipped by the loader.
      foreach (Control c in Controls.Cast<Control>().ToList()) { Controls.Remove(c); c.Dispose(); }
      casillas.Clear();
      avisosGrupo.Clear();
      mas = null;
      mostrados = 0;
      // Only the queue is cleared, not the cache, so a change of filter or size reuses thumbnails
      // already made.
      lock (pendientes) pendientes.Clear();
      if (!agrupada) {
        // Análisis de carpetas: todos los archivos en una sola lista, las visuales primero y luego el resto.
        planos = prop.Elementos.Where(PasaFiltro)
          .OrderBy(e => EsVisual(e.Ruta) ? 0 : 1).ThenByDescending(e => e.Bytes).ToList();
      }
      ResumeLayout(false);
      MostrarMas();
    }

    /// <summary>Añade la siguiente tanda. Los grupos/archivos se montan por tandas para no bloquear la ventana.</summary>
    void MostrarMas() {
      SuspendLayout();
      if (mas != null) { Controls.Remove(mas); mas.Dispose(); mas = null; }
      int quedan;
      if (agrupada) {
        var visibles = grupos.Where(PasaFiltro).ToList();
        // mostrados counts groups here and files in the flat list, so it is only comparable within
        // one mode.
        var tanda = visibles.Skip(mostrados).Take(TandaGrupos);
        // Group numbers keep counting across batches, so the second batch of 25 starts at Grupo
        // 26.
        var arr = tanda.Select((g, i) => PanelGrupo(g, mostrados + i + 1)).ToArray();
        mostrados += arr.Length;
        Controls.AddRange(arr);
        quedan = visibles.Count - mostrados;
      } else {
        var arr = planos.Skip(mostrados).Take(TandaPlanos).Select(e => Ficha(e, null)).ToArray();
        mostrados += arr.Length;
        Controls.AddRange(arr);
        quedan = planos.Count - mostrados;
      }
      if (quedan > 0) {
        int tanda = agrupada ? TandaGrupos : TandaPlanos;
        mas = Estilo.Boton("Mostrar " + Math.Min(tanda, quedan) + " más (quedan " + quedan + ")", false, true);
        mas.Margin = new Padding(Estilo.S(5), Estilo.S(20), Estilo.S(5), Estilo.S(5));
        mas.Click += (s, e) => MostrarMas();
        Controls.Add(mas);
      }
      // Controls is empty only when nothing passed the filter, because the button is added
      // whenever something remains.
      if (Controls.Count == 0) {
        Controls.Add(new Label { Text = "No hay archivos de este tipo.", AutoSize = true, ForeColor = Estilo.TextoSuave,
                                 Font = Estilo.F(10), Margin = new Padding(Estilo.S(10)) });
      }
      ResumeLayout(true);
      // Wakes the loader for the cards just queued by Ficha, without waiting for its 2 s timeout.
      hayTrabajo.Set();
    }

    /// <summary>Ajusta el ancho de la galería y de sus grupos sin reconstruir nada.</summary>
    public void AjustarAncho(int ancho) {
      if (ancho == Width) return;
      Width = ancho;
      foreach (Control c in Controls) {
        // Only group boxes are FlowLayoutPanel. File cards are Panel and keep their width.
        if (c is FlowLayoutPanel) { c.MaximumSize = new Size(AnchoGrupo, 0); c.MinimumSize = new Size(AnchoGrupo, 0); }
      }
    }

    /// <summary>
    /// 34 scaled px are subtracted for the outer padding, the group margins and the vertical
    /// scrollbar.
    /// </summary>
    int AnchoGrupo { get { return Width - Estilo.S(34); } }

    /// <summary>
    /// Alinea las casillas de cada ficha con el estado real de ese archivo después de marcar en
    /// bloque, y deja también los avisos de grupo al día.
    /// </summary>
    public void Sincronizar() {
      foreach (var c in casillas) {
        if (!c.Item2.IsDisposed && c.Item2.Checked != c.Item1.Marcado) c.Item2.Checked = c.Item1.Marcado;
      }
      ActualizarAvisos();
    }

    Control PanelGrupo(List<ArchivoInfo> g, int numero) {
      var caja = new FlowLayoutPanel {
        AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
        BackColor = Color.FromArgb(234, 238, 246),
        MaximumSize = new Size(AnchoGrupo, 0), MinimumSize = new Size(AnchoGrupo, 0),
        Margin = new Padding(Estilo.S(2), Estilo.S(2), Estilo.S(2), Estilo.S(12)),
        Padding = new Padding(Estilo.S(8))
      };
      string clave = g[0].Grupo;
      string texto;
      // A title from TitulosGrupo wins. Otherwise the size "cada una" is shown only for exact
      // copies, where every file has the same Bytes.
      if (!prop.TitulosGrupo.TryGetValue(clave, out texto)) {
        bool parecidas = g.Any(x => x.Parecida);
        texto = "Grupo " + numero + "  ·  " + g.Count + (parecidas ? " fotos parecidas" : " copias del mismo archivo")
              + (parecidas ? "" : " (" + Util.Tamano(g[0].Bytes) + " cada una)");
      }
      var lbl = new Label {
        Text = texto, AutoSize = true, Font = Estilo.F(10, FontStyle.Bold),
        ForeColor = Estilo.Texto, Margin = new Padding(Estilo.S(2), Estilo.S(2), Estilo.S(10), Estilo.S(6))
      };
      caja.Controls.Add(lbl);
      var aviso = new Label {
        AutoSize = true, Font = Estilo.F(9, FontStyle.Bold), ForeColor = Estilo.Rojo, Margin = new Padding(0, Estilo.S(3), 0, Estilo.S(6))
      };
      caja.Controls.Add(aviso);
      caja.SetFlowBreak(aviso, true);
      // Keyed by group, so it holds the warning of the last box built for that key. Reconstruir
      // clears it along with the controls.
      avisosGrupo[clave] = aviso;
      long maxB = g.Max(x => x.Bytes), minB = g.Min(x => x.Bytes);
      DateTime maxF = g.Max(x => FechaDe(x));
      foreach (var e in g) {
        var marcas = new List<string>();
        if (prop.Copias) {
          // The size badges appear only when sizes differ, so a group of identical copies gets no
          // MÁS GRANDE or más pequeña.
          if (maxB != minB && e.Bytes == maxB) marcas.Add("MÁS GRANDE");
          if (maxB != minB && e.Bytes == minB) marcas.Add("más pequeña");
          // "más reciente" goes on only when exactly one file has the latest date. A tie marks
          // none.
          if (g.Count > 1 && FechaDe(e) == maxF && g.Count(x => FechaDe(x) == maxF) == 1) marcas.Add("más reciente");
          if (!e.Sugerido) marcas.Add("sugerida para quedarse");
        }
        if (e.Motivo != null) marcas.Add(e.Motivo);
        if (PasaFiltro(e)) caja.Controls.Add(Ficha(e, marcas));
      }
      ActualizarAviso(clave);
      return caja;
    }

    /// <summary>Muestra un aviso si tiene marcado, a propósito, todo lo marcable de un grupo (no quedaría ninguna copia).</summary>
    void ActualizarAviso(string clave) {
      Label a;
      if (!prop.Copias || !avisosGrupo.TryGetValue(clave, out a) || a.IsDisposed) return;
      // Counts every file of the group from Elementos, including ones hidden by the filter, so the
      // warning reflects the real outcome.
      var g = prop.Elementos.Where(x => x.Grupo == clave).ToList();
      // A single-file group never warns.
      a.Text = (g.Count > 1 && g.All(x => x.Marcado)) ? "⚠ Has marcado todas: no quedaría ninguna copia" : "";
    }

    void ActualizarAvisos() {
      foreach (string clave in avisosGrupo.Keys.ToList()) ActualizarAviso(clave);
    }

    // Grupos enteros que quedan sin nada sugerido (solo copias). La pantalla avisa antes de aplicarlo.
    public int GruposEnteros() {
      if (!prop.Copias) return 0;
      return prop.Elementos.Where(x => x.Grupo != null).GroupBy(x => x.Grupo)
        .Count(g => g.Count() > 1 && g.All(x => x.Marcado));
    }

    /// <summary>Marca (borra) todas las copias de cada grupo menos una: la MÁS GRANDE, o la más pequeña.</summary>
    public void MarcarPorTamano(bool quitarPequenas) {
      foreach (var g in grupos.Where(PasaFiltro)) {
        // With quitarPequenas the largest file comes first and is kept. Otherwise the smallest is
        // kept. All others are marked, except blocked files, which stay as they are.
        var q = quitarPequenas ? g.OrderByDescending(x => x.Bytes) : g.OrderBy(x => x.Bytes);
        // de las que empatan en tamaño, se queda una
        var aQuedarse = q.ThenBy(x => x.Sugerido ? 1 : 0).ThenByDescending(x => FechaDe(x)).First();
        foreach (var x in g) if (!x.Bloqueado) x.Marcado = x != aQuedarse;
      }
      Sincronizar();
    }

    public void MarcarSugerencia() {
      foreach (var e in Visibles()) if (!e.Bloqueado) e.Marcado = e.Sugerido;
      Sincronizar();
    }

    public void MarcarTodo(bool si) {
      foreach (var e in Visibles()) if (!e.Bloqueado) e.Marcado = si;
      Sincronizar();
    }

    static DateTime FechaDe(ArchivoInfo e) {
      // MinValue means the date is not yet known. It is read from disk once and stored in e. On
      // failure it stays MinValue and the read is tried again next time.
      if (e.Fecha == DateTime.MinValue) {
        try { e.Fecha = System.IO.File.GetLastWriteTime(e.Ruta); } catch { }
      }
      return e.Fecha;
    }

    Control Ficha(ArchivoInfo e, List<string> marcas) {
      int anchoTot = Estilo.S(Anchos[tamano]);
      int inner = Estilo.S(6);
      int w = anchoTot - 2 * inner;
      // The thumbnail area is 70% of the inner width. For example 185 px at 100% gives 173 wide
      // and 121 high.
      int imgH = (int)(w * 0.70);

      var f = new Panel {
        Width = anchoTot,
        Margin = new Padding(Estilo.S(5)), BackColor = Color.White, Cursor = Cursors.Hand
      };
      int y = inner;
      var img = new PictureBox {
        Location = new Point(inner, y), Size = new Size(w, imgH),
        SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(236, 238, 245)
      };
      f.Controls.Add(img);
      y += imgH + Estilo.S(4);

      var small = Estilo.F(tamano == 0 ? 8 : 8.5f);
      if (marcas != null && marcas.Count > 0) {
        var mk = new Label {
          Text = string.Join("  ·  ", marcas).ToUpperInvariant(), Location = new Point(inner, y), Size = new Size(w, 0),
          AutoSize = false, Font = Estilo.F(7.5f, FontStyle.Bold),
          ForeColor = marcas.Contains("MÁS GRANDE") ? Estilo.Verde : Estilo.Azul
        };
        mk.Height = TextRenderer.MeasureText(mk.Text, mk.Font, new Size(w, 1000), TextFormatFlags.WordBreak).Height;
        f.Controls.Add(mk);
        y += mk.Height + Estilo.S(2);
      }

      string nombre = System.IO.Path.GetFileName(e.Ruta);
      var n = new Label {
        Text = nombre, Location = new Point(inner, y), AutoSize = false,
        Font = Estilo.F(tamano == 0 ? 8.5f : 9, FontStyle.Bold), ForeColor = Estilo.Texto
      };
      // The name label grows with its text up to 54 scaled px, so very long names are cut off
      // instead of stretching the card.
      n.Size = new Size(w, Math.Min(TextRenderer.MeasureText(nombre, n.Font, new Size(w, 1000), TextFormatFlags.WordBreak).Height, Estilo.S(54)));
      f.Controls.Add(n); y += n.Height + Estilo.S(2);

      DateTime fecha = FechaDe(e);
      var meta = new Label {
        Text = Util.Tamano(e.Bytes) + (fecha > DateTime.MinValue ? "  ·  " + fecha.ToString("dd/MM/yyyy HH:mm") : ""),
        Location = new Point(inner, y), AutoSize = false, Size = new Size(w, Estilo.S(17)),
        Font = small, ForeColor = Estilo.TextoSuave
      };
      f.Controls.Add(meta); y += meta.Height + Estilo.S(1);

      string carp = Corta(System.IO.Path.GetDirectoryName(e.Ruta) ?? "");
      var link = new LinkLabel {
        Text = carp, Location = new Point(inner, y), AutoSize = false,
        Font = small, LinkColor = Estilo.Azul, ActiveLinkColor = Estilo.AzulClaro, LinkBehavior = LinkBehavior.HoverUnderline
      };
      link.Size = new Size(w, Math.Min(TextRenderer.MeasureText(carp, link.Font, new Size(w, 1000), TextFormatFlags.WordBreak).Height, Estilo.S(48)));
      link.LinkClicked += (s, a) => Util.AbrirEnExplorador(e.Ruta);
      tip.SetToolTip(link, "Clic: abrir la carpeta con el archivo seleccionado\n" + e.Ruta);
      f.Controls.Add(link); y += link.Height + Estilo.S(4);

      if (aplicable) {
        var cb = new CasillaPlana {
          Text = e.Bloqueado ? "Se queda en su sitio" : (prop.Verbo == "Aplicar" ? "Incluir" : prop.Verbo),
          Checked = e.Marcado, Enabled = !e.Bloqueado,
          Location = new Point(inner, y), AutoSize = true, Font = small, ForeColor = Estilo.Texto
        };
        // The handler updates the model first, then the colour, the group warning and the caller,
        // so all of them read the new Marcado value.
        cb.CheckedChanged += (s, a) => { e.Marcado = cb.Checked; Colorear(f, e); if (e.Grupo != null) ActualizarAviso(e.Grupo); if (alCambiar != null) alCambiar(); };
        f.Controls.Add(cb); y += Estilo.S(24);
        casillas.Add(Tuple.Create(e, (CheckBox)cb, (Control)f));
        if (!e.Bloqueado) {
          // el clic sobre la miniatura, el nombre o los datos alterna la casilla
          img.Click += (s, a) => cb.Checked = !cb.Checked;
          n.Click += (s, a) => cb.Checked = !cb.Checked;
          meta.Click += (s, a) => cb.Checked = !cb.Checked;
        }
      }
      // The height is built from the stacked labels, so it changes with the marks and the name
      // length.
      f.Height = y + inner;
      Colorear(f, e);

      string desc = e.Ruta + "\nDoble clic en la imagen: abrir." + (aplicable && !e.Bloqueado ? "  Clic: marcar o desmarcar." : "");
      tip.SetToolTip(img, desc);
      tip.SetToolTip(n, desc);
      img.DoubleClick += (s, a) => Abrir(e.Ruta);

      Image enCache;
      // A cache hit is shown straight away. A miss is queued for the loader. The cache is read
      // under its lock, because the loader writes it from its own thread.
      lock (cache) {
        if (cache.TryGetValue(e.Ruta, out enCache)) img.Image = enCache;
        else lock (pendientes) pendientes.Enqueue(Tuple.Create(e.Ruta, img));
      }
      return f;
    }

    void Colorear(Panel f, ArchivoInfo e) {
      if (!aplicable) f.BackColor = Color.White;
      else if (e.Bloqueado) f.BackColor = Color.FromArgb(240, 240, 240);
      else if (prop.Copias) f.BackColor = e.Marcado ? Color.FromArgb(255, 236, 236) : Color.White; // rojo = se borra
      else f.BackColor = e.Marcado ? Color.White : Color.FromArgb(236, 236, 236);                  // tenue = no se mueve
    }

    static bool EsVisual(string r) {
      string t = Motor.TipoDe(System.IO.Path.GetExtension(r));
      return t == "Imagenes" || t == "Videos";
    }

    public static string Corta(string carpeta) {
      try {
        string n = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');
        // The "\\" added to the prefix stops a sibling folder such as "C:\Users\AnaB" from
        // matching "C:\Users\Ana".
        if (n.Length > 0 && carpeta.StartsWith(n + "\\", StringComparison.OrdinalIgnoreCase)) return carpeta.Substring(n.Length + 1);
      } catch { }
      return carpeta;
    }

    public static void Abrir(string ruta) {
      try {
        // A missing file is silently ignored. Only an exception from opening falls back to showing
        // it in Explorer.
        if (System.IO.File.Exists(ruta)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true });
      } catch { Util.AbrirEnExplorador(ruta); }
    }

    /// <summary>
    /// Starts the loader only once. A recreated handle fires this again, and a second thread would
    /// drain the same queue twice.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      if (hilo != null) return;
      hilo = new Thread(Cargar) { IsBackground = true };
      // The shell image factory is a COM object that is used from this thread, so the thread is
      // set to STA before it starts.
      hilo.SetApartmentState(ApartmentState.STA);
      hilo.Start();
    }

    /// <summary>
    /// Signals the event after base disposal so a loader blocked in WaitOne wakes up, sees
    /// IsDisposed and exits.
    /// </summary>
    protected override void Dispose(bool disposing) {
      base.Dispose(disposing);
      try { hayTrabajo.Set(); } catch { }
      if (disposing) {
        // Cached images belong to this panel and are only freed here, so PictureBoxes must never
        // dispose them themselves.
        lock (cache) { foreach (var im in cache.Values) { try { im.Dispose(); } catch { } } cache.Clear(); }
      }
    }

    /// <summary>
    /// Runs on its own STA thread for the whole life of the panel and is the only code that calls
    /// Miniatura. It waits up to 2 s when the queue is empty, so it notices disposal even if no Set
    /// arrives. Controls are only touched through BeginInvoke.
    /// </summary>
    void Cargar() {
      int lado = Estilo.S(256);
      while (!IsDisposed) {
        Image img;
        Tuple<string, PictureBox> t = null;
        lock (pendientes) { if (pendientes.Count > 0) t = pendientes.Dequeue(); }
        if (t == null) { hayTrabajo.WaitOne(2000); continue; }
        // A Reconstruir can dispose a PictureBox while its request is still queued, so a
        // disposed target is dropped before any thumbnail work is done.
        if (t.Item2.IsDisposed) continue;
        // The cache is read and written under its own lock, because Ficha reads it on the UI
        // thread and Dispose empties it.
        lock (cache) cache.TryGetValue(t.Item1, out img);
        if (img == null) {
          img = Miniatura(t.Item1, lado);
          // A file with no thumbnail and no icon is not cached, so it is tried again every time
          // its card is rebuilt.
          if (img == null) continue;
          lock (cache) cache[t.Item1] = img;
        }
        try {
          // BeginInvoke throws once the handle is gone, so the loop ends here instead of posting
          // to a dead window.
          if (!IsHandleCreated || IsDisposed) break;
          // The closure checks IsDisposed again because the card may be removed between posting
          // and running.
          BeginInvoke((Action)(() => { if (!t.Item2.IsDisposed) t.Item2.Image = img; }));
        } catch { break; }
      }
    }

    /// <summary>Miniatura real: primero la que genera el sistema y, si no se puede (p. ej. faltan codecs), una reducción directa.</summary>
    public static Image Miniatura(string ruta, int lado, bool sinIcono = false) {
      try {
        IShellItemImageFactory f;
        SHCreateItemFromParsingName(ruta, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out f);
        var size = new SIZE { cx = lado, cy = lado };
        IntPtr h;
        // 0 permite icono como último recurso; 8 (SIIGBF_THUMBNAILONLY) lo desactiva: solo miniatura real del contenido
        int r = f.GetImage(size, sinIcono ? 8 : 0, out h);
        // The HBITMAP is a GDI handle owned by the caller. FromHbitmap copies it, so it is deleted
        // either way and the COM object is released.
        if (r == 0 && h != IntPtr.Zero) {
          try { return Image.FromHbitmap(h); } finally { DeleteObject(h); Marshal.ReleaseComObject(f); }
        }
        Marshal.ReleaseComObject(f);
      } catch { }
      try {
        string ext = System.IO.Path.GetExtension(ruta);
        if (ExtImagen.Contains(ext)) {
          // FileShare.ReadWrite lets the file be read while another program still has it open for
          // writing.
          using (var fs = new System.IO.FileStream(ruta, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
          using (var img = Image.FromStream(fs, false, false)) {
            // Scales to fit a square of lado by lado while keeping the aspect ratio. For example
            // 4000×3000 with lado 256 gives ratio 0.064, which is 256×192.
            double ratio = Math.Min((double)lado / img.Width, (double)lado / img.Height);
            // Max(1, …) keeps a very thin image, for example 10000×1, from giving a bitmap of
            // width or height 0, which would throw.
            var m = new Bitmap(Math.Max(1, (int)(img.Width * ratio)), Math.Max(1, (int)(img.Height * ratio)));
            using (var g = Graphics.FromImage(m)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(img, 0, 0, m.Width, m.Height); }
            return m;
          }
        }
      } catch { }
      // Archivos de los que no se pudo generar una miniatura propia: se usa su icono asociado.
      // Se omite cuando sinIcono=true, porque en ese caso el llamador prefiere un recuadro en blanco antes que un icono.
      if (sinIcono) return null;
      try {
        using (var ico = System.Drawing.Icon.ExtractAssociatedIcon(ruta))
          if (ico != null) return ico.ToBitmap();
      } catch { }
      return null;
    }
  }
}
