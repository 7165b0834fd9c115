namespace AuthenticationClient.Helpers;

/// <summary>
/// The named values handed to a page through Shell navigation; each page reads them by the names
/// its constants give.
/// </summary>
public class NavigationParameters
{
    private readonly Dictionary<string, object> parameters = new();

    public NavigationParameters(string name, object value)
    {
        AddParameter(name, value);
    }

    public void AddParameter(string name, object value)
    {
        parameters[name] = value;
    }

    public Dictionary<string, object> GetParameters()
    {
        return parameters;
    }
}
