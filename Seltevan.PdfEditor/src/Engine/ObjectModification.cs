/*
 * Pairs an object number and generation number with the object that replaces or adds them.
 */
using System.Security.Cryptography;
using System.IO.Compression;

namespace Seltevan.PdfEditor.Engine
{
    internal class ObjectModification
    {
        public int ObjNum { get; set; }
        public int GenNum { get; set; }
        public PdfObj? NewObject { get; set; }
    }
}
