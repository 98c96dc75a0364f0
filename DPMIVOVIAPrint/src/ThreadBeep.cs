/*
 * Beeps on a background thread, once at once and then every second, until Stop sets the event.
 * Join waits for the thread to end and clears it. Start does nothing while an earlier thread is
 * still alive.
 */
using System;
using System.Threading;

namespace Beeping
{
    /// <summary>A background thread that beeps once a second from Start until Stop.</summary>
    public class ThreadBeep
    {
        private Thread thread = null;
        private ManualResetEvent stop = new ManualResetEvent(false);

        public void Start()
        {
            if (IsStarted())
                return;
            // The event is reset before the new thread starts, so a Stop left over from an earlier
            // run does not end the new loop after its first beep.
            stop.Reset();
            thread = new Thread(() =>
            {
                do
                {
                    Console.Beep();
                } while (!stop.WaitOne(1000));
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public bool IsStarted()
        {
            return thread != null && thread.IsAlive;
        }

        public void Stop()
        {
            stop.Set();
        }

        public void Join()
        {
            if (thread != null)
                thread.Join();
            thread = null;
        }
    }
}
