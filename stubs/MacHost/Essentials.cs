// Stand-in for the Mac's side of MAUI Essentials: small implementations set through Essentials'
// own SetCurrent/SetDefault. Preferences and secure storage are kept in JSON files in the folder
// MACHOST_DATA names (by default ~/.local/share/AuthenticationClient).
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace MacHost;

public static class Essentials
{
    public static string DataFolder => Environment.GetEnvironmentVariable("MACHOST_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AuthenticationClient");

    /// <summary>Every address the Browser was asked to open, in order.</summary>
    public static List<Uri> OpenedInBrowser { get; } = new();

    /// <summary>What Connectivity reports; by default whether a non-loopback interface is up.</summary>
    public static NetworkAccess NetworkAccess { get; set; } = NetworkInterface.GetAllNetworkInterfaces()
        .Any(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback) ? NetworkAccess.Internet : NetworkAccess.Local;

    /// <summary>Sets up Essentials for the app whose assembly is given.</summary>
    public static void Install(Assembly appAssembly)
    {
        Set(typeof(DeviceInfo), "SetCurrent", new Device());
        Set(typeof(AppInfo), "SetCurrent", new App(appAssembly.GetName()));
        Set(typeof(Preferences), "SetDefault", new FilePreferences());
        Set(typeof(SecureStorage), "SetDefault", new FileSecureStorage());
        Set(typeof(Connectivity), "SetCurrent", new HostConnectivity());
        Set(typeof(Browser), "SetDefault", new HostBrowser());
    }

    private static void Set(Type type, string method, object implementation) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, [implementation.GetType().GetInterfaces()[0]])!.Invoke(null, [implementation]);

    /// <summary>
    /// Every value except Name is fixed here, whereas MAUI's DeviceInfo reads the model,
    /// manufacturer and OS version from the running device.
    /// </summary>
    private class Device : IDeviceInfo
    {
        public string Model => "Mac";
        public string Manufacturer => "Apple";
        public string Name => Environment.MachineName;
        public string VersionString => "15.0";
        public Version Version => new(15, 0);
        public DevicePlatform Platform => DevicePlatform.MacCatalyst;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    /// <summary>
    /// RequestedTheme is always Light and ShowSettingsUI does nothing, whereas MAUI's AppInfo
    /// follows the system theme and opens the app's settings.
    /// </summary>
    private class App(AssemblyName Entry) : IAppInfo
    {
        public string PackageName => Entry.Name!;
        public string Name => Entry.Name!;
        public string VersionString => Entry.Version!.ToString(3);
        public Version Version => Entry.Version!;
        public string BuildString => Entry.Version!.Build.ToString();
        public void ShowSettingsUI() { }
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    /// <summary>A string map kept in one JSON file.</summary>
    private class JsonFile(string name)
    {
        private readonly string path = Path.Combine(DataFolder, name);

        public Dictionary<string, string> Read() => File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))! : new();

        public void Write(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }
    }

    private class FilePreferences : IPreferences
    {
        private readonly JsonFile file = new("preferences.json");
        private readonly object gate = new();

        private static string Key(string key, string? sharedName) => sharedName == null ? key : sharedName + "/" + key;

        public bool ContainsKey(string key, string? sharedName = null) { lock (gate) return file.Read().ContainsKey(Key(key, sharedName)); }

        public void Remove(string key, string? sharedName = null) { lock (gate) { var values = file.Read(); values.Remove(Key(key, sharedName)); file.Write(values); } }

        public void Clear(string? sharedName = null)
        {
            lock (gate)
            {
                var values = file.Read();
                foreach (var key in values.Keys.Where(k => sharedName == null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList()) values.Remove(key);
                file.Write(values);
            }
        }

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            lock (gate)
            {
                var values = file.Read();
                if (value == null) values.Remove(Key(key, sharedName));
                else values[Key(key, sharedName)] = JsonSerializer.Serialize(value);
                file.Write(values);
            }
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (gate) return file.Read().TryGetValue(Key(key, sharedName), out var json) ? JsonSerializer.Deserialize<T>(json)! : defaultValue;
        }
    }

    /// <summary>
    /// Values are kept as plain JSON text in a file, whereas MAUI's SecureStorage on Apple
    /// platforms keeps them in the keychain.
    /// </summary>
    private class FileSecureStorage : ISecureStorage
    {
        private readonly JsonFile file = new("securestorage.json");
        private readonly object gate = new();

        public Task<string?> GetAsync(string key) { lock (gate) return Task.FromResult(file.Read().TryGetValue(key, out var value) ? value : null); }

        public Task SetAsync(string key, string value) { lock (gate) { var values = file.Read(); values[key] = value; file.Write(values); } return Task.CompletedTask; }

        public bool Remove(string key) { lock (gate) { var values = file.Read(); var removed = values.Remove(key); file.Write(values); return removed; } }

        public void RemoveAll() { lock (gate) file.Write(new()); }
    }

    private class HostConnectivity : IConnectivity
    {
        public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
        public NetworkAccess NetworkAccess => Essentials.NetworkAccess;
        /// <summary>
        /// Handlers are dropped here, so ConnectivityChanged is never raised, whereas MAUI raises
        /// it when network access or profiles change.
        /// </summary>
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }

    /// <summary>Prints the address it is asked to open, as no browser exists here.</summary>
    private class HostBrowser : IBrowser
    {
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
        {
            OpenedInBrowser.Add(uri);
            Console.WriteLine($"[browser] opens {uri}");
            return Task.FromResult(true);
        }
    }
}
