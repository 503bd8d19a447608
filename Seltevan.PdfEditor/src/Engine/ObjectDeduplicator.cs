using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Indirect-object deduplication: finds groups of indirect objects with
    /// byte-identical bodies (dictionaries serialized with keys in SORTED
    /// order, stream contents by SHA-256) and maps every group member after
    /// the first onto the representative — survivor = lowest object number.
    /// This class only finds the mapping; rewriting references is left to
    /// the caller.
    /// </summary>
    internal static class ObjectDeduplicator
    {
        /// <summary>
        /// Objects with these /Type values are referenced for their identity and are never merged.
        /// </summary>
        private static readonly HashSet<string> IdentityTypes =
            new(StringComparer.Ordinal)
            {
                "Catalog", "Pages", "Page", "StructTreeRoot", "StructElem",
                "Annot", "Outlines", "OCG", "OCMD", "Sig", "XRef", "ObjStm"
            };

        /// <returns>
        /// Mapping from each duplicate member's object number to the survivor's
        /// object number. Empty when no duplicates were found.
        /// </returns>
        public static Dictionary<int, int> FindDuplicates(PdfDocument doc)
        {
            // Bucket by the hash of the serialized body; the body itself is
            // kept so that only exactly equal bodies are merged below.
            var byHash = new Dictionary<string, List<(int Num, string Body)>>(StringComparer.Ordinal);
            foreach (var kvp in doc.XrefTable)
            {
                int num = kvp.Key;
                var cref = kvp.Value;

                // Object 0 and xref entries that are not in use are skipped.
                if (num == 0 || !cref.InUse)
                    continue;

                PdfObj obj;
                try
                {
                    obj = doc.ResolveObject(new PdfRef(num, cref.GenNum));
                }
                catch
                {
                    // Objects that throw while resolving are simply left out of deduplication.
                    continue;
                }

                if (obj == null || !IsMergeable(obj))
                    continue;

                string body = SerializeObject(obj);
                // The hash only picks a bucket. Bodies are compared exactly below, so a hash
                // collision cannot merge different objects.
                string hash = ComputeHash(body);
                if (!byHash.TryGetValue(hash, out var bucket))
                {
                    bucket = new List<(int Num, string Body)>();
                    byHash[hash] = bucket;
                }
                bucket.Add((num, body));
            }

            var mapping = new Dictionary<int, int>();
            foreach (var bucket in byHash.Values)
            {
                if (bucket.Count < 2)
                    continue;

                var byBody = new Dictionary<string, List<int>>(StringComparer.Ordinal);
                foreach (var (num, body) in bucket)
                {
                    if (!byBody.TryGetValue(body, out var same))
                    {
                        same = new List<int>();
                        byBody[body] = same;
                    }
                    same.Add(num);
                }

                foreach (var members in byBody.Values)
                {
                    if (members.Count < 2)
                        continue;

                    // The lowest number survives. Members 12, 7 and 30 map 12 and 30 onto 7.
                    members.Sort();
                    int survivor = members[0];
                    for (int i = 1; i < members.Count; i++)
                        mapping[members[i]] = survivor;
                }
            }

            return mapping;
        }

        /// <summary>
        /// Serialize an object into its fingerprint: dictionaries with sorted
        /// keys, stream data as SHA-256 plus length.
        /// </summary>
        private static string SerializeObject(PdfObj obj)
        {
            if (obj is PdfStream stream)
            {
                var sb = new StringBuilder();
                sb.Append("STREAM|");
                sb.Append(SerializeDict(stream.Dict));
                sb.Append("|DATA:");

                // Null and zero-length stream data both serialize as EMPTY, so they match each
                // other.
                if (stream.RawData != null && stream.RawData.Length > 0)
                {
                    using (var sha = SHA256.Create())
                    {
                        var hash = sha.ComputeHash(stream.RawData);
                        sb.Append(BitConverter.ToString(hash));
                    }
                    sb.Append("|LEN:");
                    sb.Append(stream.RawData.Length);
                }
                else
                {
                    sb.Append("EMPTY");
                }

                return sb.ToString();
            }

            if (obj is PdfDict dict)
            {
                return "DICT|" + SerializeDict(dict);
            }

            // Arrays, numbers, strings and other non-dictionary objects use their own PDF text as
            // the fingerprint.
            return obj.ToPdfString();
        }

        /// <summary>
        /// Serialize a dictionary with SORTED keys (ordinal) so objects that
        /// differ only in key order match.
        /// </summary>
        private static string SerializeDict(PdfDict dict)
        {
            var keys = new List<string>(dict.Entries.Keys);
            // Ordinal sort, so <</B 1/A 2>> and <</A 2/B 1>> serialize alike.
            keys.Sort(StringComparer.Ordinal);

            var sb = new StringBuilder();
            sb.Append("<<");
            foreach (var key in keys)
            {
                sb.Append(new PdfName(key).ToPdfString());
                sb.Append(' ');
                sb.Append(dict.Entries[key].ToPdfString());
                sb.Append('\n');
            }
            sb.Append(">>");

            return sb.ToString();
        }

        private static string ComputeHash(string input)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                return BitConverter.ToString(sha.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// Objects may merge unless their identity matters: identity-carrying
        /// /Type values, /Widget subtypes, page tree links and form fields.
        /// </summary>
        private static bool IsMergeable(PdfObj obj)
        {
            // Objects without a dictionary are always mergeable.
            var dict = obj as PdfDict ?? (obj as PdfStream)?.Dict;
            if (dict == null)
                return true;

            var type = dict.GetName("Type");
            if (type != null && IdentityTypes.Contains(type))
                return false;

            if (dict.GetName("Subtype") == "Widget")
                return false;

            // Page tree links and form-field names carry their identity
            // through the tree, not through their own bytes.
            if (dict.Get("Parent") != null
                || dict.Get("Kids") != null
                || dict.Get("P") != null)
            {
                return false;
            }
            // Both /T and /FT must be present. A dictionary with only /T can still merge.
            if (dict.Get("T") != null && dict.Get("FT") != null)
                return false;

            return true;
        }
    }
}
