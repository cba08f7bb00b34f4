using System;
using System.Threading;
using Serilog;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Diagnostics.Tracing.Parsers;

namespace QuameDor
{
    public partial class ETWWorker
    {
        /// <summary>
        /// True while ETW events are to be handled: ETW is on and the service is not cancelled.
        /// With no session open (the first call after a start, from ETWProcessorTask) it opens one.
        /// </summary>
        private bool ProcessETWEvent()
        {
            if (_stopped || _cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            if (_session != null)
            {
                return true;
            }

            lock (_lock)
            {
                if (_stopped)
                {
                    return false;
                }
                if (_session == null)
                {
                    _session = OpenSession();
                }
            }
            return true;
        }

        /// <summary>
        /// A real-time kernel session for process and image-load events, with the handlers subscribed.
        /// Cancelling the service stops it; once its processing ends it is dropped, so the next start
        /// opens a new one.
        /// </summary>
        private TraceEventSession OpenSession()
        {
            Log.Logger.Information($"{_moduleName}: Opening ETW trace session {_sessionName}");

            var session = new TraceEventSession(_sessionName);
            session.EnableKernelProvider(KernelTraceEventParser.Keywords.Process | KernelTraceEventParser.Keywords.ImageLoad);
            session.Source.Kernel.ProcessStart += OnProcessCreate;
            session.Source.Kernel.ProcessStop += OnProcessTerminate;
            session.Source.Kernel.ImageLoad += OnImageLoad;

            var registration = _cancellationToken.Register(() => session.Stop(true));
            session.Source.Completed += () =>
            {
                registration.Unregister();
                lock (_lock)
                {
                    if (_session == session)
                    {
                        _session = null;
                    }
                }
                session.Dispose();
            };
            return session;
        }
    }
}
