using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Interlocked = System.Threading.Interlocked;

namespace EllaNex
{
    /// <summary>
    /// Estado del trabajo que se está haciendo, para el cartel de arriba.
    /// Los contadores se tocan con Interlocked: los cambian el trabajo y la pintura en hilos distintos.
    /// </summary>
    public static class Progreso
    {
        public static bool Activo { get; private set; }
        public static string Titulo { get { return titulo; } }
        public static string Texto { set { texto = value ?? ""; } get { return texto; } }
        public static long Hecho { get { return Interlocked.Read(ref hecho); } }
        public static long Total { get { return Interlocked.Read(ref total); } }
        /// <summary>Si Hecho y Total se miden en bytes en lugar de elementos.</summary>
        public static bool EnBytes { get { return enBytes; } }
        public static TimeSpan Transcurrido { get { return DateTime.Now - inicio; } }

        /// <summary>mostrado: segundos que le quedan al cartel. cuandoMostrado: cuando se eligió ese valor, para que
        /// los segundos pasen solos entre medias y solo se vuelva a tocar si el cálculo difiere de verdad.</summary>
        static double mostrado = -1; static DateTime cuandoMostrado = DateTime.MinValue;

        public static void Empezar(string tituloTarea, string clave)
        {
            lock (cerrojo)
            {
                titulo = tituloTarea ?? "";
                fase = clave ?? titulo;
                texto = "";
                // All counters are reset under the lock so Fijar or FijarElementos cannot
                // interleave with a half-finished restart.
                Interlocked.Exchange(ref hecho, 0); Interlocked.Exchange(ref total, 0);
                Interlocked.Exchange(ref elemHecho, 0); Interlocked.Exchange(ref elemTotal, 0);
                inicio = inicioFase = DateTime.Now; Activo = true;
                muestras.Clear(); mostrado = -1;
            }
        }
        /// <summary>Siguiente parte del trabajo: lo que va a hacer y medido en qué (elementos o bytes), para reiniciar el cálculo del tiempo restante.</summary>
        public static void Fijar(long totalTrabajo, bool bytes = false)
        {
            lock (cerrojo)
            {
                // Negative totals become 0, which Fraccion reports as unknown (-1).
                Interlocked.Exchange(ref total, Math.Max(0, totalTrabajo)); Interlocked.Exchange(ref hecho, 0);
                Interlocked.Exchange(ref elemTotal, 0); Interlocked.Exchange(ref elemHecho, 0);
                enBytes = bytes; inicioFase = DateTime.Now; muestras.Clear(); mostrado = -1;
            }
        }
        /// <summary>Suma trabajo hecho, en las unidades fijadas con Fijar.</summary>
        public static void Sumar(long cantidad = 1) { if (cantidad > 0) Interlocked.Add(ref hecho, cantidad); }
        /// <summary>Número de archivos de la parte actual. Si se fija, el tiempo restante se calcula por ellos.</summary>
        public static void FijarElementos(long n) { Interlocked.Exchange(ref elemTotal, Math.Max(0, n)); Interlocked.Exchange(ref elemHecho, 0); lock (cerrojo) { muestras.Clear(); mostrado = -1; } }
        /// <summary>Cuenta un elemento más hecho.</summary>
        public static void SumarElemento() { Interlocked.Increment(ref elemHecho); }
        public static long ElementosHechos { get { return Interlocked.Read(ref elemHecho); } }
        public static long ElementosTotal { get { return Interlocked.Read(ref elemTotal); } }
        public static void Terminar(bool guardarTiempo)
        {
            lock (cerrojo)
            {
                // A duration is stored only when the task had no measured total, because that
                // stored time is the only estimate such tasks get next time.
                if (Activo && guardarTiempo && Total == 0) GuardarTiempo(fase, Transcurrido.TotalSeconds);
                Activo = false;
            }
        }

        /// <summary>0 a 1; negativo si todavía no se sabe.</summary>
        public static double Fraccion { get { long t = Total; return t <= 0 ? -1 : Math.Min(1, (double)Hecho / t); } }

