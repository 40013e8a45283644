/*
 * Reports exceptions to Sentry through one lazily created SharpRaven client, whose release is set
 * to the application type. LogSentry attaches the given method and values to the exception, then
 * captures it as a SentryEvent.
 */
using SharpRaven;
using SharpRaven.Data;
using System;
using System.Reflection;
using OfficeCommon.Helpers;

namespace OfficeCommon.Sentry
{
    public sealed class SentryManager
    {
        /// <summary>
        /// Raven Client
        /// </summary>
        RavenClient _ravenClient = null;

        /// <summary>
        /// Dsn URL
        /// </summary>
        private const string DSN = "https://SENTRY_PUBLIC_KEY@o0.ingest.sentry.io/SENTRY_PROJECT_ID";

        /// <summary>
        /// Constructor
        /// </summary>
        public SentryManager()
        {
            // If the RavenClient constructor throws, _ravenClient stays null and every later
            // LogSentry call does nothing. If only setting Release throws, the client is kept
            // without a release.
            try
            {
                _ravenClient = new RavenClient(DSN);
                _ravenClient.Release = CommonHelper.ApplicationType.ToString();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Instance of this class
        /// </summary>
        private static readonly Lazy<SentryManager> _lazy = new Lazy<SentryManager>(() => new SentryManager());
        /// <summary>
        /// Lazy&lt;T&gt; with its default mode is thread-safe, so callers that arrive together on
        /// first use share one instance.
        /// </summary>
        public static SentryManager Instance
        {
            get
            {
                return _lazy.Value;
            }
        }

        public void LogSentry(Exception ex, MethodBase method = null,params object[] values)
        {
            // With no client, the exception is dropped without adding any parameters. Otherwise
            // AddAdditionalParams runs before the SentryEvent is built from ex.
            if (_ravenClient != null)
            {
                ex.AddAdditionalParams(method, values);
                var sentryEvent = new SentryEvent(ex);
                _ravenClient.Capture(sentryEvent);
            }
        }
    }
}
