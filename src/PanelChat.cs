using System;
using System.Windows.Forms;

namespace EllaNex
{
    /// <summary>
    /// The chat's list of messages: a flow of bubbles that scrolls down to the one just added.
    /// </summary>
    public class PanelChat : FlowLayoutPanel
    {
        public PanelChat() { DoubleBuffered = true; }

        public void Mostrar(Control c)
        {
            PerformLayout();
            ScrollControlIntoView(c);
        }
    }
}
