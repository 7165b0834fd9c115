/*
 * Reads and writes WebAuthn authenticator data: a 32-byte relying-party ID hash, a flag byte, a
 * 4-byte signature counter, optional attested credential data and an optional CBOR extension map.
 * The byte constructor parses these in that order, using the AT and ED flag bits to decide whether
 * each optional part is present. GetEncoded writes the same layout from the properties and throws
 * InvalidDataException when a field has the wrong size or disagrees with a set flag.
 * GetBase64UrlEncoded returns that output in base64url.
 */
using Be.IO;
using PeterO.Cbor;
using System.Text.Json;

namespace Common.Models.Fido2
{
    public class AuthenticatorData
    {
        public AuthenticatorData() { }

        public AuthenticatorData(byte[] encoded)
        {
            // BeBinaryReader reads multi-byte integers big-endian, which is how the counter and
            // credential ID length are read.
            using (MemoryStream stream = new MemoryStream(encoded))
            using (BinaryReader reader = new BeBinaryReader(stream))
            {
                RpIdHash = reader.ReadBytes(32);
                // Only four bits are kept. For example, 0x45 sets AT, UV and UP and leaves ED
                // false; any other bits are dropped and are written back as zero.
                byte flags = reader.ReadByte();
                Flags = new AuthenticatorFlags()
                {
                    ED = (flags & 0x80) != 0,
                    AT = (flags & 0x40) != 0,
                    UV = (flags & 0x04) != 0,
                    UP = (flags & 0x01) != 0
                };
                // Four bytes, big-endian. The optional parts follow it, credential data first and
                // extensions second.
                SignatureCounter = reader.ReadUInt32();
                if (Flags.AT)
                {
                    CredentialData = new CredentialData()
                    {
                        Aaguid = reader.ReadBytes(16)
                    };
                    // Two-byte length prefix: bytes 00 14 mean a 20-byte credential ID follows.
                    ushort credIdLength = reader.ReadUInt16();
                    CredentialData.CredentialId = reader.ReadBytes(credIdLength);
                    // The CBOR item is read from the underlying stream at the position the reader
                    // has reached. It consumes exactly one item, so the extension map, if present,
                    // starts right after the key.
                    CBORObject cosePkCbor = CBORObject.Read(reader.BaseStream);
                    // The key is always decoded as RSA using COSE labels -1 to -8; a label that is
                    // missing, as the private ones are in a public key, leaves its member null.
                    // Labels 1 and 3 give the key type and algorithm via their string names.
                    CredentialData.PublicKey = new CoseRSAPublicKey()
                    {
                        KeyType = (CoseKeyType)Enum.Parse(typeof(CoseKeyType), cosePkCbor[CBORObject.FromObject(1)].ToString()),
                        Alg = (CoseAlgorithmIdentifier)Enum.Parse(typeof(CoseAlgorithmIdentifier), cosePkCbor[CBORObject.FromObject(3)].ToString()),
                        N = cosePkCbor[CBORObject.FromObject(-1)].ToObject<byte[]>(),
                        E = cosePkCbor[CBORObject.FromObject(-2)].ToObject<byte[]>(),
                        D = cosePkCbor[CBORObject.FromObject(-3)]?.ToObject<byte[]>(),
                        P = cosePkCbor[CBORObject.FromObject(-4)]?.ToObject<byte[]>(),
                        Q = cosePkCbor[CBORObject.FromObject(-5)]?.ToObject<byte[]>(),
                        DP = cosePkCbor[CBORObject.FromObject(-6)]?.ToObject<byte[]>(),
                        DQ = cosePkCbor[CBORObject.FromObject(-7)]?.ToObject<byte[]>(),
                        QInv = cosePkCbor[CBORObject.FromObject(-8)]?.ToObject<byte[]>()
                    };
                }
                // Each extension value is rendered as JSON text and deserialized into an
                // OobExtensionResult. A key that is not a CBOR text string makes AsString fail.
                if (Flags.ED)
                {
                    Extensions = new Dictionary<string, OobExtensionResult>();
                    CBORObject extObject = CBORObject.Read(reader.BaseStream);
                    foreach (var entry in extObject.Entries)
                    {
                        Extensions.Add(entry.Key.AsString(), JsonSerializer.Deserialize<OobExtensionResult>(entry.Value.ToJSONString()));
                    }
                }
            }
        }

