// Stand-in of the Silverlight runtime: the UI thread's dispatcher and timer (System.Windows.Threading).
// One UI thread runs a queue of work under a SynchronizationContext that posts to the queue and counts
// OperationStarted/OperationCompleted (WebClient and event-based proxies call them), so idleness is knowable:
// nothing counted queued or running, nothing outstanding. Timer ticks do not count.
// Exceptions thrown by queued work go to Application.UnhandledException; unless handled they are printed to stderr.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class DispatcherOperation { internal DispatcherOperation() { } }

    public sealed class Dispatcher
    {
        /// <summary>The one UI dispatcher (its thread starts with PluginHost.StartUiThread).</summary>
        internal static readonly Dispatcher Ui = new Dispatcher();

        readonly object _lock = new object();
        readonly Queue<(Action work, bool counted)> _queue = new Queue<(Action, bool)>();
        int _countedQueued, _running, _outstanding;
        Thread _thread;

        Dispatcher() { }

        public bool CheckAccess() => _thread != null && Thread.CurrentThread == _thread;
        public DispatcherOperation BeginInvoke(Action a) { Enqueue(a, true); return new DispatcherOperation(); }

        internal bool IsRunning => _thread != null;

        internal void Enqueue(Action work, bool counted)
        {
            lock (_lock)
            {
                _queue.Enqueue((work, counted));
                if (counted) _countedQueued++;
                Monitor.PulseAll(_lock);
            }
        }

        internal void OperationStarted() { lock (_lock) _outstanding++; }
        internal void OperationCompleted() { lock (_lock) { if (_outstanding > 0) _outstanding--; Monitor.PulseAll(_lock); } }

        internal void Start()
        {
            lock (_lock)
            {
                if (_thread != null) return;
                _thread = new Thread(Loop) { IsBackground = true, Name = "Silverlight UI thread" };
                _thread.Start();
            }
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            while (true)
            {
                (Action work, bool counted) it;
                lock (_lock)
                {
                    while (_queue.Count == 0) Monitor.Wait(_lock);
                    it = _queue.Dequeue();
                    if (it.counted) { _countedQueued--; _running++; }
                }
                try { it.work(); }
                catch (Exception ex) { ReportUnhandled(ex); }
                finally { lock (_lock) { if (it.counted) _running--; Monitor.PulseAll(_lock); } }
            }
        }

        internal static void ReportUnhandled(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            var args = new ApplicationUnhandledExceptionEventArgs(ex, false);
            try { Application.Current?.RaiseUnhandledException(args); }
            catch (Exception inner) { Console.Error.WriteLine("Exception in UnhandledException handler: " + inner); }
            if (!args.Handled) Console.Error.WriteLine("Unhandled exception on the UI thread: " + ex);
        }

        internal bool WaitIdle(TimeSpan timeout)
        {
            if (CheckAccess()) throw new InvalidOperationException("WaitIdle cannot be called on the UI thread.");
            DateTime end = DateTime.UtcNow + timeout;
            lock (_lock)
                while (_countedQueued != 0 || _running != 0 || _outstanding != 0)
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return false;
                    Monitor.Wait(_lock, left < TimeSpan.FromMilliseconds(200) ? left : TimeSpan.FromMilliseconds(200));
                }
            return true;
        }
    }

    /// <summary>Posts to the UI dispatcher; counts the asynchronous operations started on it.</summary>
    public sealed class DispatcherSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => Dispatcher.Ui.Enqueue(() => d(state), true);
        public override void Send(SendOrPostCallback d, object state) => PluginHost.Invoke(() => d(state));
        public override void OperationStarted() => Dispatcher.Ui.OperationStarted();
        public override void OperationCompleted() => Dispatcher.Ui.OperationCompleted();
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>Ticks on the UI thread every Interval while enabled.</summary>
    public class DispatcherTimer
    {
        static readonly List<DispatcherTimer> Active = new List<DispatcherTimer>();
        Timer _timer;
        int _pending;

        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;

        public void Start()
        {
            if (_timer != null) return;
            lock (Active) Active.Add(this);
            TimeSpan period = Interval < TimeSpan.FromMilliseconds(1) ? TimeSpan.FromMilliseconds(1) : Interval;
            _timer = new Timer(OnTimer, null, period, period);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
            lock (Active) Active.Remove(this);
        }

        void OnTimer(object state)
        {
            if (_timer == null || Interlocked.Exchange(ref _pending, 1) == 1) return;
            Dispatcher.Ui.Enqueue(() =>
            {
                _pending = 0;
                if (_timer != null) Tick?.Invoke(this, EventArgs.Empty);
            }, false);
        }

        internal static void StopAll()
        {
            List<DispatcherTimer> all;
            lock (Active) all = new List<DispatcherTimer>(Active);
            foreach (DispatcherTimer t in all) t.Stop();
        }
    }
}
