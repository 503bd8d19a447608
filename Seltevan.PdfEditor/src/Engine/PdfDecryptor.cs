using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Decrypts encrypted PDFs by computing the encryption key from the user password,
    /// then decrypting all strings and stream data in the document.
    /// Supports RC4 (40/128-bit) and AES (128/256-bit) encryption per ISO 32000.
    /// </summary>
    internal class PdfDecryptor
    {
        /// <summary>
        /// The 32-byte pad appended to short passwords by the legacy schemes; the same bytes also
        /// feed the U check for R2 and R3/R4.
        /// </summary>
        private static readonly byte[] PasswordPadding = new byte[]
        {
            0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41,
            0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
            0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80,
            0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
        };

        /// <summary>
        /// Set only after a password checks out; RC4/AES-128 keys are _keyLength bytes, AES-256
        /// keys are always 32.
        /// </summary>
        private byte[] _encryptionKey;
        private int _version;
        private int _revision;
        /// <summary>
        /// Stored in bytes: Length is read in bits and divided by 8, so the default 128 becomes 16
        /// and 40 becomes 5.
        /// </summary>
        private int _keyLength; // in bytes
        private bool _encryptMetadata;
        private bool _isAes;
        // Per-stream CFM: AES applies to streams (StmF) and/or strings (StrF) independently.
        private bool _stringsAes;   // strings use AES
        /// <summary>
        /// When true, stream data is returned unchanged from DecryptBytes.
        /// </summary>
        private bool _stmIdentity;  // StmF is Identity (not encrypted)
        private bool _strIdentity;  // StrF is Identity (not encrypted)

        /// <summary>
        /// Attempts to decrypt the document. Returns true on success, false if password is wrong.
        /// </summary>
        public static bool TryDecrypt(PdfDocument doc, string password)
        {
            // An unencrypted document counts as success without touching any object.
            if (!doc.IsEncrypted)
                return true;

            var encryptRef = doc.Trailer.Get("Encrypt");
            var encryptObj = doc.ResolveIfRef(encryptRef);
            if (encryptObj is not PdfDict encryptDict)
                return false;

            var decryptor = new PdfDecryptor();
            // A null password is treated as empty, so a document whose user password is empty
            // still opens.
            if (!decryptor.Initialize(encryptDict, doc, password ?? ""))
                return false;

            decryptor.DecryptAllObjects(doc);
            // Cleared only after every object has been processed, so a failed password leaves the
            // document flagged as encrypted.
            doc.IsEncrypted = false;
            return true;
        }

        /// <summary>
        /// Gets encryption info without actually decrypting.
        /// </summary>
        public static PdfEncryptionInfo GetInfo(PdfDocument doc)
        {
            var info = new PdfEncryptionInfo { IsEncrypted = doc.IsEncrypted };
            if (!doc.IsEncrypted) return info;

            var encryptRef = doc.Trailer.Get("Encrypt");
            var encryptObj = doc.ResolveIfRef(encryptRef);
            if (encryptObj is not PdfDict d) return info;

            info.Version = (int)(d.GetInt("V") ?? 0);
            info.Revision = (int)(d.GetInt("R") ?? 0);
            // Length defaults to 40 bits for V=1 and 128 bits otherwise, matching Initialize.
            info.KeyLengthBits = (int)(d.GetInt("Length") ?? (info.Version == 1 ? 40 : 128));
            var p = d.GetInt("P");
            if (p != null) info.PermissionFlags = (int)p.Value;
            return info;
        }

        private bool Initialize(PdfDict encryptDict, PdfDocument doc, string password)
        {
            _version = (int)(encryptDict.GetInt("V") ?? 0);
            _revision = (int)(encryptDict.GetInt("R") ?? 0);
            // Integer division: a Length of 40 yields 5 bytes, 128 yields 16.
            _keyLength = (int)(encryptDict.GetInt("Length") ?? (_version == 1 ? 40 : 128)) / 8;
            _encryptMetadata = true;

            var encMeta = encryptDict.Get("EncryptMetadata") as PdfBool;
            if (encMeta != null) _encryptMetadata = encMeta.Value;

            if (_version == 5)
            {
                // AES-256 (AESV3): always AES, per ISO 32000-2
                _isAes = true;
                _stringsAes = true;
                _keyLength = 32;

                // Compute per stream-type AES flags. Identity means no encryption for that stream type.
                _stmIdentity = encryptDict.GetName("StmF") == "Identity";
                _strIdentity = encryptDict.GetName("StrF") == "Identity";
            }
            else if (_version == 4)
            {
                // AES-128 (AESV2) or RC4 via CF dictionary
                // CF maps filter name → Crypt filter dict containing CFM (cryptographic filter method)
                var cf = doc.ResolveIfRef(encryptDict.Get("CF")) as PdfDict;
                // StmF and StrF default to Identity when absent, so streams and strings stay
                // plaintext unless their filter is named.
                var stmF = encryptDict.GetName("StmF") ?? "Identity";
                var strF = encryptDict.GetName("StrF") ?? "Identity";

                _isAes = ResolveCryptFilterIsAes(doc, cf, stmF, out _stmIdentity);
                _stringsAes = ResolveCryptFilterIsAes(doc, cf, strF, out _strIdentity);

                // Raises a short Length to 16 bytes whenever either strings or streams use AES.
                if (_isAes || _stringsAes)
                {
                    // Both AESV2 and mixed AES/RC4 streams use key lengths ≥ 128-bit (16 bytes)
                    if (_keyLength < 16) _keyLength = 16;
                }
            }

            var o = GetBytesFromEntry(encryptDict, "O");
            var u = GetBytesFromEntry(encryptDict, "U");
            var p = (int)(encryptDict.GetInt("P") ?? 0);
            var fileId = GetFileId(doc);

            // V=5 with R below 5 falls through to the legacy MD5 path.
            if (_version == 5 && _revision >= 5)
            {
                // AES-256: R=5 (deprecated Acrobat extension) and R=6 (PDF 2.0 standard)
                var oe = GetBytesFromEntry(encryptDict, "OE");
                var ue = GetBytesFromEntry(encryptDict, "UE");
                return TryComputeKeyV5(password, o, u, oe, ue);
            }

            // R2–4: standard RC4/AES-128 key computation
            return TryComputeKeyLegacy(password, o, u, p, fileId);
        }

        /// <summary>
        /// Resolves whether a named crypt filter uses AES, and whether it's the Identity filter.
        /// </summary>
        private static bool ResolveCryptFilterIsAes(PdfDocument doc, PdfDict cf,
            string filterName, out bool isIdentity)
        {
            // Identity returns early, before CF is consulted, so a CF entry named Identity is
            // ignored.
            if (filterName == "Identity")
            {
                isIdentity = true;
                return false;
            }

            isIdentity = false;
            // Without a CF entry the filter name alone decides; a matching CF entry's CFM
            // overrides that guess.
            bool isAes = filterName == "AESV2" || filterName == "AESV3";
            if (cf != null)
            {
                var cfEntry = doc.ResolveIfRef(cf.Get(filterName)) as PdfDict;
                if (cfEntry != null)
                {
                    var cfm = cfEntry.GetName("CFM");
                    isAes = cfm == "AESV2" || cfm == "AESV3";
                    // CFM None is treated like Identity, so data under that filter is left
                    // untouched.
                    if (cfm == "None") isIdentity = true;
                }
            }
            return isAes;
        }

        // ---- Key computation for R=5/6 (AES-256) ----

        private bool TryComputeKeyV5(string password, byte[] o, byte[] u, byte[] oe, byte[] ue)
        {
            if (o == null || u == null || oe == null || ue == null) return false;
            // U needs 32 hash bytes plus two 8-byte salts, 48 in all; UE holds the 32-byte wrapped
            // key.
            if (u.Length < 48 || ue.Length < 32) return false;

            // Passwords are cut to 127 UTF-8 bytes before hashing.
            var pwdBytes = TruncatePassword(Encoding.UTF8.GetBytes(password), 127);

            // Validation salt: u[32:40], Key salt: u[40:48]
            var validationSalt = new byte[8];
            var keySalt = new byte[8];
            Array.Copy(u, 32, validationSalt, 0, 8);
            Array.Copy(u, 40, keySalt, 0, 8);

            // Try user password: hash(pwd + validation_salt), compare with u[0:32]
            byte[] userHash;
            if (_revision == 6)
                userHash = ComputeHashR6(pwdBytes, validationSalt);
            else
                userHash = ComputeSha256(Concat(pwdBytes, validationSalt));

            // The user password is tried first; only when it fails is the owner path checked.
            if (ArrayEquals(userHash, u, 32))
            {
                byte[] intKey;
                if (_revision == 6)
                    intKey = ComputeHashR6(pwdBytes, keySalt); // R=6: no U — no tail bytes for user password pass
                else
                    intKey = ComputeSha256(Concat(pwdBytes, keySalt));

                // UE is AES-256-CBC encrypted with zero IV, no padding
                _encryptionKey = AesDecryptCbc(intKey, new byte[16], ue, 0, 32, false);
                return _encryptionKey != null && _encryptionKey.Length == 32;
            }

            // Try owner password: hash(pwd + validation_salt + U[0:48]), compare with o[0:32]
            if (o.Length < 48 || oe.Length < 32) return false;
            var ownerValidationSalt = new byte[8];
            var ownerKeySalt = new byte[8];
            Array.Copy(o, 32, ownerValidationSalt, 0, 8);
            Array.Copy(o, 40, ownerKeySalt, 0, 8);

            // The owner hash also mixes in the first 48 bytes of U, so changing U invalidates the
            // owner check.
            byte[] ownerHash;
            if (_revision == 6)
                ownerHash = ComputeHashR6(pwdBytes, ownerValidationSalt, u);
            else
                ownerHash = ComputeSha256(Concat(pwdBytes, ownerValidationSalt, SubArray(u, 0, 48)));

            if (ArrayEquals(ownerHash, o, 32))
            {
                byte[] intKey;
                if (_revision == 6)
                    intKey = ComputeHashR6(pwdBytes, ownerKeySalt, u);
                else
                    intKey = ComputeSha256(Concat(pwdBytes, ownerKeySalt, SubArray(u, 0, 48)));

                _encryptionKey = AesDecryptCbc(intKey, new byte[16], oe, 0, 32, false);
                return _encryptionKey != null && _encryptionKey.Length == 32;
            }

            return false;
        }

        // ---- Key computation for R=2/3/4 (RC4 / AES-128) ----

        private bool TryComputeKeyLegacy(string password, byte[] o, byte[] u, int permissions, byte[] fileId)
        {
            if (o == null || u == null || fileId == null) return false;

            // The key is taken from a 16-byte MD5 hash, so it must be 1 to 16 bytes long
            if (_keyLength < 1 || _keyLength > 16) return false;

            // Try as user password first
            if (TryUserPasswordLegacy(password, o, u, permissions, fileId))
                return true;

            // If failed, might be owner password — derive the user password from O
            var derivedUserPwd = DeriveUserPasswordFromOwner(password, o);
            if (derivedUserPwd != null)
            {
                // Latin-1 maps each byte to one char and back, so the recovered 32 bytes reach
                // TryUserPasswordLegacy unchanged.
                var pwdStr = Encoding.GetEncoding("iso-8859-1").GetString(derivedUserPwd);
                if (TryUserPasswordLegacy(pwdStr, o, u, permissions, fileId))
                    return true;
            }

            return false;
        }

        private bool TryUserPasswordLegacy(string password, byte[] o, byte[] u,
            int permissions, byte[] fileId)
        {
            // Algorithm 2: compute encryption key
            var padded = PadPassword(Encoding.GetEncoding("iso-8859-1").GetBytes(password));

            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                md5.TransformBlock(padded, 0, padded.Length, null, 0);
                md5.TransformBlock(o, 0, o.Length, null, 0);

                // Permissions as 4-byte LE
                var permBytes = BitConverter.GetBytes(permissions);
                // The P value must be hashed little-endian whatever the platform's byte order.
                if (!BitConverter.IsLittleEndian) Array.Reverse(permBytes);
                md5.TransformBlock(permBytes, 0, 4, null, 0);

                md5.TransformBlock(fileId, 0, fileId.Length, null, 0);

                // R=4 with EncryptMetadata=false: append 0xFFFFFFFF
                if (_revision >= 4 && !_encryptMetadata)
                {
                    var extra = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
                    md5.TransformBlock(extra, 0, 4, null, 0);
                }

                md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                var hash = md5.Hash;

                // R3/R4: iterate MD5 50 times on the first Length bytes
                if (_revision >= 3)
                {
                    // Each round rehashes only the first _keyLength bytes of the previous digest,
                    // not all 16.
                    for (int i = 0; i < 50; i++)
                    {
                        hash = System.Security.Cryptography.MD5.Create()
                            .ComputeHash(hash, 0, _keyLength);
                    }
                }

                _encryptionKey = new byte[_keyLength];
                Array.Copy(hash, _encryptionKey, _keyLength);
            }

            // Validate: encrypt the padding string with the key, compare with U
            if (_revision == 2)
            {
                // R2 compares all 32 bytes of U against the encrypted padding.
                var result = Rc4Encrypt(_encryptionKey, PasswordPadding);
                return ArrayEquals(result, u, 32);
            }
            else
            {
                // R3/R4: MD5 of padding + fileId, then 20 rounds of RC4
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    md5.TransformBlock(PadPassword(Array.Empty<byte>()), 0, 32, null, 0);
                    md5.TransformFinalBlock(fileId, 0, fileId.Length);
                    var hash = md5.Hash;

                    var result = Rc4Encrypt(_encryptionKey, hash);
                    if (_revision >= 3)
                    {
                        // Rounds 1 to 19 XOR every key byte with the round number, so with the
                        // initial pass there are 20 RC4 passes in total.
                        for (int i = 1; i <= 19; i++)
                        {
                            var key = new byte[_keyLength];
                            for (int j = 0; j < _keyLength; j++)
                                key[j] = (byte)(_encryptionKey[j] ^ i);
                            result = Rc4Encrypt(key, result);
                        }
                    }
                    // Only 16 bytes are compared; the rest of U is not checked in R3/R4.
                    return ArrayEquals(result, u, 16);
                }
            }
        }

        /// <summary>
        /// Recovers the user password from the owner password by reversing algorithm 3.
        /// </summary>
        private byte[] DeriveUserPasswordFromOwner(string ownerPassword, byte[] o)
        {
            if (o == null || o.Length < 32) return null;

            var paddedOwner = PadPassword(Encoding.GetEncoding("iso-8859-1").GetBytes(ownerPassword));
            var md5 = System.Security.Cryptography.MD5.Create();
            var hash = md5.ComputeHash(paddedOwner);

            if (_revision >= 3)
            {
                for (int i = 0; i < 50; i++)
                    hash = System.Security.Cryptography.MD5.Create().ComputeHash(hash, 0, _keyLength);
            }

            var key = new byte[_keyLength];
            Array.Copy(hash, key, _keyLength);

            var encrypted = new byte[32];
            Array.Copy(o, encrypted, 32);

            if (_revision == 2)
            {
                encrypted = Rc4Encrypt(key, encrypted);
            }
            else
            {
                // Runs the rounds 19 down to 0, the reverse of the key-XOR order used when O was
                // built, to undo it.
                for (int i = 19; i >= 0; i--)
                {
                    var iterKey = new byte[_keyLength];
                    for (int j = 0; j < _keyLength; j++)
                        iterKey[j] = (byte)(key[j] ^ i);
                    encrypted = Rc4Encrypt(iterKey, encrypted);
                }
            }

            return encrypted;
        }

        // ---- Decryption of all objects ----

        private void DecryptAllObjects(PdfDocument doc)
        {
            // Resolve the Encrypt dict's object number so we can skip decrypting the
            // encrypt dictionary itself (it must remain unencrypted to read the key).
            int encryptObjNum = doc.Trailer.Get("Encrypt") is PdfRef encRef
                ? encRef.ObjNum : -1;

            // When EncryptMetadata is false, the XMP Metadata stream was stored in plaintext.
            int metadataObjNum = -1;
            if (!_encryptMetadata)
            {
                var catalog = doc.GetCatalogDict();
                if (catalog != null && catalog.Get("Metadata") is PdfRef metaRef)
                    metadataObjNum = metaRef.ObjNum;
            }

            // Iterate over all xref entries.
            foreach (var kvp in doc.XrefTable)
            {
                var entry = kvp.Value;
                // Object 0 heads the free list and is never a real object.
                if (!entry.InUse || kvp.Key == 0) continue;
                // Skip objects inside object streams — they're already decrypted as part of the stream
                if (entry.ContainerObjNum > 0) continue;

                int objNum = kvp.Key;
                int genNum = entry.GenNum;

                // Skip the Encrypt dictionary — it must remain in plaintext so that
                // decryptors can read V/R/O/U/CF etc. without already having the key.
                if (objNum == encryptObjNum) continue;

                PdfObj obj;
                try
                {
                    obj = doc.ResolveObject(new PdfRef(objNum, genNum));
                }
                catch { continue; }

                if (obj == null) continue;

                // For stream objects, decrypt the raw stream bytes first.
                if (obj is PdfStream stm)
                {
                    // Only when EncryptMetadata is false: matches the catalog's Metadata object or
                    // any XML Metadata stream.
                    bool isMeta = _encryptMetadata ? false
                        : objNum == metadataObjNum
                        || (stm.Dict.GetName("Type") == "Metadata" && stm.Dict.GetName("Subtype") == "XML");

                    if (!isMeta)
                    {
                        try
                        {
                            var decrypted = DecryptBytes(stm.RawData, objNum, genNum);
                            stm.RawData = decrypted;
                        }
                        catch { }
                    }
                }

                // Decrypt all direct PdfStr values in this object in-place.
                // This covers strings in arrays, nested dicts, etc.
                DecryptStringsInObject(obj, objNum, genNum);
            }

            // Resolve the objects that live inside object streams, now that the
            // containing streams have been decrypted.
            foreach (var kvp in doc.XrefTable)
            {
                var entry = kvp.Value;
                if (!entry.InUse || kvp.Key == 0) continue;
                if (entry.ContainerObjNum == 0) continue; // only entries inside object streams
                int objNum = kvp.Key;
                int genNum = entry.GenNum;
                if (objNum == encryptObjNum) continue;
                // Resolving now makes the object streams' members parse from the decrypted bytes;
                // failures are ignored.
                try { doc.ResolveObject(new PdfRef(objNum, genNum)); }
                catch { }
            }
        }

        /// <summary>
        /// In-place decrypt all PdfStr values inside a PDF object (dict, array, stream dict).
        /// After calling this, all string values in the object are plaintext.
        /// For signature dicts (/Type /Sig), the /Contents field is skipped — it holds
        /// the PKCS#7 signature.
        /// </summary>
        private void DecryptStringsInObject(PdfObj obj, int objNum, int genNum)
        {
            if (obj is PdfDict dict)
            {
                // A dict with both ByteRange and Contents counts as a signature even without Type
                // Sig.
                bool isSigDict = dict.GetName("Type") == "Sig" ||
                                 (dict.Get("ByteRange") != null && dict.Get("Contents") != null);
                // Entries are copied first because dict.Set modifies the dictionary during the
                // loop.
                var entries = new List<KeyValuePair<string, PdfObj>>(dict.Entries);
                foreach (var kvp in entries)
                {
                    if (kvp.Value is PdfStr str)
                    {
                        // Signature Contents is left as stored; every other string in the dict is
                        // decrypted.
                        if (!(isSigDict && kvp.Key == "Contents"))
                            dict.Set(kvp.Key, DecryptString(str, objNum, genNum));
                    }
                    else
                        DecryptStringsInObject(kvp.Value, objNum, genNum);
                }
            }
            else if (obj is PdfArray arr)
            {
                for (int i = 0; i < arr.Items.Count; i++)
                {
                    if (arr.Items[i] is PdfStr str)
                        arr.Items[i] = DecryptString(str, objNum, genNum);
                    else
                        DecryptStringsInObject(arr.Items[i], objNum, genNum);
                }
            }
            else if (obj is PdfStream s)
            {
                DecryptStringsInObject(s.Dict, objNum, genNum);
            }
        }

        private PdfStr DecryptString(PdfStr str, int objNum, int genNum)
        {
            var raw = str.GetBytes();
            var decrypted = DecryptBytes(raw, objNum, genNum, isString: true);
            // Re-encode the decrypted bytes as a latin-1 PdfStr.
            var sb = new System.Text.StringBuilder(decrypted.Length);
            // One char per byte keeps every decrypted byte value 0-255 intact.
            foreach (byte b in decrypted) sb.Append((char)b);
            return new PdfStr(sb.ToString(), false);
        }

        private byte[] DecryptBytes(byte[] data, int objNum, int genNum, bool isString = false)
        {
            // Null and empty input are returned as is.
            if (data == null || data.Length == 0) return data;

            // Check per-stream-type Identity flags: if StmF/StrF is "Identity", skip decryption.
            if (isString ? _strIdentity : _stmIdentity)
                return data;

            // V5 uses the document key directly for every object.
            if (_version == 5)
            {
                // AES-256 unified key: no per-object key derivation
                return AesDecryptCbc(_encryptionKey, data);
            }

            // Determine whether this specific object uses AES or RC4
            bool useAes = isString ? _stringsAes : _isAes;
            var objKey = ComputeObjectKey(objNum, genNum, useAes);

            if (useAes)
                return AesDecryptCbc(objKey, data);
            else
                return Rc4Encrypt(objKey, data);
        }

        private byte[] ComputeObjectKey(int objNum, int genNum, bool isAes)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // Build a combined byte array: key + objNum[3bytes] + genNum[2bytes] (+ "sAlT" if AES)
                int extra = isAes ? 4 : 0;
                var combined = new byte[_encryptionKey.Length + 5 + extra];
                Array.Copy(_encryptionKey, combined, _encryptionKey.Length);
                int pos = _encryptionKey.Length;
                combined[pos++] = (byte)(objNum & 0xFF);
                combined[pos++] = (byte)((objNum >> 8) & 0xFF);
                // Only the low 3 bytes of the object number and 2 of the generation are used; e.g.
                // object 0x012345 contributes 45 23 01.
                combined[pos++] = (byte)((objNum >> 16) & 0xFF);
                combined[pos++] = (byte)(genNum & 0xFF);
                combined[pos++] = (byte)((genNum >> 8) & 0xFF);
                if (isAes)
                {
                    combined[pos++] = 0x73; // 's'
                    combined[pos++] = 0x41; // 'A'
                    combined[pos++] = 0x6C; // 'l'
                    combined[pos]   = 0x54; // 'T'
                }

                var hash = md5.ComputeHash(combined, 0, combined.Length);
                // Key is Length+5 bytes capped at 16: a 5-byte key gives 10, a 16-byte key gives
                // 16.
                int keyLen = Math.Min(_keyLength + 5, 16);
                var result = new byte[keyLen];
                Array.Copy(hash, result, keyLen);
                return result;
            }
        }

        // ---- Crypto helpers ----

        private static byte[] AesDecryptCbc(byte[] key, byte[] data)
        {
            // Leading 16 bytes are the IV, remainder is ciphertext
            if (data.Length < 16) return data;
            var iv = new byte[16];
            Array.Copy(data, 0, iv, 0, 16);
            // A single IV block with no ciphertext yields an empty result.
            return AesDecryptCbc(key, iv, data, 16, data.Length - 16);
        }

        private static byte[] AesDecryptCbc(byte[] key, byte[] iv, byte[] data, int offset, int length, bool removePadding = true)
        {
            if (length <= 0) return Array.Empty<byte>();
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    // Encrypted PDF data (non-signature) always uses PKCS7-padded AES-CBC.
                    // Manual removePadding is used for keys that have no padding (UE/OE in R=6).
                    aes.Padding = PaddingMode.None;
                    using (var dec = aes.CreateDecryptor())
                    {
                        // Trailing bytes that do not fill a 16-byte block are dropped before
                        // decrypting.
                        int effectiveLength = (length / 16) * 16;
                        if (effectiveLength == 0) return Array.Empty<byte>();
                        var raw = dec.TransformFinalBlock(data, offset, effectiveLength);
                        return removePadding ? RemovePkcs7Padding(raw) : raw;
                    }
                }
            }
            catch
            {
                // If AES decryption fails, return empty rather than propagating a CryptographicException.
                return Array.Empty<byte>();
            }
        }

        // Strip PKCS#7 padding from decrypted data
        private static byte[] RemovePkcs7Padding(byte[] data)
        {
            if (data.Length == 0) return data;
            int padLen = data[data.Length - 1];
            // Invalid padding leaves the data as decrypted instead of failing.
            if (padLen < 1 || padLen > 16 || padLen > data.Length) return data;
            // Validate all padding bytes are consistent
            for (int i = data.Length - padLen; i < data.Length; i++)
                if (data[i] != padLen) return data;
            var result = new byte[data.Length - padLen];
            Array.Copy(data, result, result.Length);
            return result;
        }

        private static byte[] Rc4Encrypt(byte[] key, byte[] data)
        {
            // RC4 stream cipher
            var s = new byte[256];
            for (int i = 0; i < 256; i++) s[i] = (byte)i;

            int j = 0;
            for (int i = 0; i < 256; i++)
            {
                // Key scheduling; the key must be non-empty or the modulo throws.
                j = (j + s[i] + key[i % key.Length]) & 0xFF;
                var tmp = s[i]; s[i] = s[j]; s[j] = tmp;
            }

            var result = new byte[data.Length];
            int a = 0, b = 0;
            for (int i = 0; i < data.Length; i++)
            {
                a = (a + 1) & 0xFF;
                b = (b + s[a]) & 0xFF;
                var tmp = s[a]; s[a] = s[b]; s[b] = tmp;
                result[i] = (byte)(data[i] ^ s[(s[a] + s[b]) & 0xFF]);
            }
            return result;
        }

        private static byte[] PadPassword(byte[] password)
        {
            var result = new byte[32];
            // Passwords longer than 32 bytes are cut; e.g. 5 bytes take the first 27 pad bytes.
            int len = Math.Min(password.Length, 32);
            Array.Copy(password, result, len);
            Array.Copy(PasswordPadding, 0, result, len, 32 - len);
            return result;
        }

        private static byte[] TruncatePassword(byte[] password, int maxLen)
        {
            if (password.Length <= maxLen) return password;
            var result = new byte[maxLen];
            Array.Copy(password, result, maxLen);
            return result;
        }

        private static byte[] GetBytesFromEntry(PdfDict dict, string key)
        {
            var val = dict.Get(key);
            if (val is PdfStr str)
                return str.GetBytes();
            return null;
        }

        private byte[] GetFileId(PdfDocument doc)
        {
            var idArray = doc.Trailer.Get("ID") as PdfArray;
            if (idArray != null && idArray.Items.Count > 0 && idArray.Items[0] is PdfStr firstId)
                return firstId.GetBytes();
            // A missing ID gives an empty array, so the key is computed without it rather than
            // failing.
            return Array.Empty<byte>();
        }

        // ---- SHA-256 key computation ----

        private static byte[] ComputeSha256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        /// <summary>
        /// PDF 2.0 (revision 6) hash algorithm per ISO 32000-2 Algorithm 2.B.
        /// If userKey is provided (48 bytes: U[0:48]), it is appended to K in each round.
        /// </summary>
        private static byte[] ComputeHashR6(byte[] password, byte[] salt, byte[] userKey = null)
        {
            // K = SHA-256(password + salt + userKey[0:48]) — userKey included when present
            var kInput = Concat(password, salt);
            if (userKey != null)
                kInput = Concat(kInput, SubArray(userKey, 0, Math.Min(48, userKey.Length)));
            var K = SHA256.Create().ComputeHash(kInput);
            var aesKey = SubArray(K, 0, 16);
            var aesIV = SubArray(K, 16, 16);

            int round = 0;
            byte[] lastE = null;
            // ISO spec: after each round, check if the last byte of E <= round-32.
            // Stop when both round >= 64 AND that condition holds.
            do
            {
                // K1 = password + K + userKey (per PDF 2.0 spec: userKey appended when available)
                var k1Input = Concat(password, K);
                if (userKey != null)
                    k1Input = Concat(k1Input, SubArray(userKey, 0, Math.Min(48, userKey.Length)));
                // K1 is the input repeated 64 times; e.g. a 10-byte password with 32-byte K is
                // 42*64 = 2688 bytes.
                var k1 = new byte[k1Input.Length * 64];
                for (int i = 0; i < 64; i++)
                    Array.Copy(k1Input, 0, k1, i * k1Input.Length, k1Input.Length);

                // AES-128-CBC encrypt K1 with first 16 bytes of K as key, next 16 as IV
                byte[] E;
                try
                {
                    using (var aes = Aes.Create())
                    {
                        aes.Key = aesKey;
                        aes.IV = aesIV;
                        aes.Mode = CipherMode.CBC;
                        aes.Padding = PaddingMode.None;
                        // Zero-pad K1 up to a multiple of the block size if needed
                        int paddedLen = ((k1.Length + 15) / 16) * 16;
                        if (paddedLen > k1.Length)
                        {
                            var padded = new byte[paddedLen];
                            Array.Copy(k1, padded, k1.Length);
                            k1 = padded;
                        }
                        using (var enc = aes.CreateEncryptor())
                        {
                            E = enc.TransformFinalBlock(k1, 0, k1.Length);
                        }
                    }
                }
                catch
                {
                    break;
                }

                // Sum of first 16 bytes of E as unsigned integers mod 3.
                // Byte values are 0-255, so 16 * 255 = 4080 — use int or long (never byte).
                long eSum = 0;
                // The 16 first bytes sum to at most 4080, so the long cannot overflow.
                for (int i = 0; i < 16 && i < E.Length; i++)
                    eSum += E[i];
                int mod = (int)(eSum % 3);

                HashAlgorithm hashAlg;
                if (mod == 0)
                    hashAlg = SHA256.Create();
                else if (mod == 1)
                    hashAlg = SHA384.Create();
                else
                    hashAlg = SHA512.Create();

                // K becomes 32, 48 or 64 bytes depending on the chosen hash; only the first 32 are
                // returned.
                K = hashAlg.ComputeHash(E);
                hashAlg.Dispose();

                // Update AES key and IV for next round (first 16 bytes / next 16 bytes of K)
                aesKey = SubArray(K, 0, 16);
                aesIV = SubArray(K, 16, 16);
                lastE = E;

                round++;
                // Stop when round >= 64 AND last byte of E <= round - 32 (ISO 32000-2 Algorithm 2.B).
                // Crucially, always execute at least one round.
            } while (round < 64 || (lastE.Length == 0 || lastE[lastE.Length - 1] > round - 32));

            return SubArray(K, 0, 32);
        }

        // ---- Array helpers ----

        private static byte[] Concat(params byte[][] arrays)
        {
            int len = 0;
            foreach (var a in arrays) len += a.Length;
            var result = new byte[len];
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
            // Length is clamped to what remains, so a short source yields a short or empty array
            // instead of throwing.
            length = Math.Min(length, data.Length - offset);
            if (length <= 0) return Array.Empty<byte>();
            var result = new byte[length];
            Array.Copy(data, offset, result, 0, length);
            return result;
        }

        private static bool ArrayEquals(byte[] a, byte[] b, int length)
        {
            if (a == null || b == null) return false;
            // Arrays shorter than the compared length are treated as unequal.
            if (a.Length < length || b.Length < length) return false;
            for (int i = 0; i < length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }
    }
}
