using Serilog;
using System;
using System.Reflection;
using System.Threading;

namespace CTS
{
    /// <summary>
    /// The console host of a job: logs to the console through Serilog's static Log, keeps one
    /// running copy per machine and logs what ends the job.
    /// </summary>
    public class ConsoleApp : IDisposable
    {
        private readonly bool _waitForKey;
        private Mutex _mutex = null;

        public Assembly Assembly { get; } = Assembly.GetEntryAssembly();

        /// <param name="waitForKey">wait for a key before exit, for a job run by hand</param>
        public ConsoleApp(string[] args, bool waitForKey)
        {
            _waitForKey = waitForKey;

            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.Console()
                .CreateLogger();
        }

        /// <summary>
        /// Takes the system-wide mutex named after the assembly; false while another running copy
        /// holds it.
        /// </summary>
        public bool AcquireMutex()
        {
            _mutex = new Mutex(false, "Global\\" + Assembly.GetName().Name);
            try
            {
                if (_mutex.WaitOne(0))
                    return true;
            }
            catch (AbandonedMutexException)
            {
                // the copy that held it ended without releasing it: the mutex is ours now
                return true;
            }

            _mutex.Dispose();
            _mutex = null;
            return false;
        }

        public void ExitFatal(Exception ex)
        {
            Log.Fatal(ex, "{0}", ex.Message);
        }

        public void Dispose()
        {
            if (_mutex != null)
            {
                _mutex.ReleaseMutex();
                _mutex.Dispose();
            }

            if (_waitForKey)
                Console.ReadKey();

            Log.CloseAndFlush();
        }
    }
}
