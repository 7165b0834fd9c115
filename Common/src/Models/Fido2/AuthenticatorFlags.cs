/*
 * The four flag bits AuthenticatorData keeps: user present, user verified, attested credential
 * data, extension data.
 */
using System.Text.Json.Serialization;

namespace Common.Models.Fido2
{
    public class AuthenticatorFlags
    {
        public bool UP { get; set; }
        public bool UV { get; set; }
        public bool AT { get; set; }
        public bool ED { get; set; }
    }
}
