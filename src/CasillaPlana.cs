using System;
using System.Windows.Forms;

namespace EllaNex
{
    /// <summary>
    /// A flat check box, in the program's look.
    /// </summary>
    public class CasillaPlana : CheckBox
    {
        public CasillaPlana()
        {
            FlatStyle = FlatStyle.Flat;
            ForeColor = Estilo.Texto;
        }
    }
}
