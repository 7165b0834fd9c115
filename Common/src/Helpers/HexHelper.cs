namespace Common.Helpers;

/// <summary>
/// Hex conversions; strings are written in upper case and compared without regard to case.
/// </summary>
public static class HexHelper
{
    public static string ToHexString(byte[] data)
    {
        return Convert.ToHexString(data);
    }

    public static byte[] FromHexString(string hex)
    {
        return Convert.FromHexString(hex);
    }

    /// <summary>
    /// True when both hex strings name the same bytes; a null on either side never matches.
    /// </summary>
    public static bool AreEqual(string? hex, string? otherHex)
    {
        return hex != null && otherHex != null && string.Equals(hex, otherHex, StringComparison.OrdinalIgnoreCase);
    }
}
