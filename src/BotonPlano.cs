using System;
using System.Windows.Forms;

namespace EllaNex
{
    /// <summary>
    /// A flat button without the focus rectangle; the flag says whether Tab reaches it.
    /// </summary>
    public class BotonPlano : Button
    {
        public BotonPlano(bool conTab)
        {
            FlatStyle = FlatStyle.Flat;
            TabStop = conTab;
        }

        protected override bool ShowFocusCues { get { return false; } }
    }
}
