/*
 * Has the same shape as ISamplePlatformService: two read-write string properties and a
 * string-to-string method.
 */
namespace AuthenticationClient.Services
{
    public interface ISampleSharedService
    {
        string PublicSimpleProperty { get; set; }
        string PublicExtendedProperty { get; set; }
        string PublicMethod(string input);
    }
}
