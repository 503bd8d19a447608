/*
 * Encrypts a PDF for the standard security handler at revision 6 with AES-256. Encrypt loads the
 * document, draws a random 32-byte file key, and derives the password-check entries U/UE and O/OE
 * and the Perms block through the salted, iterated ComputeHashR6. It then encrypts every stream's
 * data and every string in the loaded objects in place, using AES-CBC under that single key. Only
 * after that does it build the encryption dictionary, so the dictionary's own strings stay plain.
 * WriteEncryptedPdf rebuilds the file through PdfDocumentWriter with a fresh catalog, a flat page
 * tree and /Encrypt in the trailer.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Encrypts a PDF with AES-256 (PDF 2.0, Revision 6).
    /// </summary>
    internal static class PdfEncryptor
    {
        /// <summary>
        /// Encrypt the document with AES-256 and return the encrypted PDF bytes.
        /// <paramref name="ownerPassword"/> may be null to use the same as user.
        /// <paramref name="permissions"/> is a permission flag set.
        /// </summary>
        public static byte[] Encrypt(byte[] pdfData, string userPassword, string ownerPassword, int permissions)
        {
            var doc = PdfDocument.Load(pdfData);
            // Encrypting twice is refused, so the strings and streams read from doc are taken to
            // be plaintext.
            if (doc.IsEncrypted)
                throw new InvalidOperationException("PDF is already encrypted.");

            // 1. Generate a random 256-bit file encryption key
            var fileKey = new byte[32];
            // This single key encrypts every stream and string; the user and owner passwords only
            // wrap it, in UE and OE.
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(fileKey);

            // 2. Truncate passwords to 127 UTF-8 bytes
            byte[] user = TruncateUtf8(userPassword ?? "", 127);
            // With no owner password, the owner entries are derived from the user password, and
            // from the empty string when both are null.
            byte[] owner = TruncateUtf8(ownerPassword ?? userPassword ?? "", 127);

            // 3. Compute encryption dictionary values for V5 / R6
            //    -- U (User) entry
            byte[] uValSalt = RandomBytes(8);
            byte[] uKeySalt = RandomBytes(8);
            byte[] hashedUserKey = ComputeHashR6(user, uValSalt, null);
            // U is 48 bytes: the 32-byte hash, then the 8-byte validation salt, then the 8-byte
            // key salt. A reader checks a password by hashing it with the validation salt and
            // comparing the result with the first 32 bytes.
            byte[] U = Concat(hashedUserKey, uValSalt, uKeySalt);
            // The hash of the password with the key salt becomes the AES key, and the IV is zero.
            // The 32-byte file key is already two whole blocks, so UE is exactly 32 bytes.
            byte[] UE = AesEncryptCbc(ComputeHashR6(user, uKeySalt, null), new byte[16], fileKey);

            //    -- O (Owner) entry
            byte[] oValSalt = RandomBytes(8);
            byte[] oKeySalt = RandomBytes(8);
            // The owner hashes also mix in all 48 bytes of U, which makes O and OE depend on the
            // user entry just computed; U must therefore be built first.
            byte[] hashedOwnerKey = ComputeHashR6(owner, oValSalt, SubArray(U, 0, 48));
            byte[] O = Concat(hashedOwnerKey, oValSalt, oKeySalt);
            byte[] OE = AesEncryptCbc(ComputeHashR6(owner, oKeySalt, SubArray(U, 0, 48)), new byte[16], fileKey);

            //    -- Perms: encrypted permissions flag block
            byte[] permsBlock = new byte[16];
            // The permission flags are stored little-endian. For example, -3904 (0xFFFFF0C0) gives
            // the bytes C0 F0 FF FF.
            permsBlock[0] = (byte)(permissions & 0xFF);
            permsBlock[1] = (byte)((permissions >> 8) & 0xFF);
            permsBlock[2] = (byte)((permissions >> 16) & 0xFF);
            permsBlock[3] = (byte)((permissions >> 24) & 0xFF);
            // Bytes 4 to 7 are all 0xFF, which matches the sign extension of a 32-bit /P into a
            // 64-bit field.
            permsBlock[4] = 0xFF;
            permsBlock[5] = 0xFF;
            permsBlock[6] = 0xFF;
            permsBlock[7] = 0xFF;
            // Bytes 8 to 11 are the fixed marker that the standard expects. Byte 8 set to 'T'
            // agrees with /EncryptMetadata true further down.
            permsBlock[8] = (byte)'T';
            permsBlock[9] = (byte)'a';
            permsBlock[10] = (byte)'d';
            permsBlock[11] = (byte)'b';
            // bytes 12-15 random
            var rng2 = RandomNumberGenerator.Create();
            byte[] rnd4 = new byte[4];
            rng2.GetBytes(rnd4);
            Array.Copy(rnd4, 0, permsBlock, 12, 4);
            // A single ECB block with no padding works here because permsBlock is exactly 16
            // bytes.
            byte[] permsEncrypted = AesEncryptEcb(fileKey, permsBlock);

            // 3b. Encrypt embedded file streams and string objects BEFORE writing.
            EncryptAllObjects(doc, fileKey);

            // 4. Build the encryption dictionary
            var encryptDict = new PdfDict();
            // The dictionary is built only after EncryptAllObjects, so it is not part of doc and
            // its O, U and Perms strings are never passed through the string cipher.
            encryptDict.Set("Filter", new PdfName("Standard"));
            encryptDict.Set("V", new PdfInt(5));
            encryptDict.Set("R", new PdfInt(6));
            encryptDict.Set("Length", new PdfInt(256));
            encryptDict.Set("O", new PdfStr(BytesToHex(O), isHex: true));
            encryptDict.Set("U", new PdfStr(BytesToHex(U), isHex: true));
            encryptDict.Set("OE", new PdfStr(BytesToHex(OE), isHex: true));
            encryptDict.Set("UE", new PdfStr(BytesToHex(UE), isHex: true));
            encryptDict.Set("P", new PdfInt(permissions));
            encryptDict.Set("Perms", new PdfStr(BytesToHex(permsEncrypted), isHex: true));
            // Marks the metadata as encrypted. This has to agree with the 'T' stored in byte 8 of
            // Perms.
            encryptDict.Set("EncryptMetadata", new PdfBool(true));

            // CF dict with CFM AESV3
            var cfDict = new PdfDict();
            cfDict.Set("Type", new PdfName("CryptFilter"));
            cfDict.Set("CFM", new PdfName("AESV3"));
            cfDict.Set("Length", new PdfInt(32));
            cfDict.Set("AuthEvent", new PdfName("DocOpen"));
            var cfsDict = new PdfDict();
            cfsDict.Set("StdCF", cfDict);
            encryptDict.Set("CF", cfsDict);
            // Streams and strings both use the StdCF filter, which is AESV3 with a 32-byte key.
            encryptDict.Set("StmF", new PdfName("StdCF"));
            encryptDict.Set("StrF", new PdfName("StdCF"));

            // 5. Re-write the PDF with the encryption dictionary set
            //    We do this by copying the original document to a new PdfDocumentWriter
            //    with the Encrypt entry in the trailer and encrypted streams.

            return WriteEncryptedPdf(doc, encryptDict);
        }

        /// <summary>
        /// AES-CBC encrypt data with the given IV, zero-padded to a whole block, without PKCS#7 padding.
        /// </summary>
        private static byte[] AesEncryptCbc(byte[] key, byte[] iv, byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                // Padding is None: any pad bytes are zeros added by hand, and none are removed
                // later, so the output length equals the padded input length.
                aes.Padding = PaddingMode.None;

                // Pad data to multiple of 16
                byte[] padded = new byte[((data.Length + 15) / 16) * 16];
                // The copy leaves the tail of padded as zeros. A 20-byte input becomes 32 bytes
                // with 12 trailing zeros.
                Array.Copy(data, padded, data.Length);

                using (var enc = aes.CreateEncryptor())
                    return enc.TransformFinalBlock(padded, 0, padded.Length);
            }
        }

        /// <summary>
        /// AES-ECB encrypt (used for Perms in PDF 2.0).
        /// </summary>
        private static byte[] AesEncryptEcb(byte[] key, byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                // ECB needs no IV. The caller must pass whole 16-byte blocks, because padding is
                // off.
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;

                using (var enc = aes.CreateEncryptor())
                    return enc.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Encrypt a stream's raw bytes using AES-256 (PKCS#7 padding, random IV).
        /// Format: 16-byte IV + AES-CBC-encrypted data with PKCS#7 padding.
        /// </summary>
        internal static byte[] AesEncryptStreamForTest(byte[] key, byte[] data)
        {
            // Each call draws a new IV, so encrypting the same input twice gives different output.
            return AesEncryptCbcWithIv(key, data);
        }

        /// <summary>
        /// Build the PDF 2.0 / R6 encryption dictionary for a known key (test/utility API).
        /// </summary>
        internal static PdfDict BuildEncryptDictForTest(byte[] fileKey, string userPassword, string ownerPassword, int permissions)
        {
            // Derives a dictionary the same way as Encrypt, but uses the caller's fileKey and
            // fresh random salts. This lets a test decrypt objects with a key it already knows.
            byte[] user = TruncateUtf8(userPassword ?? "", 127);
            byte[] owner = TruncateUtf8(ownerPassword ?? userPassword ?? "", 127);
            byte[] uValSalt = RandomBytes(8);
            byte[] uKeySalt = RandomBytes(8);
            byte[] hashedUserKey = ComputeHashR6(user, uValSalt, null);
            byte[] U = Concat(hashedUserKey, uValSalt, uKeySalt);
            byte[] UE = AesEncryptCbc(ComputeHashR6(user, uKeySalt, null), new byte[16], fileKey);

            byte[] oValSalt = RandomBytes(8);
            byte[] oKeySalt = RandomBytes(8);
            byte[] hashedOwnerKey = ComputeHashR6(owner, oValSalt, SubArray(U, 0, 48));
            byte[] O = Concat(hashedOwnerKey, oValSalt, oKeySalt);
            byte[] OE = AesEncryptCbc(ComputeHashR6(owner, oKeySalt, SubArray(U, 0, 48)), new byte[16], fileKey);

            byte[] permsBlock = new byte[16];
            permsBlock[0] = (byte)(permissions & 0xFF);
            permsBlock[1] = (byte)((permissions >> 8) & 0xFF);
            permsBlock[2] = (byte)((permissions >> 16) & 0xFF);
            permsBlock[3] = (byte)((permissions >> 24) & 0xFF);
            permsBlock[4] = 0xFF; permsBlock[5] = 0xFF; permsBlock[6] = 0xFF; permsBlock[7] = 0xFF;
            permsBlock[8] = (byte)'T'; permsBlock[9] = (byte)'a'; permsBlock[10] = (byte)'d'; permsBlock[11] = (byte)'b';
            byte[] rnd = RandomBytes(4);
            Array.Copy(rnd, 0, permsBlock, 12, 4);
            byte[] permsEncrypted = AesEncryptEcb(fileKey, permsBlock);

            var encryptDict = new PdfDict();
            encryptDict.Set("Filter", new PdfName("Standard"));
            encryptDict.Set("V", new PdfInt(5));
            encryptDict.Set("R", new PdfInt(6));
            encryptDict.Set("Length", new PdfInt(256));
            encryptDict.Set("O", new PdfStr(BytesToHex(O), isHex: true));
            encryptDict.Set("U", new PdfStr(BytesToHex(U), isHex: true));
            encryptDict.Set("OE", new PdfStr(BytesToHex(OE), isHex: true));
            encryptDict.Set("UE", new PdfStr(BytesToHex(UE), isHex: true));
            encryptDict.Set("P", new PdfInt(permissions));
            encryptDict.Set("Perms", new PdfStr(BytesToHex(permsEncrypted), isHex: true));
            encryptDict.Set("EncryptMetadata", new PdfBool(true));

            var cfDict = new PdfDict();
            cfDict.Set("Type", new PdfName("CryptFilter"));
            cfDict.Set("CFM", new PdfName("AESV3"));
            cfDict.Set("Length", new PdfInt(32));
            cfDict.Set("AuthEvent", new PdfName("DocOpen"));
            var cfsDict = new PdfDict();
            cfsDict.Set("StdCF", cfDict);
            encryptDict.Set("CF", cfsDict);
            encryptDict.Set("StmF", new PdfName("StdCF"));
            encryptDict.Set("StrF", new PdfName("StdCF"));

            return encryptDict;
        }

        /// <summary>
        /// AES-CBC encryption with a random 16-byte IV prepended, using PKCS#7 padding
        /// (as required by the PDF AESV3 stream algorithm).
        /// </summary>
        private static byte[] AesEncryptCbcWithIv(byte[] key, byte[] data)
        {
            byte[] iv = RandomBytes(16);
            // padLen is always between 1 and 16. A 32-byte input gets a full extra block (padLen
            // 16, output 16 + 48 bytes), and an empty input becomes 16 IV bytes plus one 16-byte
            // block.
            int padLen = 16 - (data.Length % 16);
            byte[] padded = new byte[data.Length + padLen];
            Array.Copy(data, padded, data.Length);
            for (int i = data.Length; i < padded.Length; i++)
                padded[i] = (byte)padLen;  // PKCS#7 PKCS5: padLen in every padding byte

            // Padding is done by hand above, so the cipher runs with PaddingMode.None over whole
            // blocks.
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;

                using (var enc = aes.CreateEncryptor())
                {
                    byte[] ciphertext = enc.TransformFinalBlock(padded, 0, padded.Length);
                    // Prepend IV
                    byte[] result = new byte[16 + ciphertext.Length];
                    // The IV goes in the first 16 bytes of the result, where a reader takes it
                    // before decrypting the rest.
                    Array.Copy(iv, result, 16);
                    Array.Copy(ciphertext, 0, result, 16, ciphertext.Length);
                    return result;
                }
            }
        }


        /// <summary>
        /// Compute the VALIDATION KEY / KEY hash using SHA-256 (R=6 specific algorithm).
        /// </summary>
        private static byte[] ComputeHashR6(byte[] password, byte[] salt, byte[] userKey)
        {
            // input = P + salt + userKey (if applicable)
            byte[] input = Concat(password, salt);
            // The user-key part is used only for owner hashes. At most 48 bytes of it are taken,
            // which is all of U.
            if (userKey != null)
                input = Concat(input, SubArray(userKey, 0, System.Math.Min(48, userKey.Length)));

            byte[] K = ComputeSha256(input);

            // AES-128-CBC key and IV for the first round
            byte[] aesKey = SubArray(K, 0, 16);
            // The first round keys AES-128 with bytes 0 to 15 of the SHA-256 digest and uses bytes
            // 16 to 31 as the IV.
            byte[] aesIv = SubArray(K, 16, 16);

            // Round function: iterate for at least 64 rounds
            int round = 0;
            byte[] K1;
            byte[] encrypted;
            do
            {
                // Every round hashes the password, the previous round's K, and U when present. K
                // is 32, 48 or 64 bytes depending on the hash chosen last round.
                input = Concat(password, K);
                if (userKey != null)
                    input = Concat(input, SubArray(userKey, 0, System.Math.Min(48, userKey.Length)));

                // The sequence is repeated 64 times before encryption. With a 10-byte password and
                // 32-byte K, that is 42 × 64 = 2688 bytes.
                K1 = new byte[input.Length * 64];
                for (int i = 0; i < 64; i++)
                    Array.Copy(input, 0, K1, i * input.Length, input.Length);

                using (var aes = Aes.Create())
                {
                    aes.Key = aesKey;
                    aes.IV = aesIv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.None;
                    int paddedLen = ((K1.Length + 15) / 16) * 16;
                    if (paddedLen > K1.Length)
                    {
                        byte[] padded = new byte[paddedLen];
                        Array.Copy(K1, padded, K1.Length);
                        K1 = padded;
                    }
                    using (var enc = aes.CreateEncryptor())
                        encrypted = enc.TransformFinalBlock(K1, 0, K1.Length);
                }

                // Determine hash family from the sum of the first 16 encrypted bytes, modulo 3
                long byteSum = 0;
                for (int i = 0; i < 16 && i < encrypted.Length; i++)
                    byteSum += (long)encrypted[i];

                // The sum of the first 16 ciphertext bytes picks the next hash. A sum of 2000
                // gives 2000 mod 3 = 2, which selects SHA-512.
                int mod = (int)(byteSum % 3);
                HashAlgorithm hasher;
                if (mod == 0)
                    hasher = SHA256.Create();
                else if (mod == 1)
                    hasher = SHA384.Create();
                else
                    hasher = SHA512.Create();

                K = hasher.ComputeHash(encrypted);
                hasher.Dispose();

                // The next round's AES key and IV come from the first 32 bytes of the new K,
                // whatever its full length.
                aesKey = SubArray(K, 0, 16);
                aesIv = SubArray(K, 16, 16);

                // The loop always runs at least 64 rounds. After that it stops once the last
                // ciphertext byte is no greater than round − 32: after round 64 it needs a byte ≤
                // 32, after round 65 a byte ≤ 33, and so on.
                round++;

            } while (round < 64 || (encrypted.Length == 0 || encrypted[encrypted.Length - 1] > round - 32));

            // A SHA-384 or SHA-512 result is cut to 32 bytes, so the hash is always 32 bytes long.
            return SubArray(K, 0, 32);
        }

        private static byte[] ComputeSha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(data);
        }

        private static byte[] RandomBytes(int count)
        {
            var b = new byte[count];
            // Each call makes and disposes its own generator; salts, IVs and the ID all come from
            // here.
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(b);
            return b;
        }

        private static byte[] TruncateUtf8(string text, int maxBytes)
        {
            var encoded = System.Text.Encoding.UTF8.GetBytes(text);
            // The cut is at exactly maxBytes, even in the middle of a multi-byte UTF-8 sequence. A
            // 130-byte encoding keeps its first 127 bytes.
            if (encoded.Length <= maxBytes) return encoded;
            // Truncate at byte boundary
            var result = new byte[maxBytes];
            Array.Copy(encoded, result, maxBytes);
            return result;
        }

        private static byte[] Concat(params byte[][] arrays)
        {
            int total = 0;
            // The result length is the sum of all inputs. The arrays are copied in argument order
            // with no separators.
            foreach (var a in arrays) total += a.Length;

            var result = new byte[total];
            int pos = 0;
            foreach (var a in arrays)
            {
                Array.Copy(a, 0, result, pos, a.Length);
                pos += a.Length;
            }

            return result;
        }

        private static byte[] SubArray(byte[] data, int offset, int length)
        {
            // Length is clamped to what remains after offset. SubArray(K, 16, 16) on a 32-byte K
            // gives bytes 16 to 31, and an offset past the end gives an empty array.
            length = System.Math.Min(length, data.Length - offset);
            if (length <= 0) return Array.Empty<byte>();
            var r = new byte[length];
            Array.Copy(data, offset, r, 0, length);
            return r;
        }

        private static string BytesToHex(byte[] data)
        {
            // Each byte becomes two uppercase hex digits; for example, {0x0A, 0xFF} becomes
            // "0AFF".
            var sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        // ---- Full encrypted-pdf writer ----

        private static void EncryptAllObjects(PdfDocument doc, byte[] fileKey)
        {
            foreach (var kvp in doc.XrefTable)
            {
                // Free entries and object 0, the free-list head, have no object to encrypt.
                if (!kvp.Value.InUse || kvp.Key == 0) continue;
                int objNum = kvp.Key;
                var objRef = new PdfRef(objNum, kvp.Value.GenNum);
                PdfObj obj;
                // An object that fails to resolve is skipped and left as it is rather than
                // aborting the whole encryption.
                try { obj = doc.ResolveObject(objRef); }
                catch (Exception) { continue; }
                if (obj == null) continue;

                // Encrypt stream data (skip object streams and xref streams — PDF spec forbids it)
                if (obj is PdfStream stream)
                {
                    string streamType = stream.Dict.GetName("Type");
                    // The continue also skips the string pass, so strings inside these streams'
                    // dictionaries are left unchanged.
                    if (streamType == "ObjStm" || streamType == "XRef")
                        continue; // cannot encrypt these
                    var raw = stream.RawData;
                    // Non-empty stream data is replaced in place with IV plus ciphertext. Empty
                    // streams keep their empty data.
                    if (raw != null && raw.Length > 0)
                        stream.RawData = AesEncryptCbcWithIv(fileKey, raw);
                }

                // Encrypt all PdfStr objects inside dicts/arrays
                EncryptStringsInObject(obj, fileKey);
            }
        }

        private static void EncryptStringsInObject(PdfObj obj, byte[] fileKey)
        {
            if (obj is PdfDict dict)
            {
                // Entries are copied to a list first, so replacing values with Set does not modify
                // the collection being enumerated.
                var keys = new List<KeyValuePair<string, PdfObj>>(dict.Entries);
                foreach (var kvp in keys)
                {
                    // Each string becomes a hex string of its IV-prefixed ciphertext. An empty
                    // string still becomes 32 bytes: the IV plus one padding block.
                    if (kvp.Value is PdfStr str)
                    {
                        byte[] plain = str.GetBytes();
                        byte[] enc = AesEncryptCbcWithIv(fileKey, plain);
                        dict.Set(kvp.Key, new PdfStr(BytesToHex(enc), isHex: true));
                    }
                    else
                    {
                        // Nested dictionaries, arrays and streams are walked recursively. Other
                        // values, including references, are left as they are; an object reached
                        // through a reference is encrypted through its own xref entry.
                        EncryptStringsInObject(kvp.Value, fileKey);
                    }
                }
            }
            else if (obj is PdfArray arr)
            {
                for (int i = 0; i < arr.Items.Count; i++)
                {
                    if (arr.Items[i] is PdfStr str)
                    {
                        byte[] plain = str.GetBytes();
                        byte[] enc = AesEncryptCbcWithIv(fileKey, plain);
                        arr.Items[i] = new PdfStr(BytesToHex(enc), isHex: true);
                    }
                    else
                    {
                        EncryptStringsInObject(arr.Items[i], fileKey);
                    }
                }
            }
            else if (obj is PdfStream stm)
            {
                // Only the dictionary of a nested stream is walked here. Its data is encrypted by
                // EncryptAllObjects when that stream is visited as a top-level object.
                EncryptStringsInObject(stm.Dict, fileKey);
            }
        }

        private static byte[] WriteEncryptedPdf(PdfDocument doc, PdfDict encryptDict)
        {
            // Write a fresh PDF with the Encrypt entry in the trailer
            var writer = new PdfDocumentWriter(doc.Version);

            // Assign encryption dict a fixed object number
            int encryptObj = writer.AllocateObjectNumber();
            // The first number the writer hands out goes to the encryption dictionary. The
            // two-argument constructor disables object streams, so the dictionary is written
            // directly at a recorded offset and listed in a classic xref table.
            writer.WriteObject(encryptObj, encryptDict);

            // Now copy all pages and resources
            int catalogObj = writer.AllocateObjectNumber();
            // The catalog and page-tree numbers are reserved before any copying, so objects the
            // copier allocates are numbered after them.
            int pagesObj = writer.AllocateObjectNumber();

            var copier = new PdfObjectCopier(doc, writer);
            var catalog = doc.ResolveIfRef(doc.Trailer.Get("Root")) as PdfDict;
            var pagesRef = catalog?.Get("Pages") as PdfRef;
            // The source /Pages object number is registered against pagesObj, so a copied
            // reference to the old tree points at the new one.
            if (pagesRef != null && pagesRef.ObjNum > 0)
                copier.RegisterMapping(pagesRef.ObjNum, pagesObj);

            var pageRefs = new List<PdfRef>();
            foreach (var page in doc.Pages)
            {
                var newPageRef = PdfMerger.CopyPageDict(doc, page, copier, writer, pagesObj);
                pageRefs.Add(newPageRef);
            }

            // Write catalog
            var catDict = new PdfDict();
            catDict.Set("Type", new PdfName("Catalog"));
            catDict.Set("Pages", new PdfRef(pagesObj, 0));
            // The remaining catalog entries are carried over through RemapValue. /Type and /Pages
            // are replaced by the values set above.
            if (catalog != null)
            {
                foreach (var kvp in catalog.Entries)
                {
                    if (kvp.Key == "Type" || kvp.Key == "Pages") continue;
                    catDict.Set(kvp.Key, PdfMerger.RemapValue(kvp.Value, copier));
                }
            }
            writer.WriteObject(catalogObj, catDict);

            // Write pages
            var pagesArray = new PdfArray();
            foreach (var r in pageRefs)
                pagesArray.Items.Add(r);

            var pagesDict = new PdfDict();
            pagesDict.Set("Type", new PdfName("Pages"));
            pagesDict.Set("Kids", pagesArray);
            // The new tree is flat: every copied page is a direct kid, and /Count equals the
            // number of pages copied.
            pagesDict.Set("Count", new PdfInt(pageRefs.Count));
            writer.WriteObject(pagesObj, pagesDict);

            // Build trailer extras with Encrypt
            var trailerExtras = new PdfDict();
            trailerExtras.Set("Root", new PdfRef(catalogObj, 0));
            // The /Encrypt reference in the trailer is what tells a reader to decrypt objects with
            // the dictionary written at the start.
            trailerExtras.Set("Encrypt", new PdfRef(encryptObj, 0));

            // /Info is remapped through the same copier, so it points at the copied object and not
            // at the source number.
            var infoVal = doc.Trailer.Get("Info");
            if (infoVal != null)
                trailerExtras.Set("Info", PdfMerger.RemapValue(infoVal, copier));

            // Both /ID elements hold the same 16 random bytes.
            string idHex = BytesToHex(RandomBytes(16));
            var idArr = new PdfArray();
            idArr.Items.Add(new PdfStr(idHex, isHex: true));
            idArr.Items.Add(new PdfStr(idHex, isHex: true));
            trailerExtras.Set("ID", idArr);

            // Finalize writes the classic xref table and a trailer containing the extras set here,
            // then returns the finished bytes.
            return writer.Finalize(trailerExtras);
        }
    }
}
