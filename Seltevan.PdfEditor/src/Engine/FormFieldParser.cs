using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>Internal representation of one AcroForm field (possibly a group whose Kids are widgets).</summary>
    internal sealed class FormFieldInfo
    {
        /// <summary>Fully-qualified dotted name, e.g. "Header.BankName".</summary>
        public string FullName = string.Empty;

        /// <summary>"Tx", "Btn", "Ch", "Sig", or inherited. String.Empty if not found anywhere in the chain.</summary>
        public string FieldType = string.Empty;

        /// <summary>Object reference for the field/widget dict.</summary>
        public PdfRef FieldRef = new PdfRef(0, 0);

        public PdfDict FieldDict = new PdfDict();
        public string? CurrentValue;

        /// <summary>Choice options (display text of Opt entries) or, for buttons, appearance state names.</summary>
        public List<string> Options = new List<string>();

        /// <summary>Optional human-readable label.</summary>
        public string? DisplayName;

        public bool IsReadOnly;
        public long Flags;
    }

    internal static class FormFieldParser
    {
        /// <summary>
        /// Walks the AcroForm field hierarchy depth-first. The field type (FT)
        /// inherits down the tree to kids that do not declare their own.
        /// </summary>
        public static List<FormFieldInfo> Parse(PdfDocument doc)
        {
            var results = new List<FormFieldInfo>();
            var acroForm = GetAcroForm(doc);
            if (acroForm == null) return results;

            var fieldsArr = doc.ResolveIfRef(acroForm.Get("Fields")) as PdfArray;
            if (fieldsArr == null) return results;

            foreach (var item in fieldsArr.Items)
            {
                // Null when the array holds an inline dict; CollectFields then gives it a
                // placeholder reference.
                var fieldRef = item as PdfRef;
                var fieldDict = doc.ResolveIfRef(item) as PdfDict;
                if (fieldDict != null)
                    CollectFields(doc, fieldDict, fieldRef, null, null, results, 0);
            }
            return results;
        }

        /// <summary>Resolves the document catalog's /AcroForm dictionary, or null when absent.</summary>
        public static PdfDict? GetAcroForm(PdfDocument doc)
        {
            var rootRef = doc.Trailer.GetRef("Root");
            if (rootRef == null) return null;
            var root = doc.ResolveObject(rootRef) as PdfDict;
            if (root == null) return null;
            return doc.ResolveIfRef(root.Get("AcroForm")) as PdfDict;
        }

        /// <summary>Returns the indirect reference of /AcroForm, or null when it is absent or stored inline.</summary>
        public static PdfRef? GetAcroFormRef(PdfDocument doc)
        {
            var rootRef = doc.Trailer.GetRef("Root");
            if (rootRef == null) return null;
            var root = doc.ResolveObject(rootRef) as PdfDict;
            if (root == null) return null;
            // An /AcroForm stored inline in the catalog has no reference and yields null.
            if (root.Get("AcroForm") is PdfRef acroFormRef) return acroFormRef;
            return null;
        }

        /// <summary>
        /// A dict whose Kids include at least one entry with its own T is a group and is
        /// descended into; otherwise it is a terminal field and its Kids are its widgets.
        /// </summary>
        private static void CollectFields(PdfDocument doc, PdfDict fieldDict, PdfRef? fieldRef,
                                          string? parentName, string? inheritedFieldType,
                                          List<FormFieldInfo> results, int depth)
        {
            // Fifty levels ends recursion on cyclic Kids; fields nested deeper are dropped without
            // notice.
            if (depth > 50) return; // circular ref guard

            string? localT = null;
            if (fieldDict.Get("T") is PdfStr tStr) localT = tStr.DecodeText();

            string fullName;
            // A dict without its own T inherits the parent's full name, so widgets and untitled
            // kids share it.
            if (parentName != null && localT != null) fullName = parentName + "." + localT;
            else if (localT != null) fullName = localT;
            else fullName = parentName ?? string.Empty;

            var ftName = fieldDict.GetName("FT");
            // A kid's own FT overrides the inherited one; otherwise the nearest ancestor's FT
            // applies.
            var fieldType = ftName ?? inheritedFieldType;
            // A missing Ff means no flags set.
            var flags = fieldDict.GetInt("Ff") ?? 0;
            var kidsArray = doc.ResolveIfRef(fieldDict.Get("Kids")) as PdfArray;

            if (kidsArray != null && kidsArray.Count > 0)
            {
                // Does any kid look like a separate field (has its own T)?
                bool hasChildFields = false;
                foreach (var kid in kidsArray.Items)
                {
                    var kidDict = doc.ResolveIfRef(kid) as PdfDict;
                    // One titled kid is enough to treat the whole array as fields; untitled kids
                    // in that array are still descended into and take the group's name.
                    if (kidDict != null && kidDict.Get("T") != null) { hasChildFields = true; break; }
                }

                if (hasChildFields)
                {
                    foreach (var kid in kidsArray.Items)
                    {
                        var kidRef = kid as PdfRef;
                        var kidDict = doc.ResolveIfRef(kid) as PdfDict;
                        if (kidDict != null)
                            CollectFields(doc, kidDict, kidRef, fullName, fieldType, results, depth + 1);
                    }
                    // A group is never added to the results itself, only its terminal descendants.
                    return;
                }
            }

            // Inline terminal fields get a 0 0 reference, which does not point at a real object.
            if (fieldRef == null) fieldRef = new PdfRef(0, 0);

            var info = new FormFieldInfo
            {
                FullName = fullName,
                FieldType = fieldType ?? string.Empty,
                FieldRef = fieldRef,
                FieldDict = fieldDict,
                Flags = flags,
                IsReadOnly = (flags & 1L) != 0 // bit 1: ReadOnly
            };

            var vObj = fieldDict.Get("V");
            // Only string and name values are kept; any other V type leaves CurrentValue null.
            if (vObj is PdfStr vStr) info.CurrentValue = vStr.DecodeText();
            else if (vObj is PdfName vName) info.CurrentValue = vName.Value;

            if (fieldType == "Ch")
            {
                var opts = doc.ResolveIfRef(fieldDict.Get("Opt")) as PdfArray;
                if (opts != null)
                {
                    foreach (var opt in opts.Items)
                    {
                        // Pair entries with fewer than two elements, or with no string in either
                        // slot, add no option.
                        if (opt is PdfStr os) info.Options.Add(os.DecodeText());
                        else if (opt is PdfArray pair && pair.Count >= 2)
                        {
                            // Prefer the display text (index 1), fall back to the export value (index 0)
                            if (pair[1] is PdfStr ds) info.Options.Add(ds.DecodeText());
                            else if (pair[0] is PdfStr es) info.Options.Add(es.DecodeText());
                        }
                    }
                }
            }

            // For buttons, Options holds state names, not display text.
            if (fieldType == "Btn")
                CollectButtonAppearanceStates(doc, fieldDict, kidsArray, info.Options);

            results.Add(info);
        }

        /// <summary>
        /// Collects a button field's appearance states (e.g. "Off", "Yes") from the field dict
        /// itself and from each of its widget kids, since a checkbox's states usually live on
        /// its widget dicts rather than on the field dict.
        /// </summary>
        private static void CollectButtonAppearanceStates(PdfDocument doc, PdfDict fieldDict,
                                                          PdfArray? kidsArray, List<string> options)
        {
            // Deduplicate state names exactly as stored.
            var states = new HashSet<string>(System.StringComparer.Ordinal);
            AddApNormalKeys(doc, fieldDict, states);
            if (kidsArray != null)
                foreach (var kid in kidsArray.Items)
                {
                    var kidDict = doc.ResolveIfRef(kid) as PdfDict;
                    if (kidDict != null) AddApNormalKeys(doc, kidDict, states);
                }
            // Order follows HashSet enumeration, not the order states appear in the document.
            foreach (var s in states) options.Add(s);
        }

        /// <summary>Appearance-dictionary keys of /AP /N — the states list an /N Dictionary declares.</summary>
        private static void AddApNormalKeys(PdfDocument doc, PdfDict dict, HashSet<string> states)
        {
            var ap = doc.ResolveIfRef(dict.Get("AP")) as PdfDict;
            if (ap == null) return;
            var n = doc.ResolveIfRef(ap.Get("N"));

            // An /N stream (single appearance) has no state keys; only a plain
            // dictionary, not a stream, declares states.
            if (n is PdfDict nd && n is not PdfStream)
                foreach (var s in nd.Entries.Keys) states.Add(s);
        }
    }
}
