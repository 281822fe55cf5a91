using System;
using System.Collections.Generic;

namespace EllaNex
{
    /// <summary>
    /// What a job proposes: what it found, the files involved and, when there is something to do,
    /// the change that Aplicar makes (returning the sentence the user reads).
    /// </summary>
    public class Propuesta
    {
        public string Titulo;
        public string Explicacion = "";
        public List<string> Detalle = new List<string>();
        public bool SoloInforme;
        public long Bytes;
        // Galeria cambia "Aplicar" por "Incluir" en cada archivo.
        public string Verbo = "Aplicar";
        public string Nota;
        public bool Copias;
        public List<ArchivoInfo> Elementos = new List<ArchivoInfo>();
        public bool Aplicada;
        /// <summary>Extra data for the view: an InformeEspacio for the space report.</summary>
        public object Datos;
        public Dictionary<string, string> TitulosGrupo = new Dictionary<string, string>();
        public Func<IProgress<string>, string> Aplicar;
    }
}