        public byte[] RpIdHash { get; set; }
        public AuthenticatorFlags? Flags { get; set; }
        public uint? SignatureCounter { get; set; }
        public CredentialData? CredentialData { get; set; }
        public Dictionary<string, OobExtensionResult>? Extensions { get; set; }

        /// <summary>
        /// Writes fields in the order the byte constructor reads them. A null Flags writes a zero
        /// flag byte, and a null SignatureCounter writes a counter of 0.
        /// </summary>
        public virtual byte[] GetEncoded()
        {
            byte[]? authDataBytes = null;
            using (MemoryStream memoryStream = new MemoryStream())
            using (BinaryWriter binaryWriter = new BeBinaryWriter(memoryStream))
            {
                // The hash must be exactly 32 bytes; any other length or null throws, and nothing
                // is returned.
                if (RpIdHash != null && RpIdHash.Length == 32) binaryWriter.Write(RpIdHash);
                else throw new InvalidDataException("RpIdHash must have length 32 bytes");
                byte flags = 0x00;
                flags |= (byte)((Flags != null && Flags.ED) ? 0x80 : 0);
                flags |= (byte)((Flags != null && Flags.AT) ? 0x40 : 0);
                flags |= (byte)((Flags != null && Flags.UV) ? 0x04 : 0);
                flags |= (byte)((Flags != null && Flags.UP) ? 0x01 : 0);
                binaryWriter.Write(flags);
                binaryWriter.Write(SignatureCounter ?? 0);
                // Attested credential data needs a 16-byte Aaguid, a CredentialId and a PublicKey.
                // A missing or wrongly sized part throws InvalidDataException.
                if (CredentialData != null)
                {
                    if (Flags != null && !Flags.AT) throw new InvalidDataException("Authenticator flag AT must be set to true if CredentialData is available");
                    if (CredentialData.Aaguid != null && CredentialData.Aaguid.Length == 16)
                        binaryWriter.Write(CredentialData.Aaguid);
                    else throw new InvalidDataException("Aaguid in CredentialData must have length 16 bytes");
                    if (CredentialData.CredentialId != null)
                    {
                        // The length is written as an unsigned 16-bit big-endian value, which
                        // matches the constructor's ReadUInt16.
                        binaryWriter.Write((UInt16)CredentialData.CredentialId.Length);
                        binaryWriter.Write(CredentialData.CredentialId);
                    }
                    else throw new InvalidDataException("Missing CredentialId in CredentialData");
                    // The key supplies its own CBOR encoding, so its concrete subclass decides the
                    // map written here.
                    if (CredentialData.PublicKey != null) binaryWriter.Write(CredentialData.PublicKey.GetEncoded());
                    else throw new InvalidDataException("Missing PublicKey in CredentialData");
                }
                // Extensions go last as one CBOR map keyed by name, with each value taken from the
                // result's GetExtensionData.
                if (Extensions != null)
                {
                    if (Flags != null && !Flags.ED) throw new InvalidDataException("Authenticator flag ED must be set to true if Extensions are available");
                    CBORObject extObject = CBORObject.NewMap();
                    foreach (KeyValuePair<string, OobExtensionResult> ext in Extensions)
                    {
                        extObject.Add(ext.Key, ext.Value?.GetExtensionData());
                    }
                    binaryWriter.Write(extObject.EncodeToBytes());
                }
                authDataBytes = memoryStream.ToArray();
            }
            return authDataBytes;
        }

        /// <summary>
        /// Exceptions from GetEncoded propagate to the caller; a null result from the helper
        /// becomes an empty string.
        /// </summary>
        public string GetBase64UrlEncoded()
        {
            return Helpers.Base64Helper.Base64UrlEncode(GetEncoded()) ?? string.Empty;
        }
    }
}