        /// <summary>Tiempo que falta, en bruto de medición (puede dar brincos). No usarlo directamente: el cartel lo pasa por Restante.</summary>
        static double RestanteBruto()
        {
            // Element counts take priority over Hecho/Total, so a byte-measured copy estimates by
            // files once FijarElementos has been called.
            long t, h;
            long eT = ElementosTotal, eH = ElementosHechos;
            if (eT > 0) { t = eT; h = eH; } else { t = Total; h = Hecho; }
            if (t > 0)
            {
                DateTime ahora = DateTime.Now;
                double transcurrido = (ahora - inicioFase).TotalSeconds;
                // No estimate during the first 4 seconds of a part or before any progress.
                if (h <= 0 || transcurrido < 4) return -1;
                double ritmo;
                lock (cerrojo)
                {
                    // At most one sample per second, so the queue holds roughly 30 entries.
                    if (muestras.Count == 0 || (ahora - muestras.Last().Item1).TotalSeconds >= 1)
                        muestras.Enqueue(Tuple.Create(ahora, h));
                    // Ritmo sobre los últimos 30 s, no de toda la fase: un PC que al principio va deprisa y luego se frena
                    // engañaba con el ritmo medio.
                    while (muestras.Count > 2 && (ahora - muestras.Peek().Item1).TotalSeconds > 30) muestras.Dequeue();
                    var viejo = muestras.Peek();
                    double segViejo = (ahora - viejo.Item1).TotalSeconds;
                    // Waits for 6 seconds of samples; e.g. 600 files over 12 s gives 50 per
                    // second, and 3000 remaining gives 60 s.
                    if (segViejo < 6) { return -1; } else { ritmo = (h - viejo.Item2) / segViejo; }
                }
                // -2: no se ha avanzado nada en la ventana de muestras; el cartel dice que va despacio.
                if (ritmo <= 0) return -2;
                return Math.Max(0, (t - h) / ritmo);
            }
            // Without any measure, subtracts the elapsed time from the previous run's time: 120 s
            // stored and 45 s elapsed leaves 75 s.
            double ant = TiempoAnterior(fase);
            return ant <= 0 ? -1 : Math.Max(0, ant - Transcurrido.TotalSeconds);
        }

        /// <summary>Tiempo que falta, redondeado y estable. El valor en bruto va dando brincos
        /// (el ritmo sube y baja); aquí entre medias el contador baja solo y solo cambia de cifra
        /// si el recálculo difiere de verdad.</summary>
        public static double Restante
        {
            get
            {
                double sinProcesar;
                lock (cerrojo)
                {
                    sinProcesar = RestanteBruto();
                    // -2 is passed through untouched so the banner can show the slow message
                    // instead of a countdown.
                    if (sinProcesar == -2 || (sinProcesar < 0 && mostrado < 0)) return sinProcesar;
                    DateTime ahora = DateTime.Now;
                    if (mostrado < 0) { mostrado = sinProcesar; cuandoMostrado = ahora; return Redondear(mostrado); }
                    // El contador baja solo, aunque el cálculo esté esperando datos.
                    double vivo = Math.Max(0, mostrado - (ahora - cuandoMostrado).TotalSeconds);
                    if (sinProcesar < 0) return Redondear(vivo);
                    // Solo se le cambia de cifra si el recálculo difiere de verdad, y como mucho cada 5 segundos.
                    bool difiereMucho = Math.Abs(sinProcesar - vivo) > Math.Max(5, vivo * 0.25);
                    if (difiereMucho && (ahora - cuandoMostrado).TotalSeconds >= 5) { mostrado = sinProcesar; cuandoMostrado = ahora; vivo = sinProcesar; }
                    return Redondear(vivo);
                }
            }
        }
        static double Redondear(double seg)
        {
            // Rounding up in steps of 5 s, 30 s or 1 min: 42 s shows 45, 130 s shows 150, 610 s
            // shows 660.
            if (seg < 60) return Math.Ceiling(seg / 5) * 5;
            if (seg < 600) return Math.Ceiling(seg / 30) * 30;
            return Math.Ceiling(seg / 60) * 60;
        }

        /// <summary>Cuando no hay medida del trabajo, la estimación sale de lo que tardó la última vez; el cartel lo indica.</summary>
        public static bool EstimadoPorLaVezAnterior { get { return Total == 0 && ElementosTotal == 0 && TiempoAnterior(fase) > 0; } }

        public static string Duracion(double seg)
        {
            // Never shows "0 s"; 90 s shows "1 min 30 s", 754 s shows "12 min" because seconds are
            // dropped from 10 minutes on.
            if (seg < 60) return Math.Max(1, (int)Math.Round(seg)) + " s";
            if (seg < 3600) { int m = (int)(seg / 60), s = (int)(seg % 60); return m + " min" + (m < 10 && s > 0 ? " " + s + " s" : ""); }
            int h = (int)(seg / 3600), mm = (int)(seg % 3600 / 60);
            return h + " h " + mm + " min";
        }

        // Lo que tardó la última vez cada tarea, para poder estimar de entrada.
        static string ArchivoTiempos { get { return Path.Combine(Util.CarpetaDatos, "tiempos.txt"); } }
        static readonly object cerrojo = new object();
        static volatile string titulo = "", texto = "", fase = "";
        static DateTime inicio = DateTime.Now, inicioFase = DateTime.Now;
        static long hecho, total, elemHecho, elemTotal;
        static volatile bool enBytes;
        static readonly Queue<Tuple<DateTime, long>> muestras = new Queue<Tuple<DateTime, long>>();
        static Dictionary<string, double> tiempos;

