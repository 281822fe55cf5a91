/*
 * Splits disk usage into seven categories and shows it as a WinForms panel. InformeEspacio holds
 * the per-category byte totals, a folder list and a large-file list, and IndiceTipo maps a path to
 * a category. VistaEspacio builds a fixed header once: a title, a proportional bar, filter chips
 * and buttons for mode, view and sort. Every button only changes one of the fields filtro, modo,
 * vista or orden and then calls Pintar. Pintar throws away the body and rebuilds it from those
 * fields, as folder rows, file rows or a thumbnail gallery.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EllaNex
{
    public class InformeEspacio {
        // los tipos que enseñamos, cada uno con su color
        public static readonly string[] Tipos = { "Vídeos", "Fotos", "Música", "Documentos", "Comprimidos", "Programas", "Otros" };
        public static readonly Color[] Colores = { Color.FromArgb(27, 95, 168), Color.FromArgb(30, 158, 98), Color.FromArgb(142, 84, 196), Color.FromArgb(232, 150, 30), Color.FromArgb(200, 80, 120), Color.FromArgb(90, 110, 135), Color.FromArgb(175, 185, 200) };

        /// <summary>
        /// Total bytes per category, indexed like Tipos; a chip is only created for a slot greater
        /// than zero.
        /// </summary>
        public long[] PorTipo = new long[Tipos.Length];
        public List<Carpeta> Carpetas = new List<Carpeta>();
        public List<ArchivoInfo> Archivos = new List<ArchivoInfo>();

        /// <summary>
        /// One folder's total plus its own per-category split. PintarCarpetas indexes PorTipo with
        /// filtro and walks it with the same indices as Tipos.
        /// </summary>
        public class Carpeta {
            public string Ruta;
            public long Bytes;
            public bool Protegida;
            public long[] PorTipo;
        }

        // en qué grupo cae un archivo. Lo que está dentro de un programa cuenta
        // como Programas, tenga la extensión que tenga
        public static int IndiceTipo(string ruta, string ext) {
            // This check runs before the extension lookup, so a video file inside a program's
            // folder still lands in slot 5.
            if (Motor.DentroDePrograma(ruta)) return 5;
            // A null extension becomes "". Both "Instaladores" and programs map to 5, "Imagenes"
            // maps to the Fotos slot, and any unmatched label falls into 6.
            switch (Motor.TipoDe(ext ?? "")) {
                case "Videos": return 0;
                case "Imagenes": return 1;
                case "Musica": return 2;
                case "Documentos": return 3;
                case "Comprimidos": return 4;
                case "Instaladores": return 5;
                default: return 6;
            }
        }
    }

    // --- la parte visual: en qué se va el espacio de una vista ---
    public class VistaEspacio : FlowLayoutPanel {
        private readonly InformeEspacio inf;
        private int ancho;
        /// <summary>
        /// Either -1 or an index into Tipos; it selects both which folders and files are listed and
        /// how many bytes each folder shows.
        /// </summary>
        private int filtro = -1;              // -1 = todo; si no, índice del tipo
        private string modo = "Carpetas";     // Carpetas · Archivos grandes
        private string vista = "Lista";       // Lista · Miniaturas
        private string orden = "Tamaño";      // Tamaño · Nombre · Fecha
        private readonly FlowLayoutPanel cuerpo;
        private readonly FlowLayoutPanel filaVista;
        private readonly List<Button> chips = new List<Button>();
        private readonly List<Button> modos = new List<Button>();
        private readonly List<Button> vistas = new List<Button>();
        private readonly List<Button> ordenes = new List<Button>();
        private readonly ToolTip tip = new ToolTip();

        public VistaEspacio(InformeEspacio inf, int ancho) {
            this.inf = inf;
            this.ancho = ancho;
            AutoSize = true; FlowDirection = FlowDirection.TopDown; WrapContents = false; Margin = new Padding(0);

            Controls.Add(new Label { Text = "En qué se te va el espacio", Font = Estilo.F(11f, FontStyle.Bold), ForeColor = Estilo.Texto, AutoSize = true, Margin = new Padding(0, Estilo.S(4), 0, Estilo.S(6)) });

            // franja con la mezcla total, proporcional, con el % dentro
            var barra = new Panel { Width = ancho, Height = Estilo.S(26), Margin = new Padding(0, 0, 0, Estilo.S(8)) };
            // The bar repaints from inf.PorTipo with percentage labels, using a rectangle one
            // pixel smaller than the panel in each direction.
            barra.Paint += (s, e) => PintarReparto(e.Graphics, new Rectangle(0, 0, barra.Width - 1, barra.Height - 1), inf.PorTipo, true);
            Controls.Add(barra);

            var fila = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(ancho, 0), Margin = new Padding(0, 0, 0, Estilo.S(4)) };
            var todo = Estilo.Opcion("Todo", chips, delegate { filtro = -1; Pintar(); });
            fila.Controls.Add(todo);
            for (int i = 0; i < InformeEspacio.Tipos.Length; i++) {
                if (inf.PorTipo[i] <= 0) continue;
                // The loop variable of a C# for loop is shared by all iterations, so each delegate
                // needs its own copy of the index or every chip would filter by the last value.
                int ix = i;
                var chip = Estilo.Opcion(InformeEspacio.Tipos[i] + "  " + Util.Tamano(inf.PorTipo[i]), chips, delegate { filtro = ix; Pintar(); });
                chip.Font = Estilo.F(9.5f);
                chip.Padding = new Padding(Estilo.S(10), Estilo.S(4), Estilo.S(10), Estilo.S(4));
                chip.Image = Cuadradito(InformeEspacio.Colores[i]); chip.ImageAlign = ContentAlignment.MiddleLeft; chip.TextImageRelation = TextImageRelation.ImageBeforeText;
                fila.Controls.Add(chip);
            }
            Estilo.Activar(todo, chips);
            Controls.Add(fila);

            var filaModo = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(ancho, 0), Margin = new Padding(0, Estilo.S(4), 0, Estilo.S(4)) };
            filaModo.Controls.Add(Etiqueta("Ver:"));
            var btnCarp = Estilo.Opcion("Carpetas", modos, delegate { modo = "Carpetas"; Pintar(); });
            var btnArch = Estilo.Opcion("Archivos grandes", modos, delegate { modo = "Archivos"; Pintar(); });
            foreach (var b in new[] { btnCarp, btnArch }) { b.Font = Estilo.F(9.5f); filaModo.Controls.Add(b); }
            Estilo.Activar(btnCarp, modos);

            // Kept as a field because Pintar only shows it in file mode; view and sort options
            // have no effect on the folder rows.
            filaVista = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(Estilo.S(16), 0, 0, 0) };
            filaVista.Controls.Add(Etiqueta("Como:"));
            var btnLista = Estilo.Opcion("Lista", vistas, delegate { vista = "Lista"; Pintar(); });
            var btnMini = Estilo.Opcion("Miniaturas", vistas, delegate { vista = "Miniaturas"; Pintar(); });
            filaVista.Controls.Add(btnLista);
            filaVista.Controls.Add(btnMini);
            filaVista.Controls.Add(Etiqueta("   Ordenar por:"));
            var btnTam = Estilo.Opcion("Tamaño", ordenes, delegate { orden = "Tamaño"; Pintar(); });
            var btnNom = Estilo.Opcion("Nombre", ordenes, delegate { orden = "Nombre"; Pintar(); });
            var btnFecha = Estilo.Opcion("Fecha", ordenes, delegate { orden = "Fecha"; Pintar(); });
            foreach (var b in new[] { btnLista, btnMini, btnTam, btnNom, btnFecha }) {
                b.Font = Estilo.F(9.5f);
                // The Lista and Miniaturas buttons were already added above, so this check skips
                // them. Only the three sort buttons get appended, after the "Ordenar por:" label.
                if (!filaVista.Controls.Contains(b)) filaVista.Controls.Add(b);
            }
            // The highlighted buttons match the field defaults "Lista" and "Tamaño".
            Estilo.Activar(btnLista, vistas); Estilo.Activar(btnTam, ordenes);
            filaModo.Controls.Add(filaVista);
            Controls.Add(filaModo);

            cuerpo = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, Estilo.S(6), 0, 0) };
            Controls.Add(cuerpo);
            Pintar();
        }

        private static Label Etiqueta(string t) { return new Label { Text = t, AutoSize = true, Font = Estilo.F(9.5f), ForeColor = Estilo.TextoSuave, Margin = new Padding(0, Estilo.S(8), Estilo.S(6), 0) }; }

        /// <summary>
        /// The bitmap is S(5) pixels wider than the coloured square, leaving an unpainted strip
        /// between the square and the chip text.
        /// </summary>
        private static Bitmap Cuadradito(Color c) {
            int t = Estilo.S(11);
            var b = new Bitmap(t + Estilo.S(5), t);
            using (var g = Graphics.FromImage(b)) using (var brush = new SolidBrush(c)) g.FillRectangle(brush, 0, 0, t, t);
            return b;
        }

        // una franja repartida a porcentajes: azul lo de los vídeos, verde lo de las fotos...
        public static void PintarReparto(Graphics g, Rectangle r, long[] por, bool conTexto) {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            long total = por.Sum();
            using (var fondo = new SolidBrush(Color.FromArgb(232, 236, 243))) g.FillRectangle(fondo, r);
            if (total <= 0) return;
            float x = r.X;
            for (int i = 0; i < por.Length; i++) {
                if (por[i] <= 0) continue;
                float w = r.Width * (float)por[i] / total;
                using (var brush = new SolidBrush(InformeEspacio.Colores[i])) g.FillRectangle(brush, x, r.Y, w, r.Height);
                // A label is only drawn on segments wider than 60 px, and only if the measured
                // text fits within the segment minus 6 px. It starts 5 px in, so text never spills
                // into the next colour.
                if (conTexto && w > 60) {
                    string texto = InformeEspacio.Tipos[i] + " " + (int)Math.Round(100.0 * por[i] / total) + " %";
                    var medida = g.MeasureString(texto, Estilo.F(8.5f, FontStyle.Bold));
                    if (medida.Width < w - 6) g.DrawString(texto, Estilo.F(8.5f, FontStyle.Bold), Brushes.White, x + 5, r.Y + (r.Height - medida.Height) / 2);
                }
                // x carries the running float offset, so rounding errors do not pile up into gaps
                // between segments.
                x += w;
            }
        }

        // cambia el ancho de la vista sin rehacerla entera: reparte el mismo informe
        public void AjustarAncho(int nuevo) {
            // An unchanged width skips the rebuild.
            if (nuevo == ancho) return;
            ancho = nuevo;
            foreach (Control c in Controls) {
                // Only plain Panels (the top bar) are stretched. FlowLayoutPanels, including
                // cuerpo, get a new maximum width so they wrap at it, and the title label is left
                // alone. Pintar then rebuilds the rows at the new width.
                if (c is Panel && !(c is FlowLayoutPanel)) c.Width = ancho;
                if (c is FlowLayoutPanel) c.MaximumSize = new Size(ancho, 0);
            }
            Pintar();
        }

        // lo de dentro del cuerpo: las carpetas o los archivos, en la vista elegida
        private void Pintar() {
            filaVista.Visible = modo == "Archivos";
            // Layout is suspended so each added row doesn't trigger a relayout.
            cuerpo.SuspendLayout();
            // The controls are copied to a list first because removing them while enumerating the
            // live collection would change it under the loop. Dispose releases each old row's
            // handles.
            foreach (Control c in cuerpo.Controls.Cast<Control>().ToList()) { cuerpo.Controls.Remove(c); c.Dispose(); }
            if (modo == "Carpetas") PintarCarpetas(); else PintarArchivos();
            cuerpo.ResumeLayout(true);
        }

        private void PintarCarpetas() {
            // con un filtro se ordena y se muestra solo lo de ese tipo
            var carpetas = inf.Carpetas.Select(c => new { C = c, B = filtro < 0 ? c.Bytes : c.PorTipo[filtro] })
                               .Where(x => x.B > 0).OrderByDescending(x => x.B).Take(25).ToList();
            if (carpetas.Count == 0) { cuerpo.Controls.Add(Etiqueta("No hay carpetas con archivos de este tipo.")); return; }
            // The list is sorted descending, so the first entry is the largest and gets a
            // full-width bar. For example, with ancho − S(20) = 500, max = 10 GB and tam = 2.5 GB,
            // the bar is 125 px, and never less than S(4).
            long max = carpetas[0].B;
            foreach (var x in carpetas) {
                var c = x.C; long tam = x.B;
                var fila = new Panel { Width = ancho, Height = Estilo.S(54), BackColor = Color.White, Margin = new Padding(0, 0, 0, Estilo.S(4)), Cursor = Cursors.Hand };
                // The trailing backslash is trimmed so "C:\Fotos\" yields "Fotos". A drive root
                // still yields an empty name, so the whole path is shown instead.
                var nombre = Path.GetFileName(c.Ruta.TrimEnd('\\'));
                if (string.IsNullOrEmpty(nombre)) nombre = c.Ruta;
                var l1 = new Label { Text = nombre + (c.Protegida ? "   (protegida: no la toco)" : ""), Font = Estilo.F(10f, FontStyle.Bold), ForeColor = Estilo.Texto, AutoEllipsis = true, Location = new Point(Estilo.S(10), Estilo.S(6)), Size = new Size(ancho - Estilo.S(130), Estilo.S(19)) };
                var l2 = new Label { Text = Galeria.Corta(c.Ruta), Font = Estilo.F(8.5f), ForeColor = Estilo.TextoSuave, AutoEllipsis = true, Location = new Point(Estilo.S(10), Estilo.S(25)), Size = new Size(ancho - Estilo.S(130), Estilo.S(16)) };
                var lt = new Label { Text = Util.Tamano(tam), Font = Estilo.F(10.5f, FontStyle.Bold), ForeColor = Estilo.Texto, TextAlign = ContentAlignment.MiddleRight, Location = new Point(ancho - Estilo.S(115), Estilo.S(6)), Size = new Size(Estilo.S(105), Estilo.S(20)) };
                var barra = new Panel { Location = new Point(Estilo.S(10), Estilo.S(44)), Size = new Size(Math.Max(Estilo.S(4), (int)((double)(ancho - Estilo.S(20)) * tam / max)), Estilo.S(6)) };
                // With a filter, every other category is zeroed, so PintarReparto fills the whole
                // mini bar with the single filtered colour.
                long[] por = filtro < 0 ? c.PorTipo : Enumerable.Range(0, c.PorTipo.Length).Select(i => i == filtro ? c.PorTipo[i] : 0L).ToArray();
                barra.Paint += (s, e) => PintarReparto(e.Graphics, new Rectangle(0, 0, barra.Width, barra.Height), por, false);
                fila.Controls.Add(l1); fila.Controls.Add(l2); fila.Controls.Add(lt); fila.Controls.Add(barra);
                string ruta = c.Ruta;
                // The tooltip breakdown lists only the folder's non-empty categories, largest
                // first, one per line.
                string desglose = string.Join("\n", Enumerable.Range(0, c.PorTipo.Length).Where(i => c.PorTipo[i] > 0).OrderByDescending(i => c.PorTipo[i]).Select(i => InformeEspacio.Tipos[i] + ": " + Util.Tamano(c.PorTipo[i])));
                // Every child control gets the click and the tooltip, because a click on a label
                // is not passed up to its row panel.
                foreach (Control control in new Control[] { fila, l1, l2, lt, barra }) { control.Click += (s, e) => Util.AbrirEnExplorador(ruta); tip.SetToolTip(control, ruta + "\n" + desglose + "\nClic: abrir la carpeta"); }
                cuerpo.Controls.Add(fila);
            }
        }

        private void PintarArchivos() {
            // With a filter active, the category of each file is recomputed through IndiceTipo, so
            // files inside programs match slot 5 regardless of extension.
            var lista = inf.Archivos.Where(a => filtro < 0 || InformeEspacio.IndiceTipo(a.Ruta, Path.GetExtension(a.Ruta)) == filtro);
            // Name sorts A–Z ignoring case under the current culture, Fecha puts the newest first,
            // and any other value falls back to largest first.
            lista = orden == "Nombre" ? lista.OrderBy(a => Path.GetFileName(a.Ruta), StringComparer.CurrentCultureIgnoreCase)
                  : orden == "Fecha" ? lista.OrderByDescending(a => a.Fecha)
                  : lista.OrderByDescending(a => a.Bytes);
            var arch = lista.ToList();
            if (arch.Count == 0) { cuerpo.Controls.Add(Etiqueta("No hay archivos grandes de este tipo.")); return; }

            // The thumbnail view is capped at 240 files, while the list view below is capped at
            // 150.
            if (vista == "Miniaturas") {
                // los primeros 240, como galería de miniaturas solo para ver
                var prop = new Propuesta { SoloInforme = true, Elementos = arch.Take(240).Select(a => new ArchivoInfo { Ruta = a.Ruta, Bytes = a.Bytes, Fecha = a.Fecha }).ToList() };
                cuerpo.Controls.Add(new Galeria(prop, ancho, Estilo.S(560), null));
                return;
            }

            // vista de lista: con una tira de color por tipo para que se note
            // de un vistazo qué se está comiendo el espacio
            foreach (var a in arch.Take(150)) {
                var fila = new Panel { Width = ancho, Height = Estilo.S(48), BackColor = Color.White, Margin = new Padding(0, 0, 0, Estilo.S(3)), Cursor = Cursors.Hand };
                int ti = InformeEspacio.IndiceTipo(a.Ruta, Path.GetExtension(a.Ruta));
                var tira = new Panel { Location = new Point(0, 0), Size = new Size(Estilo.S(5), fila.Height), BackColor = InformeEspacio.Colores[ti] };
                var icono = new PictureBox { Location = new Point(Estilo.S(12), Estilo.S(8)), Size = new Size(Estilo.S(32), Estilo.S(32)), SizeMode = PictureBoxSizeMode.Zoom };
                // Any failure while extracting the icon is swallowed, leaving the row without an
                // image. The bitmap is produced before the icon is disposed.
                try { using (var ico = Icon.ExtractAssociatedIcon(a.Ruta)) if (ico != null) icono.Image = ico.ToBitmap(); } catch { }
                var l1 = new Label { Text = Path.GetFileName(a.Ruta), Font = Estilo.F(9.5f, FontStyle.Bold), ForeColor = Estilo.Texto, AutoEllipsis = true, Location = new Point(Estilo.S(52), Estilo.S(5)), Size = new Size(ancho - Estilo.S(250), Estilo.S(19)) };
                var l2 = new Label { Text = Galeria.Corta(Path.GetDirectoryName(a.Ruta) ?? ""), Font = Estilo.F(8.5f), ForeColor = Estilo.TextoSuave, AutoEllipsis = true, Location = new Point(Estilo.S(52), Estilo.S(24)), Size = new Size(ancho - Estilo.S(250), Estilo.S(16)) };
                var lt = new Label { Text = Util.Tamano(a.Bytes), Font = Estilo.F(10f, FontStyle.Bold), ForeColor = Estilo.Texto, TextAlign = ContentAlignment.MiddleRight, Location = new Point(ancho - Estilo.S(190), Estilo.S(5)), Size = new Size(Estilo.S(180), Estilo.S(19)) };
                // A date equal to DateTime.MinValue is left out, so only the category name is
                // shown.
                var lf = new Label { Text = InformeEspacio.Tipos[ti] + (a.Fecha > DateTime.MinValue ? "  ·  " + a.Fecha.ToString("dd/MM/yyyy") : ""), Font = Estilo.F(8.5f), ForeColor = Estilo.TextoSuave, TextAlign = ContentAlignment.MiddleRight, Location = new Point(ancho - Estilo.S(190), Estilo.S(24)), Size = new Size(Estilo.S(180), Estilo.S(16)) };
                fila.Controls.Add(tira); fila.Controls.Add(icono); fila.Controls.Add(l1); fila.Controls.Add(l2); fila.Controls.Add(lt); fila.Controls.Add(lf);
                string ruta = a.Ruta;
                // On every part of the row, a single click calls Util.AbrirEnExplorador and a
                // double click calls Galeria.Abrir.
                foreach (Control control in new Control[] { fila, icono, l1, l2, lt, lf }) { control.Click += (s, e) => Util.AbrirEnExplorador(ruta); control.DoubleClick += (s, e) => Galeria.Abrir(ruta); tip.SetToolTip(control, ruta + "\nClic: verlo en su carpeta.  Doble clic: abrirlo."); }
                cuerpo.Controls.Add(fila);
            }
        }
    }
}
