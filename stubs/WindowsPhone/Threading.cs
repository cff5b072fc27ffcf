// Stand-in for the phone platform: the one UI thread and its queue. It is that thread's
// SynchronizationContext, so WebClient and BackgroundWorker report back to it as on the phone.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        int pending;

        internal Dispatcher()
        {
            new Thread(Run) { IsBackground = true, Name = "UI" }.Start();
        }

        public void BeginInvoke(Action a)
        {
            Interlocked.Increment(ref pending);
            queue.Add(a);
        }

        // Runs the action on the UI thread and returns once the queue is idle, or a message box
        // waits for the user.
        internal void Invoke(Action a)
        {
            BeginInvoke(a);
            WaitIdle();
        }

        internal void WaitIdle()
        {
            while (pending > 0 && MessageBox.Open == null)
                Thread.Sleep(10);
        }

        void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            foreach (Action a in queue.GetConsumingEnumerable())
            {
                try
                {
                    a();
                }
                catch (Exception ex)
                {
                    // An exception that the app leaves unhandled closes it, as on the phone.
                    if (Application.Current == null || !Application.Current.RaiseUnhandledException(ex))
                    {
                        Console.Error.WriteLine(ex);
                        Environment.Exit(1);
                    }
                }
                Interlocked.Decrement(ref pending);
            }
        }
    }

    class DispatcherSynchronizationContext : SynchronizationContext
    {
        readonly Dispatcher dispatcher;

        internal DispatcherSynchronizationContext(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            dispatcher.BeginInvoke(() => d(state));
        }
    }
}
