/*
 * Declares two read-write string properties and a method that maps one string to another.
 */
namespace AuthenticationClient.Services
{
    public interface ISamplePlatformService
    {
        string PublicSimpleProperty { get; set; }
        string PublicExtendedProperty { get; set; }
        string PublicMethod(string input);
    }
}
