using System;
using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Collects new/modified objects during a compose operation instead of writing them
    /// directly to a file.
    /// </summary>
    internal class ObjectModificationSink : IPdfObjectSink
    {
        private int _nextObjNum;
        public List<ObjectModification> Modifications { get; } = new List<ObjectModification>();

        /// <summary>
        /// Create a sink that allocates new object numbers starting at
        /// <paramref name="firstFreeObjNum"/>.
        /// </summary>
        public ObjectModificationSink(int firstFreeObjNum)
        {
            _nextObjNum = firstFreeObjNum;
        }

        /// <inheritdoc />
        public int AllocateObjectNumber() => _nextObjNum++;

        /// <inheritdoc />
        public void WriteObject(int objNum, PdfObj obj) =>
            Modifications.Add(new ObjectModification { ObjNum = objNum, GenNum = 0, NewObject = obj });

        /// <inheritdoc />
        public void WriteRawStream(int objNum, PdfDict dict, byte[] rawStreamBytes) =>
            Modifications.Add(new ObjectModification { ObjNum = objNum, GenNum = 0, NewObject = new PdfStream(dict, rawStreamBytes) });
    }

    /// <summary>
    /// Deep object graph copier: copies an object and all its transitively referenced
    /// objects from a source document into a sink, remapping refs so graph shape (including
    /// shared subgraphs and cycles) is preserved.
    /// </summary>
    internal class PdfObjectCopier
    {
        private readonly PdfDocument _source;
        private readonly IPdfObjectSink _target;
        /// <summary>
        /// Keyed by object number only; generation numbers of source refs are ignored.
        /// </summary>
        private readonly Dictionary<int, int> _refMap = new Dictionary<int, int>();
        private int _depth;
        private const int MaxDepth = 1_000;

        public PdfObjectCopier(PdfDocument source, IPdfObjectSink target)
        {
            _source = source;
            _target = target;
        }

        public PdfDocument Source => _source;

        /// <summary>Copy an arbitrary object value, remapping any embedded indirect refs.</summary>
        public PdfObj CopyValue(PdfObj obj)
        {
            return RemapObj(obj);
        }

        /// <summary>
        /// Mapping of source object number -> target object number for every object
        /// copied so far (and any pre-registered mappings).
        /// </summary>
        public IReadOnlyDictionary<int, int> RefMap => _refMap;

        /// <summary>
        /// Pre-register a known source-to-target object number mapping, so
        /// <see cref="CopyObject"/> doesn't create a duplicate for that source object.
        /// </summary>
        public void RegisterMapping(int sourceObjNum, int targetObjNum)
        {
            // An existing mapping is overwritten, so later refs to the source object point at the
            // target object.
            _refMap[sourceObjNum] = targetObjNum;
        }

        /// <summary>
        /// Copy the source-document object at <paramref name="sourceRef"/> (and
        /// everything it references, transitively) into the target, returning a ref into
        /// the target where the root object now lives.
        /// </summary>
        public PdfRef CopyObject(PdfRef sourceRef)
        {
            if (_refMap.TryGetValue(sourceRef.ObjNum, out int existing))
            {
                return new PdfRef(existing, 0);
            }

            // Allocate before recursing so cycles terminate.
            int targetObjNum = _target.AllocateObjectNumber();
            // The mapping is stored before resolving, so a ref back to this object returns the
            // same number instead of recursing forever.
            _refMap[sourceRef.ObjNum] = targetObjNum;

            PdfObj? resolved;
            try
            {
                resolved = _source.ResolveObject(sourceRef);
            }
            catch (Exception)
            {
                // Any resolve failure is swallowed; the object becomes null below so one broken
                // reference does not abort the whole copy.
                resolved = null;
            }

            if (resolved == null)
            {
                _target.WriteObject(targetObjNum, PdfNull.Instance);
                return new PdfRef(targetObjNum, 0);
            }

            if (resolved is PdfStream srcStream)
            {
                // Stream data is copied raw and still encoded; /Length is left out so the writer
                // can set it for the bytes it writes.
                PdfDict remappedDict = RemapDict(srcStream.Dict, isStreamDict: true);
                _target.WriteRawStream(targetObjNum, remappedDict, srcStream.RawData);
            }
            else
            {
                PdfObj remapped = RemapObj(resolved);
                _target.WriteObject(targetObjNum, remapped);
            }

            return new PdfRef(targetObjNum, 0);
        }

        private PdfObj RemapObj(PdfObj obj)
        {
            // Past 1000 nested levels the value becomes null, which bounds recursion through
            // deeply nested direct objects.
            if (_depth >= MaxDepth)
            {
                return PdfNull.Instance;
            }

            _depth++;
            try
            {
                if (obj is PdfRef r)
                {
                    return CopyObject(r);
                }
                if (obj is PdfDict d)
                {
                    return RemapDict(d);
                }
                if (obj is PdfArray a)
                {
                    return RemapArray(a);
                }
                // Scalars are shared between documents, which relies on their values being
                // read-only.
                return obj; // immutable scalar: share as-is
            }
            finally
            {
                _depth--;
            }
        }

        private PdfDict RemapDict(PdfDict dict, bool isStreamDict = false)
        {
            var result = new PdfDict();
            foreach (var kv in dict.Entries)
            {
                if (isStreamDict && kv.Key == "Length")
                {
                    continue; // skip /Length for streams
                }
                result.Set(kv.Key, RemapObj(kv.Value));
            }
            return result;
        }

        private PdfArray RemapArray(PdfArray arr)
        {
            var items = new List<PdfObj>(arr.Count);
            foreach (var item in arr.Items)
            {
                items.Add(RemapObj(item));
            }
            return new PdfArray(items);
        }
    }
}
