/*
 * Messenger request that carries no input and expects a TokenInfo reply.
 */
using Common.Models;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Tokens.Models.Messages.Internal 
{ 
    public  class GetActiveTokenRequest : RequestMessage<TokenInfo>
    {
        public GetActiveTokenRequest()
        {
        }
    }
}
