namespace Tokens.Models.Exceptions;

/// <summary>
/// Raised by the token layer; other failures are wrapped in it so callers need catch only this.
/// </summary>
public class TokenException : Exception
{
    public TokenException(string message) : base(message)
    {
    }

    public TokenException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
