namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Cross-reference table entry: maps object number to file offset.
    /// </summary>
    internal class PdfCrossRefEntry
    {
        /// <summary>
        /// Entries with ContainerObjNum 0 are read from the file; others are fetched from their
        /// object stream.
        /// </summary>
        public int ObjNum { get; set; }
        public long Offset { get; set; }
        public int GenNum { get; set; }
        public bool InUse { get; set; }

        /// <summary>
        /// For compressed objects (inside object streams), the object number of the object stream.
        /// 0 if this is a normal (non-compressed) entry.
        /// </summary>
        public int ContainerObjNum { get; set; }

        /// <summary>
        /// For compressed objects, the index within the object stream.
        /// </summary>
        public int IndexWithinContainer { get; set; }
    }
}
