/*
 * Runs an input string through a shared helper and through the platform's ISamplePlatformService,
 * which DependencyService resolves on every call, and returns both results in one comparison
 * question. It also exposes two string properties, one of which prefixes every assigned value.
 */
using AuthenticationClient.Helpers;

namespace AuthenticationClient.Services;

public class SampleSharedService : ISampleSharedService
{
    private const string ServiceConstant = "Constant";
    private const string ServicePrefixConstant = "A ";
    public string? PublicSimpleProperty { get; set; }

    private string publicExtendedProperty = ServiceConstant;
    public string PublicExtendedProperty
    {
        get => publicExtendedProperty;
        // Only assigned values get the prefix, so setting "x" stores "A x" while the initial value
        // stays "Constant".
        set => publicExtendedProperty = ServicePrefixConstant + value;
    }

    public SampleSharedService()
    {
    }

    public string PublicMethod(string input)
    {
        var resultOne = InternalServiceMethod(input);
        var resultTwo = DependencyService.Get<ISamplePlatformService>().PublicMethod(input);

        return $"Is {resultOne} the same as {resultTwo}?";
    }

    private string InternalServiceMethod(string input)
    {
        return SampleSharedHelper.PublicStaticHelperMethod(input);
    }
}
