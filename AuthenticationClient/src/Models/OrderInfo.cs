using System.Security.Cryptography.X509Certificates;
using Common.Models.Fido2;
using Common.Services;
using Tokens.Implementations;

namespace AuthenticationClient.Models
{
    /// <summary>
    /// Contains all the information about an authentication order. 
    /// Authentication order is composed of multiple (local and remote) steps.
    /// </summary>
    public class OrderInfo
    {
        public IToken Token { get; set; }
        public IAuthenticationService AuthenticationService { get; set; }
        public X509Certificate2 Certificate { get; set; }
        public string AutoStartToken { get; set; }
        public PublicKeyCredentialRequestOptions RequestOptions { get; set; }
    }
}