        static double TiempoAnterior(string clave)
        {
            lock (cerrojo) { Cargar(); double s; return tiempos.TryGetValue(clave ?? "", out s) ? s : 0; }
        }
        static void GuardarTiempo(string clave, double seg)
        {
            // Runs under the lock held by Terminar; durations under 2 seconds are not saved.
            if (string.IsNullOrEmpty(clave) || seg < 2) return;
            // Tabs in the key become spaces, because a tab separates key and seconds; the whole
            // file is rewritten on every save.
            try { Cargar(); tiempos[clave] = seg; File.WriteAllLines(ArchivoTiempos, tiempos.Select(kv => kv.Key.Replace("\t", " ") + "\t" + kv.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).ToArray()); }
            catch { }
        }
        static void Cargar()
        {
            // Loaded only once per process; a read failure leaves an empty dictionary, which
            // counts as no previous times.
            if (tiempos != null) return;
            tiempos = new Dictionary<string, double>();
            try
            {
                if (!File.Exists(ArchivoTiempos)) return;
                foreach (var linea in File.ReadAllLines(ArchivoTiempos))
                {
                    var p = linea.Split('\t'); double s;
                    // Lines without exactly one tab or with a non-numeric time are skipped.
                    if (p.Length == 2 && double.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out s)) tiempos[p[0]] = s;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// El aviso de qué se está haciendo va arriba, con título, barra y detalle en líneas propias.
    /// </summary>
    public class CartelProgreso : Panel
    {
        readonly Label titulo, detalle;
        readonly BarraAvance barra;
        public readonly Button Cancelar;
        /// <summary>
        /// Windows Forms timer, so Refrescar runs on the window thread and may touch the labels.
        /// </summary>
        readonly Timer reloj = new Timer { Interval = 300 };

        public CartelProgreso()
        {
            Dock = DockStyle.Top; Height = Estilo.S(92); Visible = false; BackColor = Estilo.Suave;
            Padding = new Padding(Estilo.S(32), Estilo.S(12), Estilo.S(32), Estilo.S(10));

            titulo = new Label { AutoSize = false, AutoEllipsis = true, Font = Estilo.F(10.5f, FontStyle.Bold), ForeColor = Estilo.Texto, Location = new Point(Estilo.S(32), Estilo.S(10)), Height = Estilo.S(24) };
            barra = new BarraAvance { Location = new Point(Estilo.S(32), Estilo.S(38)), Height = Estilo.S(12) };
            detalle = new Label { AutoSize = false, AutoEllipsis = true, Font = Estilo.F(9f), ForeColor = Estilo.TextoSuave, Location = new Point(Estilo.S(32), Estilo.S(56)), Height = Estilo.S(26) };
            Cancelar = Estilo.Boton("Cancelar", false, false);
            Cancelar.Font = Estilo.F(9f); Cancelar.Margin = new Padding(0);
            Controls.Add(titulo); Controls.Add(barra); Controls.Add(detalle); Controls.Add(Cancelar);

            Resize += (s, e) => Colocar();
            Paint += (s, e) => { using (var p = new Pen(Estilo.SuaveBorde)) e.Graphics.DrawLine(p, 0, Height - 1, Width, Height - 1); };
            reloj.Tick += (s, e) => Refrescar();
            Disposed += (s, e) => reloj.Dispose();
        }
        void Colocar()
        {
            int der = Width - Estilo.S(32);
            Cancelar.Location = new Point(der - Cancelar.Width, Estilo.S(24));
            // Nunca se pisan: si el cartel queda estrecho, la barra se encoge.
            int ancho = Math.Max(Estilo.S(120), Cancelar.Left - Estilo.S(20) - Estilo.S(32));
            titulo.Width = ancho; barra.Width = ancho; detalle.Width = ancho;
        }
        public void Mostrar(bool cancelable)
        {
            // Text and Enabled are reset because a previous cancellation may have changed the
            // button.
            Cancelar.Visible = cancelable; Cancelar.Enabled = true; Cancelar.Text = "Cancelar";
            Visible = true; Colocar(); Refrescar(); reloj.Start();
        }
        public void Ocultar() { reloj.Stop(); Visible = false; }

        void Refrescar()
        {
            titulo.Text = Progreso.Titulo;
            double f = Progreso.Fraccion, rest = Progreso.Restante;
            // Sin total conocido pero con tiempo restante, la barra avanza según el tiempo y no llega sola al final.
            if (f < 0 && rest >= 0 && Progreso.Total == 0)
            { double transcurrido = Progreso.Transcurrido.TotalSeconds; barra.Fraccion = Math.Min(0.97, transcurrido / Math.Max(1, transcurrido + rest)); }
            else barra.Fraccion = f;
            var trozos = new List<string>();
            if (f >= 0)
            {
                string hecho = Progreso.EnBytes ? Util.Tamano(Progreso.Hecho) : Progreso.Hecho.ToString("N0");
                string tot = Progreso.EnBytes ? Util.Tamano(Progreso.Total) : Progreso.Total.ToString("N0") + " elementos";
                // File counts appear only when progress is in bytes and element counts are set.
                trozos.Add(hecho + " de " + tot + "  (" + (int)(f * 100) + " %)" + (Progreso.ElementosTotal > 0 && Progreso.EnBytes ? ",  " + Progreso.ElementosHechos.ToString("N0") + " de " + Progreso.ElementosTotal.ToString("N0") + " archivos" : ""));
            }
            else if (Progreso.Texto != "") trozos.Add(Progreso.Texto.TrimEnd('.'));
            // Por debajo de un segundo, «casi listo».
            if (rest == -2) trozos.Add("ahora va despacio (archivos muy pequeños o el disco esta ocupado)");
            else if (rest >= 0) trozos.Add((Progreso.EstimadoPorLaVezAnterior ? "la última vez tardó " + Progreso.Duracion(Progreso.Transcurrido.TotalSeconds + rest) + ": " : "") +
                (rest < 1 ? "casi listo" : "quedan unos " + Progreso.Duracion(rest)));
            else trozos.Add("calculando lo que queda...");
            trozos.Add("no cierres EllaNex");
            // El tiempo que lleva, siempre al final.
            trozos.Add("llevo " + Progreso.Duracion(Progreso.Transcurrido.TotalSeconds));
            detalle.Text = string.Join("   ·   ", trozos);
        }
    }

    /// <summary>Barra de progreso dibujada a mano con el color del programa; sin fracción conocida, un tramo se desplaza.</summary>
    public class BarraAvance : Control
    {
        int fase;
        double fraccion = -1;
        readonly Timer anim = new Timer { Interval = 40 };

        public BarraAvance()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The band travels across a width of Width plus one third, so it fully leaves the
            // right edge before starting again at the left.
            anim.Tick += (s, e) => { fase = (fase + Estilo.S(6)) % Math.Max(1, Width + Width / 3); Invalidate(); };
        }
        public double Fraccion
        {
            get { return fraccion; }
            set
            {
                fraccion = value;
                // Any negative fraction starts the animation; a known fraction stops it.
                if (value < 0) { if (!anim.Enabled) anim.Start(); } else anim.Stop();
                Invalidate();
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : BackColor);
            using (var fondo = new SolidBrush(Color.FromArgb(214, 228, 242))) Redondo(g, fondo, new RectangleF(0, 0, Width - 1, Height - 1));
            using (var rayas = new System.Drawing.Drawing2D.LinearGradientBrush(new PointF(0, 0), new PointF(Math.Max(Width, 2), 0), Estilo.AzulClaro, Estilo.Acento))
            {
                if (fraccion >= 0)
                {
                    float w = (float)((Width - 1) * fraccion);
                    // A bar narrower than its height is not painted, because the rounded ends
                    // would not fit.
                    if (w >= Height) Redondo(g, rayas, new RectangleF(0, 0, w, Height - 1));
                }
                else
                {
                    float tam = Width / 3f, x = fase - tam;
                    // Clipping to the bar keeps the band from drawing outside it as it enters and
                    // leaves.
                    var r = RectangleF.Intersect(new RectangleF(x, 0, tam, Height - 1), new RectangleF(0, 0, Width - 1, Height - 1));
                    if (r.Width >= 2) Redondo(g, rayas, r);
                }
            }
        }
        // Rellena el rectángulo con los extremos redondos.
        internal static void Redondo(Graphics g, Brush b, RectangleF r)
        {
            // The arcs use the smaller side as diameter, so a short rectangle becomes a circle
            // instead of inverted arcs.
            float d = Math.Min(r.Height, r.Width);
            using (var trazo = new System.Drawing.Drawing2D.GraphicsPath())
            {
                trazo.AddArc(r.X, r.Y, d, d, 90, 180); trazo.AddArc(r.Right - d, r.Y, d, d, 270, 180); trazo.CloseFigure();
                g.FillPath(b, trazo);
            }
        }
        protected override void Dispose(bool disposing) { if (disposing) anim.Dispose(); base.Dispose(disposing); }
    }
}
