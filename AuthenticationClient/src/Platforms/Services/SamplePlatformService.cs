using AuthenticationClient.Services;

namespace AuthenticationClient.Platforms.Services;

/// <summary>
/// The Mac Catalyst side of the sample service pair (see ISamplePlatformService).
/// </summary>
public class SamplePlatformService : ISamplePlatformService
{
    private const string ServicePrefixConstant = "MacCatalyst ";

    public string PublicSimpleProperty { get; set; } = string.Empty;

    private string publicExtendedProperty = string.Empty;
    public string PublicExtendedProperty
    {
        get => publicExtendedProperty;
        set => publicExtendedProperty = ServicePrefixConstant + value;
    }

    public string PublicMethod(string input)
    {
        return $"platform:{input}";
    }
}
