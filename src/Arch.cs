using System;

namespace EllaNex
{
    /// <summary>
    /// One file found by Util.Archivos.
    /// </summary>
    public class Arch
    {
        public string FullName;
        public long Length;
        public string Extension;
        public DateTime LastWriteTime;
    }
}
