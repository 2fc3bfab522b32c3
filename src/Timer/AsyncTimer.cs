namespace Janus.Timer
{
    /// <summary>
    /// Calls Callback with itself on the thread pool after a due time and then every period, in
    /// milliseconds, until stopped.
    /// </summary>
    public class AsyncTimer
    {
        private System.Threading.Timer _timer;

        public TimerCallback Callback { get; set; }
        public bool Running { get; private set; }

        public AsyncTimer(string name)
        {
        }

        public void CreateTimerWithRepeat(int dueTime, int repeatPeriod)
        {
            Stop();
            Running = true;
            // A call already queued when Stop disposes the timer is dropped here.
            _timer = new System.Threading.Timer(state => { if (Running) Callback(this); }, null, dueTime, repeatPeriod);
        }

        public void Stop()
        {
            Running = false;
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }
    }
}
