// Replacement of the SharpRaven client (stubs/SharpRaven): only the members OfficeCommon calls, handing the
// event on to the Sentry package.
using System;
using Sentry;

namespace SharpRaven
{
    public class RavenClient
    {
        private readonly string dsn;
        private bool started;

        public RavenClient(string dsn)
        {
            this.dsn = dsn;
        }

        public string Release { get; set; }

        public string Capture(Data.SentryEvent e)
        {
            try
            {
                if (!started)
                {
                    SentrySdk.Init(o => { o.Dsn = dsn; o.Release = Release; });
                    started = true;
                }
                return SentrySdk.CaptureEvent(new global::Sentry.SentryEvent(e.Exception)).ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

namespace SharpRaven.Data
{
    public class SentryEvent
    {
        public SentryEvent(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
