// Stand-in for pcsc-sharp (namespace PCSC.Monitoring), which no registry here serves: card and reader
// monitors that wait on pcscd (SCardGetStatusChange) on a thread of their own.
using PCSC;

namespace PCSC.Monitoring;

public class CardEventArgs(string readerName, byte[] atr) : EventArgs
{
    public string ReaderName { get; } = readerName;
    public byte[] Atr { get; } = atr;
}

public delegate void CardInsertedEvent(object sender, CardEventArgs e);

public delegate void CardRemovedEvent(object sender, CardEventArgs e);

public class DeviceChangeEventArgs(IEnumerable<string> allReaders, IEnumerable<string> attachedReaders, IEnumerable<string> detachedReaders) : EventArgs
{
    public IEnumerable<string> AllReaders { get; } = allReaders;
    public IEnumerable<string> AttachedReaders { get; } = attachedReaders;
    public IEnumerable<string> DetachedReaders { get; } = detachedReaders;
}

public delegate void DeviceChangeEvent(object sender, DeviceChangeEventArgs e);

/// <summary>
/// Waits for state changes of the given readers until cancelled; each change is handed to the
/// callback with the new state, which becomes the state waited from.
/// </summary>
public abstract class StatusWatcher : IDisposable
{
    private readonly SCardContext context;
    private Thread? thread;
    private volatile bool cancelled;

    protected StatusWatcher(ISCardContext context)
    {
        this.context = (SCardContext)context;
    }

    internal ISCardContext Context => context;

    protected void Watch(string reader, nuint initialState, Action<nuint, byte[]> changed)
    {
        var states = new[] { new PcscLite.ReaderState { Reader = reader, CurrentState = initialState, Atr = new byte[33] } };
        thread = new Thread(() =>
        {
            while (!cancelled && PcscLite.SCardGetStatusChange(context.Handle, PcscLite.Infinite, states, 1) == 0)
            {
                var state = states[0].EventState & ~PcscLite.StateChanged;
                if (state != states[0].CurrentState)
                {
                    changed(state, states[0].Atr[..(int)states[0].AtrLength]);
                }
                states[0].CurrentState = state;
            }
        }) { IsBackground = true, Name = "PC/SC monitor " + reader };
        thread.Start();
    }

    /// <summary>
    /// A cancel that comes before the thread is waiting is lost, so it is sent until the thread ends.
    /// </summary>
    public void Cancel()
    {
        cancelled = true;
        do context.Cancel(); while (thread != null && !thread.Join(100));
    }

    public void Dispose()
    {
        if (!cancelled) Cancel();
        context.Dispose();
    }
}

public interface ISCardMonitor : IDisposable
{
    event CardInsertedEvent CardInserted;
    event CardRemovedEvent CardRemoved;
    void Start(string readerName);
    void Cancel();
}

/// <summary>
/// Raises CardInserted and CardRemoved for one reader; the state found at start raises nothing.
/// </summary>
public class SCardMonitor(IContextFactory contextFactory, SCardScope scope) : StatusWatcher(contextFactory.Establish(scope)), ISCardMonitor
{
    public event CardInsertedEvent? CardInserted;
    public event CardRemovedEvent? CardRemoved;

    public void Start(string readerName)
    {
        bool? present = null;
        Watch(readerName, 0, (state, atr) =>
        {
            bool nowPresent = (state & PcscLite.StatePresent) != 0;
            if (present.HasValue && nowPresent != present.Value)
            {
                if (nowPresent) CardInserted?.Invoke(this, new CardEventArgs(readerName, atr));
                else CardRemoved?.Invoke(this, new CardEventArgs(readerName, atr));
            }
            present = nowPresent;
        });
    }
}

public interface IDeviceMonitor : IDisposable
{
    event DeviceChangeEvent StatusChanged;
    void Start();
    void Cancel();
}

public interface IDeviceMonitorFactory
{
    IDeviceMonitor Create(SCardScope scope);
}

public class DeviceMonitorFactory : IDeviceMonitorFactory
{
    public static IDeviceMonitorFactory Instance { get; } = new DeviceMonitorFactory();

    public IDeviceMonitor Create(SCardScope scope) => new DeviceMonitor(scope);
}

/// <summary>
/// Watches pcscd's reader list (the "\\?PnP?\Notification" reader) and raises StatusChanged with
/// the readers attached and detached since the last look.
/// </summary>
public class DeviceMonitor(SCardScope scope) : StatusWatcher(ContextFactory.Instance.Establish(scope)), IDeviceMonitor
{
    private const string PnpNotification = @"\\?PnP?\Notification";

    public event DeviceChangeEvent? StatusChanged;

    public void Start()
    {
        var readers = Context.GetReaders();
        Watch(PnpNotification, (nuint)readers.Length << 16, (state, atr) =>
        {
            var now = Context.GetReaders();
            var attached = now.Except(readers).ToArray();
            var detached = readers.Except(now).ToArray();
            readers = now;
            if (attached.Length > 0 || detached.Length > 0)
            {
                StatusChanged?.Invoke(this, new DeviceChangeEventArgs(now, attached, detached));
            }
        });
    }
}
