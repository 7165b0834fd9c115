namespace AuthenticationClient.Helpers;

/// <summary>
/// The shared half of the sample helper pair (see ISampleSharedHelper).
/// </summary>
public class SampleSharedHelper : ISampleSharedHelper
{
    public static string PublicStaticHelperMethod(string input)
    {
        return $"shared:{input}";
    }

    public string PublicHelperMethod(string input)
    {
        return PublicStaticHelperMethod(input);
    }
}
