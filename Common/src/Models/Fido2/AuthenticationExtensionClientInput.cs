/*
 * Pairs an extension identifier with an untyped value of any kind.
 */
namespace Common.Models.Fido2
{
    public class AuthenticationExtensionClientInput
    {
        public string? Identifier { get; set; }
        public object? Value { get; set; }
    }
}
