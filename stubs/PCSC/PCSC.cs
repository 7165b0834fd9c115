// Stand-in for pcsc-sharp (namespace PCSC), which no registry here serves: the members TokenManager
// calls, doing the real work through pcsc-lite (libpcsclite.so.1) against a running pcscd.
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC;

public enum SCardScope { User = 0, Terminal = 1, System = 2 }

public enum SCardShareMode { Exclusive = 1, Shared = 2, Direct = 3 }

/// <summary>
/// Only T0, T1 and their combination are defined here, fewer protocols than pcsc-sharp's enum
/// offers.
/// </summary>
[Flags]
public enum SCardProtocol { Unset = 0, T0 = 1, T1 = 2, Any = T0 | T1 }

/// <summary>
/// Only the ATR attribute is defined, unlike pcsc-sharp, whose enum lists many reader attributes.
/// </summary>
public enum SCardAttribute { AtrString = 0x00090303 }

public class PCSCException(int errorCode, string function) : Exception($"{function} failed: 0x{errorCode:X8}")
{
    public int ErrorCode { get; } = errorCode;
}

public interface IContextFactory
{
    ISCardContext Establish(SCardScope scope);
}

public interface ISCardContext : IDisposable
{
    string[] GetReaders();
    ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
}

public interface ICardReader : IDisposable
{
    byte[] GetAttrib(SCardAttribute attribute);
}

public class ContextFactory : IContextFactory
{
    public static IContextFactory Instance { get; } = new ContextFactory();

    public ISCardContext Establish(SCardScope scope) => new SCardContext(scope);
}

/// <summary>
/// One PC/SC context. Also used by the monitors, which wait on it for reader state changes.
/// </summary>
internal sealed class SCardContext : ISCardContext
{
    internal nint Handle;

    public SCardContext(SCardScope scope)
    {
        PcscLite.Check(PcscLite.SCardEstablishContext((nuint)scope, 0, 0, out Handle), "SCardEstablishContext");
    }

    public string[] GetReaders()
    {
        nuint length = 0;
        var rc = PcscLite.SCardListReaders(Handle, null, null, ref length);
        if (rc == PcscLite.NoReadersAvailable) return Array.Empty<string>();
        PcscLite.Check(rc, "SCardListReaders");
        var buffer = new byte[(int)length];
        rc = PcscLite.SCardListReaders(Handle, null, buffer, ref length);
        if (rc == PcscLite.NoReadersAvailable) return Array.Empty<string>();
        PcscLite.Check(rc, "SCardListReaders");
        return Encoding.UTF8.GetString(buffer, 0, (int)length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
    {
        PcscLite.Check(PcscLite.SCardConnect(Handle, readerName, (nuint)mode, (nuint)preferredProtocol, out var card, out _), "SCardConnect");
        return new CardReader(card);
    }

    /// <summary>Wakes a wait on this context; the wait then returns cancelled.</summary>
    internal void Cancel() => PcscLite.SCardCancel(Handle);

    public void Dispose()
    {
        if (Handle != 0)
        {
            PcscLite.SCardReleaseContext(Handle);
            Handle = 0;
        }
    }

    private sealed class CardReader(nint card) : ICardReader
    {
        public byte[] GetAttrib(SCardAttribute attribute)
        {
            nuint length = 0;
            PcscLite.Check(PcscLite.SCardGetAttrib(card, (nuint)attribute, null, ref length), "SCardGetAttrib");
            var buffer = new byte[(int)length];
            PcscLite.Check(PcscLite.SCardGetAttrib(card, (nuint)attribute, buffer, ref length), "SCardGetAttrib");
            return buffer[..(int)length];
        }

        public void Dispose() => PcscLite.SCardDisconnect(card, 0);
    }
}

/// <summary>
/// libpcsclite on Linux: DWORD and LONG are C longs, so nuint and nint.
/// </summary>
internal static class PcscLite
{
    /// <summary>
    /// Only the Linux pcsc-lite library is loaded, whereas pcsc-sharp chooses the platform's PC/SC
    /// library on Windows and macOS as well.
    /// </summary>
    private const string Library = "libpcsclite.so.1";
    internal const int NoReadersAvailable = unchecked((int)0x8010002E);
    internal const int Cancelled = unchecked((int)0x80100002);
    internal const nuint Infinite = 0xFFFFFFFF;
    internal const nuint StateChanged = 0x2;
    internal const nuint StatePresent = 0x20;

    [StructLayout(LayoutKind.Sequential)]
    internal struct ReaderState
    {
        [MarshalAs(UnmanagedType.LPStr)] public string Reader;
        public nint UserData;
        public nuint CurrentState;
        public nuint EventState;
        public nuint AtrLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public byte[] Atr;
    }

    internal static void Check(int rc, string function)
    {
        if (rc != 0) throw new PCSCException(rc, function);
    }

    [DllImport(Library)] internal static extern int SCardEstablishContext(nuint scope, nint reserved1, nint reserved2, out nint context);
    [DllImport(Library)] internal static extern int SCardReleaseContext(nint context);
    [DllImport(Library)] internal static extern int SCardListReaders(nint context, string? groups, byte[]? readers, ref nuint length);
    [DllImport(Library)] internal static extern int SCardConnect(nint context, string reader, nuint shareMode, nuint protocols, out nint card, out nuint activeProtocol);
    [DllImport(Library)] internal static extern int SCardDisconnect(nint card, nuint disposition);
    [DllImport(Library)] internal static extern int SCardGetAttrib(nint card, nuint attribute, byte[]? buffer, ref nuint length);
    [DllImport(Library)] internal static extern int SCardGetStatusChange(nint context, nuint timeout, [In, Out] ReaderState[] states, nuint count);
    [DllImport(Library)] internal static extern int SCardCancel(nint context);
}
