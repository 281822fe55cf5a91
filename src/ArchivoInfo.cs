using System;

namespace EllaNex
{
    /// <summary>
    /// One file in a proposal: where it is, what it weighs, its group and whether it is marked.
    /// </summary>
    public class ArchivoInfo
    {
        public string Ruta;
        public long Bytes;
        public DateTime Fecha;
        public string Grupo;
        public bool Parecida;
        // Marcado salvo que se diga otra cosa: lo marcado es lo que se aplica.
        public bool Marcado = true;
        public bool Sugerido;
        public string Original;
        public long BytesOriginal;
        public string Motivo;
        public bool Bloqueado;
    }
}
