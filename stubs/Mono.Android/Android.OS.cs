// Stand-in for Mono.Android: Android.OS (Bundle, Looper, Handler, Process).
// The main looper is the app's one UI thread: posted work runs on it in order, with a SynchronizationContext,
// so awaits in UI code continue there as on a phone.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public class Bundle
    {
    }

    public sealed class Looper
    {
        static readonly Lazy<Looper> mainLooper = new Lazy<Looper>(() => new Looper());
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        int running;
        long processed;

        Looper()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public static Looper MainLooper => mainLooper.Value;

        public static Looper MyLooper() => mainLooper.IsValueCreated && Thread.CurrentThread == MainLooper.thread ? MainLooper : null;

        // For the device: no work waiting or running, and when work last ended.
        public bool IsIdle => queue.Count == 0 && Volatile.Read(ref running) == 0;

        public DateTime LastActive { get; private set; } = DateTime.UtcNow;

        // For the device: how many pieces of work have started.
        public long Processed => Interlocked.Read(ref processed);

        // For the device: an exception that escaped posted work (a phone would show "the app has stopped").
        public event Action<Exception> UnhandledException;

        internal void Post(Action action)
        {
            queue.Add(action);
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperContext(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                Volatile.Write(ref running, 1);
                Interlocked.Increment(ref processed);
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    if (UnhandledException == null)
                    {
                        throw;
                    }
                    UnhandledException(ex);
                }
                finally
                {
                    LastActive = DateTime.UtcNow;
                    Volatile.Write(ref running, 0);
                }
            }
        }

        sealed class LooperContext : SynchronizationContext
        {
            readonly Looper looper;

            public LooperContext(Looper looper)
            {
                this.looper = looper;
            }

            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (MyLooper() == looper)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    looper.Post(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler
    {
        readonly Looper looper;

        public Handler(Looper looper)
        {
            this.looper = looper;
        }

        public bool Post(Action action)
        {
            looper.Post(action);
            return true;
        }
    }

    public static class Process
    {
        public static int MyPid() => System.Diagnostics.Process.GetCurrentProcess().Id;

        // Killing the app's own process ends the program, as on a phone.
        public static void KillProcess(int pid)
        {
            if (pid == MyPid())
            {
                Environment.Exit(0);
            }
        }
    }
}
