using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EllaNex
{
    /// <summary>
    /// The program's look in one place: the scale, the fonts, the colours and the ready-made
    /// buttons, titles and paragraphs the pages are built from.
    /// </summary>
    public static class Estilo
    {
        /// <summary>Scale of everything drawn: Windows' factor, or ELLANEX_ESCALA (Programa sets it).</summary>
        public static float K = 1f;

        public static int S(int valor) { return (int)Math.Round(valor * K); }

        /// <summary>
        /// A new font on each call (some callers dispose it). The size is given in points at 96
        /// dpi and turned into pixels times K, so text scales with everything else.
        /// </summary>
        public static Font F(float tamano, FontStyle estilo = FontStyle.Regular)
        {
            return new Font("Segoe UI", tamano * 96f / 72f * K, estilo, GraphicsUnit.Pixel);
        }

        public static readonly Color Texto = Color.FromArgb(28, 36, 52);
        public static readonly Color TextoSuave = Color.FromArgb(98, 110, 128);
        public static readonly Color Fondo = Color.FromArgb(242, 245, 250);
        public static readonly Color Tarjeta = Color.White;
        public static readonly Color Lateral = Color.FromArgb(16, 38, 76);
        public static readonly Color LateralHover = Color.FromArgb(28, 58, 106);
        public static readonly Color LateralActivo = Color.FromArgb(38, 76, 136);
        public static readonly Color Azul = Color.FromArgb(27, 95, 168);
        public static readonly Color AzulClaro = Color.FromArgb(96, 164, 230);
        public static readonly Color Acento = Color.FromArgb(24, 140, 104);
        public static readonly Color Verde = Color.FromArgb(30, 158, 98);
        public static readonly Color Rojo = Color.FromArgb(198, 48, 48);
        public static readonly Color Suave = Color.FromArgb(232, 240, 250);
        public static readonly Color SuaveBorde = Color.FromArgb(204, 218, 236);
        public static readonly Color Borde = Color.FromArgb(222, 228, 236);
        public static readonly Color BurbujaYo = Color.FromArgb(218, 234, 252);
        public static readonly Color BurbujaIA = Color.FromArgb(242, 245, 250);

        /// <summary>A button sized to its text: filled with the accent when principal, compact when not grande.</summary>
        public static Button Boton(string texto, bool principal, bool grande)
        {
            var b = new BotonPlano(true)
            {
                Text = texto, AutoSize = true, Cursor = Cursors.Hand, UseVisualStyleBackColor = false,
                Font = F(grande ? 10.5f : 9f, principal ? FontStyle.Bold : FontStyle.Regular),
                BackColor = principal ? Acento : Color.White, ForeColor = principal ? Color.White : Texto,
                Padding = grande ? new Padding(S(12), S(5), S(12), S(5)) : new Padding(S(6), S(1), S(6), S(1)),
                Margin = new Padding(0, 0, S(8), S(8))
            };
            b.FlatAppearance.BorderSize = principal ? 0 : 1;
            b.FlatAppearance.BorderColor = Borde;
            return b;
        }

        /// <summary>A button of a group: a click makes it the active one, then runs alPulsar.</summary>
        public static Button Opcion(string texto, List<Button> grupo, Action alPulsar)
        {
            var b = Boton(texto, false, true);
            grupo.Add(b);
            b.Click += delegate { Activar(b, grupo); if (alPulsar != null) alPulsar(); };
            return b;
        }

        public static void Activar(Button activo, List<Button> grupo)
        {
            foreach (var b in grupo)
            {
                bool si = b == activo;
                b.BackColor = si ? Azul : Color.White;
                b.ForeColor = si ? Color.White : Texto;
                b.FlatAppearance.BorderColor = si ? Azul : Borde;
            }
        }

        /// <summary>A small light button.</summary>
        public static Button Mini(string texto)
        {
            var b = new BotonPlano(true)
            {
                Text = texto, AutoSize = true, Cursor = Cursors.Hand, UseVisualStyleBackColor = false,
                Font = F(9f), BackColor = Suave, ForeColor = Azul,
                Padding = new Padding(S(4), 0, S(4), 0), Margin = new Padding(0, 0, S(6), S(4))
            };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        public static Label Titulo(string texto, float tamano)
        {
            return new Label { Text = texto, AutoSize = true, Font = F(tamano, FontStyle.Bold), ForeColor = Texto,
                Margin = new Padding(0, S(8), 0, S(6)) };
        }

        /// <summary>A label wrapped at ancho (Ventana.Ajustar wraps it again when the width changes).</summary>
        public static Label Parrafo(string texto, int ancho)
        {
            return new Label { Text = texto, AutoSize = true, MaximumSize = new Size(ancho, 0), Font = F(10.5f),
                ForeColor = TextoSuave, Margin = new Padding(0, 0, 0, S(10)) };
        }

        /// <summary>The program's shield, with a tick, drawn in r.</summary>
        public static void Escudo(Graphics g, RectangleF r)
        {
            var antes = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var forma = new GraphicsPath())
            {
                forma.AddLine(r.Left + r.Width / 2, r.Top, r.Right, r.Top + r.Height * 0.18f);
                forma.AddBezier(r.Right, r.Top + r.Height * 0.18f, r.Right, r.Top + r.Height * 0.62f,
                    r.Left + r.Width * 0.78f, r.Top + r.Height * 0.86f, r.Left + r.Width / 2, r.Bottom);
                forma.AddBezier(r.Left + r.Width / 2, r.Bottom, r.Left + r.Width * 0.22f, r.Top + r.Height * 0.86f,
                    r.Left, r.Top + r.Height * 0.62f, r.Left, r.Top + r.Height * 0.18f);
                forma.CloseFigure();
                using (var relleno = new LinearGradientBrush(r, Verde, Azul, LinearGradientMode.Vertical)) g.FillPath(relleno, forma);
            }
            using (var trazo = new Pen(Color.White, Math.Max(1.5f, r.Width / 9f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(trazo, new[] {
                    new PointF(r.Left + r.Width * 0.28f, r.Top + r.Height * 0.50f),
                    new PointF(r.Left + r.Width * 0.45f, r.Top + r.Height * 0.66f),
                    new PointF(r.Left + r.Width * 0.73f, r.Top + r.Height * 0.36f) });
            g.SmoothingMode = antes;
        }
    }
}
