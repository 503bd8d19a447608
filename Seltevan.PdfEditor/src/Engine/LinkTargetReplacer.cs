/*
 * Rewrites substrings inside URI link targets and records each changed PDF object as a replacement
 * object instead of editing the document in place. Execute scans link annotations on the selected
 * pages. Only when no page range is given does it also walk the catalog's outline tree,
 * /OpenAction and the /Base of the catalog's /URI dictionary. Every path ends in
 * ReplaceUriInAction or ReplaceBaseInUriDict, which clone the dict, apply the find/replace pairs
 * through ReplaceInString and add counts and details to one shared result. A shared set of object
 * numbers lets the first holder that changes an indirect object win, and inline catalog entries
 * are merged into a single catalog replacement by GetOrCreateCatalogMod.
 */
using System;
using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Replaces substrings in link targets: URI actions of link annotations
    /// and bookmarks, the catalog's /OpenAction and the catalog's URI base.
    /// Changed objects are reported as object modifications.
    /// </summary>
    internal static class LinkTargetReplacer
    {
        /// <summary>
        /// Hard cap on outline tree traversal depth.
        /// </summary>
        private const int MaxOutlineDepth = 64;

        // ---------------------------------------------------------------
        // Main entry point
        // ---------------------------------------------------------------

        public static LinkTargetReplacerResult Execute(
            PdfDocument doc,
            IReadOnlyList<FindReplacePair> pairs,
            PdfFindReplaceOptions options)
        {
            // One result collects modifications, warnings, details and counters across every pass
            // below.
            var result = new LinkTargetReplacerResult();
            // Track which PDF objects we have already modified so we don't
            // double-modify an object referenced from multiple places.
            var modifiedObjNums = new HashSet<int>();

            // A null page set means the whole document, and it also enables the catalog-level
            // passes further down. Duplicate page numbers in the range collapse into one entry.
            var pageSet = options.PageRange != null
                ? new HashSet<int>(options.PageRange)
                : null;

            // ---- 1. Page annotations ----
            foreach (var page in doc.Pages)
            {
                if (pageSet != null && !pageSet.Contains(page.PageNumber))
                    continue;

                // A missing /Annots entry, or one that is not an array, leaves annots null, and
                // the page is skipped.
                var annots = doc.ResolveIfRef(page.PageDict.Get("Annots")) as PdfArray;
                if (annots == null)
                    continue;

                // annotObj is kept unresolved so that annotObj as PdfRef can tell an indirect
                // annotation, which can be replaced on its own, from an inline one, which gets a
                // null holder reference.
                foreach (var annotObj in annots.Items)
                {
                    var annot = doc.ResolveIfRef(annotObj) as PdfDict;
                    // Only /Subtype /Link annotations are considered; every other annotation kind
                    // is passed over even if it carries an /A action.
                    if (annot == null || annot.GetName("Subtype") != "Link")
                        continue;

                    // The page number is carried through only to label the replacement details and
                    // warnings.
                    ProcessActionHolder(doc, annot, annotObj as PdfRef, page.PageNumber,
                        pairs, options, result, modifiedObjNums,
                        holderDescription: $"link annotation on page {page.PageNumber}");
                }
            }

            // Only update the catalog-level parts when NOT using a page range,
            // since they are document-level features, not page-scoped.
            if (pageSet == null)
            {
                // The catalog is reached through the trailer's /Root reference; without one,
                // catalog stays null and outlines, OpenAction and URI base are all skipped.
                var rootRef = doc.Trailer.GetRef("Root");
                var catalog = rootRef != null
                    ? doc.ResolveObject(rootRef) as PdfDict
                    : null;

                // OpenAction runs before the URI base so that, if both are inline and both change,
                // the second update reuses the catalog clone the first one created.
                if (catalog != null)
                {
                    // ---- 2. Outlines (bookmarks) ----
                    var outlines = doc.ResolveIfRef(catalog.Get("Outlines")) as PdfDict;

                    if (outlines != null)
                    {
                        // The outline root itself is not processed; WalkOutlines handles only its
                        // descendants. Every call starts a fresh visited set at depth 0.
                        WalkOutlines(doc, outlines, pairs, options, result, modifiedObjNums,
                            new HashSet<int>(), depth: 0);
                    }

                    // ---- 3. OpenAction ----
                    ProcessOpenAction(doc, catalog, rootRef, pairs, options, result,
                        modifiedObjNums);

                    // ---- 4. URI base ----
                    ProcessBaseUri(doc, catalog, rootRef, pairs, options, result,
                        modifiedObjNums);
                }
            }

            return result;
        }

        // ---------------------------------------------------------------
        // Outline tree walk with cycle guard + recursion-depth guard
        // ---------------------------------------------------------------

        private static void WalkOutlines(
            PdfDocument doc,
            PdfDict node,
            IReadOnlyList<FindReplacePair> pairs,
            PdfFindReplaceOptions options,
            LinkTargetReplacerResult result,
            HashSet<int> modifiedObjNums,
            HashSet<int> visited,
            int depth)
        {
            // Depth counts nesting levels: a call at depth 65 returns at once, so items nested
            // deeper than 65 levels are never visited.
            if (depth > MaxOutlineDepth)
                return;

            // Children form a linked list that starts at /First and continues through each child's
            // /Next.
            var first = node.Get("First");
            // The chain is followed only through indirect references, so an inline /First or /Next
            // ends it. visited.Add returns false for an object already seen anywhere in this walk,
            // which stops cycles and keeps a shared item from being processed twice.
            while (first is PdfRef firstRef && visited.Add(firstRef.ObjNum))
            {
                // A reference that does not resolve to a dictionary ends this sibling chain.
                // Siblings after it are not reached.
                var child = doc.ResolveObject(firstRef) as PdfDict;
                if (child == null)
                    break;

                // Bookmarks have no page, so details record page 0. The bookmark's own reference
                // lets an inline /A be updated by replacing the whole bookmark item.
                ProcessActionHolder(doc, child, firstRef, pageNumber: 0,
                    pairs, options, result, modifiedObjNums,
                    holderDescription: "bookmark");

                // Depth-first: the child's subtree is finished before the walk moves on to the
                // child's next sibling.
                WalkOutlines(doc, child, pairs, options, result, modifiedObjNums, visited, depth + 1);

                first = child.Get("Next");
            }
        }

        // ---------------------------------------------------------------
        // OpenAction
        // ---------------------------------------------------------------

        private static void ProcessOpenAction(
            PdfDocument doc,
            PdfDict catalog,
            PdfRef? catalogRef,
            IReadOnlyList<FindReplacePair> pairs,
            PdfFindReplaceOptions options,
            LinkTargetReplacerResult result,
            HashSet<int> modifiedObjNums)
        {
            // /OpenAction may be a reference, an inline dict, or something else such as a
            // destination array; that last case matches neither branch and is left alone.
            var openAction = catalog.Get("OpenAction");
            if (openAction is PdfRef oaRef)
            {
                // Indirect object: record the replaced version as an
                // object modification of its own.
                var actionDict = doc.ResolveObject(oaRef) as PdfDict;
                // If the reference does not resolve to a dictionary, nothing is recorded for it.
                if (actionDict == null)
                    return;

                // First-wins: never override a replacement an earlier-processed
                // holder already produced for this same object number.
                if (modifiedObjNums.Contains(oaRef.ObjNum))
                    return;

                // An open action has no page, so page 0 is passed for its detail record.
                var updated = ReplaceUriInAction(actionDict, 0, pairs, options, result);
                if (updated != null)
                {
                    result.Modifications.Add(new ObjectModification
                    {
                        ObjNum = oaRef.ObjNum,
                        GenNum = oaRef.GenNum,
                        NewObject = updated,
                    });
                    // Marking the object number stops any later holder that shares this action
                    // from adding a second replacement for it.
                    modifiedObjNums.Add(oaRef.ObjNum);
                }
            }
            else if (openAction is PdfDict inlineOa && catalogRef != null)
            {
                // Inline /OpenAction dict directly embedded in the Catalog: it
                // can never be replaced in isolation. Update the catalog's own
                // replaced version instead of creating an orphan modification.
                var updated = ReplaceUriInAction(inlineOa, 0, pairs, options, result);
                // The inline branch runs only when the catalog is itself an indirect object,
                // because otherwise there is no object number to record the change under.
                if (updated != null)
                    GetOrCreateCatalogMod(catalog, catalogRef, result).Set("OpenAction", updated);
            }
        }

        // ---------------------------------------------------------------
        // URI base (/URI << /Base (…) >> in Catalog)
        // ---------------------------------------------------------------

        private static void ProcessBaseUri(
            PdfDocument doc,
            PdfDict catalog,
            PdfRef? catalogRef,
            IReadOnlyList<FindReplacePair> pairs,
            PdfFindReplaceOptions options,
            LinkTargetReplacerResult result,
            HashSet<int> modifiedObjNums)
        {
            // /URI follows the same two shapes as /OpenAction: an indirect dictionary replaced on
            // its own, or an inline one folded into the catalog replacement.
            var uriDict = catalog.Get("URI");
            if (uriDict is PdfRef urlRef)
            {
                // The already-modified check comes before resolving, so an object another holder
                // has already changed is never processed again.
                if (modifiedObjNums.Contains(urlRef.ObjNum))
                    return;

                var actual = doc.ResolveObject(urlRef) as PdfDict;
                if (actual == null)
                    return;

                // A non-null result is a changed clone, and the replacement counters have already
                // been updated for it.
                var updated = ReplaceBaseInUriDict(actual, pairs, options, result);
                if (updated != null)
                {
                    result.Modifications.Add(new ObjectModification
                    {
                        ObjNum = urlRef.ObjNum,
                        GenNum = urlRef.GenNum,
                        NewObject = updated,
                    });
                    // Recording the object number keeps later passes from adding a conflicting
                    // replacement for it.
                    modifiedObjNums.Add(urlRef.ObjNum);
                }
            }
            else if (uriDict is PdfDict inlineUriDict && catalogRef != null)
            {
                // Inline /URI dict in the Catalog: update the catalog's own
                // replaced version instead of creating an orphan modification.
                var updated = ReplaceBaseInUriDict(inlineUriDict, pairs, options, result);
                // Only a changed /URI dict causes a catalog clone to be created or reused.
                if (updated != null)
                    GetOrCreateCatalogMod(catalog, catalogRef, result).Set("URI", updated);
            }
        }

        /// <summary>
        /// Handles only the /Base string of a /URI dictionary. A change counts as one updated link
        /// target and is recorded with page 0.
        /// </summary>
        private static PdfDict? ReplaceBaseInUriDict(
            PdfDict uriDict,
            IReadOnlyList<FindReplacePair> pairs,
            PdfFindReplaceOptions options,
            LinkTargetReplacerResult result)
        {
            // A missing /Base, or one that is not a string, yields null and no change.
            var baseObj = uriDict.Get("Base") as PdfStr;
            if (baseObj == null)
                return null;

            var baseText = baseObj.DecodeText();
            var updated = ReplaceInString(baseText, pairs, options, out int matchCount);
            // Null is returned both when nothing matched and when the matches left the text
            // unchanged (searching "a" and replacing with "a"), so no empty modification is
            // produced.
            if (matchCount == 0 || updated == baseText)
                return null;

            // The clone is edited, never uriDict itself, so the parsed document stays as it was.
            var clone = CloneDict(uriDict);
            clone.Set("Base", PdfStr.CreateText(updated));

            // Counters grow by the number of individual matches, while LinkTargetsUpdated grows by
            // one per changed string.
            result.TotalReplacements += matchCount;
            result.LinkTargetsUpdated++;
            result.Details.Add(new PdfReplacementDetail
            {
                PageNumber = 0,
                OriginalText = baseText,
                ReplacementText = updated,
            });

            return clone;
        }

        // ---------------------------------------------------------------
        // Catalog modification helpers
        //
        // The Catalog may already carry a replacement in this result (e.g.
        // from the OpenAction update). For inline entries (OpenAction/URI)
        // we must update *that* mod entry rather than create a second,
        // conflicting one for the same object number.
        // ---------------------------------------------------------------

        private static PdfDict GetOrCreateCatalogMod(
            PdfDict catalog, PdfRef catalogRef, LinkTargetReplacerResult result)
        {
            // A linear scan finds a catalog replacement that an earlier inline update already
            // added to this result.
            foreach (var mod in result.Modifications)
            {
                if (mod.ObjNum == catalogRef.ObjNum && mod.NewObject is PdfDict existing)
                    return existing;
            }

            // This is a shallow copy of the catalog. The caller Sets keys on the returned dict,
            // which is the same instance stored in the modification. For example, matching inline
            // /OpenAction and /URI entries both end up in one catalog replacement.
            var clone = CloneDict(catalog);
            result.Modifications.Add(new ObjectModification
            {
                ObjNum = catalogRef.ObjNum,
                GenNum = catalogRef.GenNum,
                NewObject = clone,
            });
            return clone;
        }

        // ---------------------------------------------------------------
        // Shared: process an outline/annotation holder dict that has /A
        // ---------------------------------------------------------------

        private static void ProcessActionHolder(
            PdfDocument doc,
            PdfDict holderDict,
            PdfRef? holderRef,
            int pageNumber,
            IReadOnlyList<FindReplacePair> pairs,
            PdfFindReplaceOptions options,
            LinkTargetReplacerResult result,
            HashSet<int> modifiedObjNums,
            string holderDescription)
        {
            // /A is handled in three shapes: an indirect action, an inline action inside an
            // indirect holder, and an inline action inside an inline holder.
            var aObj = holderDict.Get("A");

            // Here only the action object is replaced; the holder keeps pointing to the same
            // object number.
            if (aObj is PdfRef actionRef)
            {
                // Action is a separate indirect object — replace in-place
                // without disturbing the holder dict.
                if (modifiedObjNums.Contains(actionRef.ObjNum))
                    return;

                // A reference that does not resolve to a dictionary is skipped without a warning.
                var actionDict = doc.ResolveObject(actionRef) as PdfDict;
                if (actionDict == null)
                    return;

                var updated = ReplaceUriInAction(actionDict, pageNumber, pairs, options, result);
                if (updated != null)
                {
                    // The replacement keeps the action's object and generation numbers, so every
                    // holder that references it sees the new URI.
                    result.Modifications.Add(new ObjectModification
                    {
                        ObjNum = actionRef.ObjNum,
                        GenNum = actionRef.GenNum,
                        NewObject = updated,
                    });
                    modifiedObjNums.Add(actionRef.ObjNum);
                }
            }
            else if (aObj is PdfDict inlineAction)
            {
                // With no holder reference, neither the holder nor its inline action has an object
                // number that a modification could target.
                if (holderRef == null)
                {
                    // Holder is directly embedded and cannot be replaced in
                    // isolation — warn and skip.
                    if (WouldMatch(inlineAction, pairs, options))
                    {
                        // WouldMatch only counts matches, so this warning adds nothing to the
                        // totals or details.
                        result.Warnings.Add(
                            $"A {holderDescription} with a matching URI is stored inline and cannot be updated.");
                    }
                    return;
                }

                // Holder dict is an indirect object: replace it wholesale with
                // a new version whose /A points to an updated copy of the
                // inline action dict.
                if (modifiedObjNums.Contains(holderRef.ObjNum))
                    return;

                // Null here covers non-URI actions, no matches and unchanged text alike; in each
                // case the holder is left untouched.
                var updatedAction = ReplaceUriInAction(inlineAction, pageNumber, pairs, options, result);
                if (updatedAction == null)
                    return;

                // The holder is shallow-cloned and only its /A entry is swapped, so every other
                // holder entry keeps its original value.
                var updatedHolder = CloneDict(holderDict);
                updatedHolder.Set("A", updatedAction);

                result.Modifications.Add(new ObjectModification
                {
                    ObjNum = holderRef.ObjNum,
                    GenNum = holderRef.GenNum,
                    NewObject = updatedHolder,
                });
                // Marking the holder's number stops another visit of the same object, such as a
                // bookmark reached again, from replacing it twice.
                modifiedObjNums.Add(holderRef.ObjNum);
            }
        }

        // ---------------------------------------------------------------
        // Core URI replacement
        // ---------------------------------------------------------------

        /// <summary>
        /// Replaces substrings in the /URI value of an action dict.
        /// Returns the updated dict (clone), or null if nothing was replaced.
        /// </summary>
        private static PdfDict? ReplaceUriInAction(
            PdfDict action,
            int pageNumber,
            IReadOnlyList<FindReplacePair> pairs,
            PdfFindReplaceOptions options,
            LinkTargetReplacerResult result)
        {
            // Only process URI-type actions
            var s = action.GetName("S");
            // Only actions with /S /URI are handled; GoTo, Launch and other action types return
            // null.
            if (s != "URI")
                return null;

            // A /URI value that is not a string object is ignored.
            var uriObj = action.Get("URI") as PdfStr;
            if (uriObj == null)
                return null;

            // The decoded text is both the search input and the OriginalText stored in the detail
            // record.
            var originalText = uriObj.DecodeText();
            var updatedText  = ReplaceInString(originalText, pairs, options, out int matchCount);

            // Zero matches, or matches that left the text identical, return null so the caller
            // records no modification.
            if (matchCount == 0 || updatedText == originalText)
                return null;

            // The clone holds the new string, while the source dict remains the parsed original.
            var clone = CloneDict(action);
            // Write back as a text string.
            clone.Set("URI", PdfStr.CreateText(updatedText));

            // The total grows by every individual match, while LinkTargetsUpdated counts one per
            // changed URI.
            result.TotalReplacements += matchCount;
            result.LinkTargetsUpdated++;
            result.Details.Add(new PdfReplacementDetail
            {
                PageNumber = pageNumber,
                OriginalText = originalText,
                ReplacementText = updatedText,
            });

            return clone;
        }

        /// <summary>
        /// Applies the same /S and /URI checks as ReplaceUriInAction, but only reports whether any
        /// pair matches. The replaced text is discarded and the result is not touched.
        /// </summary>
        private static bool WouldMatch(
            PdfDict action,
            IReadOnlyList<FindReplacePair> pairs,
            PdfFindReplaceOptions options)
        {
            if (action.GetName("S") != "URI")
                return false;
            if (action.Get("URI") is not PdfStr uriObj)
                return false;

            var text = uriObj.DecodeText();
            ReplaceInString(text, pairs, options, out int matchCount);
            return matchCount > 0;
        }

        private static string ReplaceInString(
            string input,
            IReadOnlyList<FindReplacePair> pairs,
            PdfFindReplaceOptions options,
            out int matchCount)
        {
            matchCount = 0;
            var result = input;

            foreach (var pair in pairs)
            {
                // A null or empty search string is skipped rather than matched everywhere.
                if (string.IsNullOrEmpty(pair.Search))
                    continue;

                // A pair is treated as a regex if either the pair itself or the global option asks
                // for one.
                bool isRegex = pair.IsRegex || options.UseRegex;

                // The ContainsMatch check skips the replacement call and the match list for pairs
                // that do not occur.
                if (!TextReplacer.ContainsMatch(result, pair.Search,
                        options.CaseSensitive, options.WholeWordOnly, isRegex))
                    continue;

                var matches = new List<(int, int)>();
                // A null Replace value becomes the empty string, which deletes the matched text.
                result = TextReplacer.ApplyReplacement(
                    result,
                    pair.Search,
                    pair.Replace ?? string.Empty,
                    options.CaseSensitive,
                    options.WholeWordOnly,
                    isRegex,
                    matches);

                // matchCount adds up the entries ApplyReplacement placed in the list across all
                // pairs.
                matchCount += matches.Count;
            }

            return result;
        }

        // ---------------------------------------------------------------
        // Clone helpers
        // ---------------------------------------------------------------

        private static PdfDict CloneDict(PdfDict original)
        {
            // The copy is shallow: nested values are shared with the original, so only top-level
            // Set calls on the clone leave the original intact.
            var clone = new PdfDict();
            foreach (var kv in original.Entries)
                clone.Set(kv.Key, kv.Value);
            return clone;
        }
    }
}
