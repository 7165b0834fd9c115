namespace Common.Helpers;

/// <summary>
/// Base64 and base64url conversions. Null input gives null output, so callers can chain with ??.
/// </summary>
public static class Base64Helper
{
    public static string? Base64Encode(byte[]? data)
    {
        return data == null ? null : Convert.ToBase64String(data);
    }

    public static byte[]? Base64Decode(string? base64)
    {
        return base64 == null ? null : Convert.FromBase64String(base64);
    }

    public static string? Base64UrlEncode(byte[]? data)
    {
        return data == null ? null : System.Buffers.Text.Base64Url.EncodeToString(data);
    }

    public static byte[]? Base64UrlDecode(string? base64Url)
    {
        return base64Url == null ? null : System.Buffers.Text.Base64Url.DecodeFromChars(base64Url);
    }

    /// <summary>
    /// Converts each standard base64 string to base64url, keeping the order.
    /// </summary>
    public static List<string> Base64UrlFromBase64Encode(List<string> base64Values)
    {
        return base64Values.Select(value => Base64UrlEncode(Convert.FromBase64String(value))!).ToList();
    }
}
