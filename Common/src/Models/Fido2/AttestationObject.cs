/*
 * Converts a FIDO2 attestation object between CBOR bytes and properties. The byte constructor
 * decodes one CBOR item, so trailing bytes are ignored, and copies its format, statement fields
 * and authenticator data. GetEncoded writes them back as a CBOR map keyed fmt, attStmt (alg, sig,
 * x5c) and authData.
 */
using PeterO.Cbor;

namespace Common.Models.Fido2
{
    public class AttestationObject
    {
        public AttestationObject() { }

        public AttestationObject(byte[] encoded)
        {
            using (MemoryStream stream = new MemoryStream(encoded))
            {
                AttestationObject attObject = CBORObject.Read(stream).ToObject<AttestationObject>();
                Fmt = attObject.Fmt;
                // A new statement is built even when the decoded one is absent, so AttStmt is
                // never null here; its fields are then null.
                AttStmt = new AttestationStatement()
                {
                    Alg = attObject.AttStmt?.Alg,
                    Sig = attObject.AttStmt?.Sig,
                    X5c = attObject.AttStmt?.X5c
                };
                AuthData = attObject.AuthData;
            }
        }

        public string Fmt { get; set; }
        public AttestationStatement? AttStmt { get; set; }
        public byte[] AuthData { get; set; }

        public byte[] GetEncoded()
        {
            return CBORObject.NewMap()
                .Add("fmt", Fmt)
                .Add("attStmt", CBORObject.NewMap()
                    .Add("alg", AttStmt?.Alg)
                    .Add("sig", AttStmt?.Sig)
                    .Add("x5c", AttStmt?.X5c))
                .Add("authData", AuthData)
                .EncodeToBytes();
        }
    }
}
