/*
 * Messenger request that carries a TokenId string and expects a TokenInfo reply.
 */
using Common.Models;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Tokens.Models.Messages.Internal
{
    public class GetTokenRequest : RequestMessage<TokenInfo>
    {
        public string TokenId { get; set; } // Unique serialnumber of a PKCS#11 token/smartcard

        public GetTokenRequest()
        {
        }
    }

   
}
