// Stand-in for the Awesome.Worker library: a background worker on a timer.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    public abstract class BaseWorker : IDisposable
    {
        private readonly object _sync = new();
        private readonly string _name;
        private readonly TimeSpan _interval;
        private Timer _timer;
        private bool _disposed;

        protected BaseWorker(string name, TimeSpan interval, ILogger logger)
        {
            _name = name;
            _interval = interval;
            Logger = logger;
        }

        protected ILogger Logger { get; }

        public abstract void Elapsed();

        /// <summary>Runs Elapsed every interval, the next run timed from the end of the last, so runs never overlap.</summary>
        public void Start()
        {
            lock (_sync)
            {
                if (_disposed || _timer != null) return;
                _timer = new Timer(_ => Run(), null, _interval, Timeout.InfiniteTimeSpan);
            }
        }

        private void Run()
        {
            try
            {
                Elapsed();
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "[{WorkerName}] run failed.", _name);
            }

            lock (_sync)
            {
                if (!_disposed) _timer.Change(_interval, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (_sync)
            {
                _disposed = true;
                _timer?.Dispose();
            }
        }
    }
}
