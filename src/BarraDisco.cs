using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EllaNex
{
    /// <summary>
    /// A disk's rounded usage bar: Fondo behind, the used part in blue, red when it is almost full.
    /// </summary>
    public class BarraDisco : Control
    {
        /// <summary>Share of the disk in use, 0 to 1.</summary>
        public double Uso;
        public Color Fondo = Estilo.Suave;

        public BarraDisco()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override Size DefaultSize { get { return new Size(Estilo.S(200), Estilo.S(10)); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Width < 2 || Height < 2) return;
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : BackColor);
            using (var b = new SolidBrush(Fondo)) BarraAvance.Redondo(g, b, new RectangleF(0, 0, Width - 1, Height - 1));
            float w = (float)((Width - 1) * Math.Max(0, Math.Min(1, Uso)));
            // Como en el texto de la tarjeta: rojo a partir del 92 %.
            using (var b = new SolidBrush(Uso > 0.92 ? Estilo.Rojo : Estilo.Azul))
                if (w >= 1) BarraAvance.Redondo(g, b, new RectangleF(0, 0, Math.Max(w, Math.Min(Height - 1, Width - 1)), Height - 1));
        }
    }
}
