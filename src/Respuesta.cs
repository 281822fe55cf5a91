/*
 * Declares two plain data holders with no behavior: Respuesta carries a reply's text, tool names,
 * flags and an optional deferred task, and Problema pairs an array of keys with a text and tool
 * names.
 */
using System;
using System.Collections.Generic;

namespace EllaNex
{
    public class Respuesta
    {
        public string Texto = "";
        /// <summary>
        /// Given a string progress reporter and a bool-returning callback, produces a Propuesta.
        /// </summary>
        public Func<IProgress<string>, Func<bool>, Propuesta> Tarea;
        public List<string> Herramientas = new List<string>();
        public bool PasarAIA;
        public string Especial;
        public string AbrirYa;
    }

    class Problema
    {
        public string[] Claves;
        public string Texto;
        public string[] Herramientas;
        public bool Limpiar;
        public Problema(string[] claves, string texto, string[] herramientas, bool limpiar = false)
        {
            Claves = claves; Texto = texto; Herramientas = herramientas; Limpiar = limpiar;
        }
    }
}
