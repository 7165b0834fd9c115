// Stand-in for the Mac's UI thread: one loop thread that is its own SynchronizationContext and the
// IDispatcher of every MAUI element; the app is launched on it.
using System.Collections.Concurrent;
using Microsoft.Maui;
using Microsoft.Maui.Dispatching;

namespace MacHost;

public class Host : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread thread;

    private Host()
    {
        thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // The exception is printed and the loop goes on, whereas an unhandled
                    // exception on a real app's UI thread ends the app.
                    Console.Error.WriteLine("UI loop: unhandled " + ex);
                }
            }
        }) { Name = "UI loop" };
        thread.Start();
    }

    public MauiUIApplicationDelegate AppDelegate { get; private set; } = null!;

    /// <summary>
    /// Sets up the platform (dispatcher, Essentials) and launches the app's delegate on the UI loop.
    /// </summary>
    public static Host Start(Type delegateType)
    {
        var host = new Host();
        host.Invoke(() =>
        {
            DispatcherProvider.SetCurrent(host);
            Essentials.Install(delegateType.Assembly);
            host.AppDelegate = (MauiUIApplicationDelegate)Activator.CreateInstance(delegateType)!;
            host.AppDelegate.FinishedLaunching(UIKit.UIApplication.SharedApplication, new Foundation.NSDictionary());
        });
        return host;
    }

    public void Stop() => queue.CompleteAdding();

    /// <summary>Runs the function on the UI loop and waits for its result.</summary>
    public T Invoke<T>(Func<T> function)
    {
        if (Thread.CurrentThread == thread) return function();
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(() =>
        {
            try { result.SetResult(function()); }
            catch (Exception ex) { result.SetException(ex); }
        });
        return result.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return true; });

    public override void Post(SendOrPostCallback callback, object? state) => queue.Add(() => callback(state));

    public override void Send(SendOrPostCallback callback, object? state) => Invoke(() => callback(state));

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action)
    {
        queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>
    /// Gives this dispatcher on every thread, whereas MAUI gives null for a thread that has no
    /// dispatcher.
    /// </summary>
    public IDispatcher? GetForCurrentThread() => this;

    private class Timer(Host host) : IDispatcherTimer
    {
        private System.Threading.Timer? timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            timer = new System.Threading.Timer(_ => host.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
