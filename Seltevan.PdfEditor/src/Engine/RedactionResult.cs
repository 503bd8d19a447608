using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Value object repräsentiert das Ergebnis eines Redaction-Operationen.
    /// Sammelt alle erforderlichen Informationen für den inkrementellen PDF-Update.
    /// </summary>
    internal class RedactionResult
    {
        /// <summary>
        /// Anzahl der angewendeten Redactions.
        /// </summary>
        public int RedactionsApplied { get; set; }

        /// <summary>
        /// Liste aller geänderten Streams mit Original-Metadaten.
        /// </summary>
        public List<StreamModification> Modifications { get; } = new();

        /// <summary>
        /// Liste aller zu löschenden/zu modifizierenden Objekte.
        /// </summary>
        public List<ObjectModification> ObjectModifications { get; } = new();

        /// <summary>
        /// Sammlung von Warnungen, die beim Redaction-Prozess aufgetreten sind.
        /// </summary>
        public List<string> Warnings { get; } = new();

        /// <summary>
        /// Identifiziert alle Seiten, auf denen Redactions angewendet wurden.
        /// </summary>
        public HashSet<int> PagesModified { get; } = new();
    }
}
