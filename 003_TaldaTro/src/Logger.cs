using System;

namespace TaldaTro
{
    public interface ILogger : IDisposable
    {
        void WriteLine();
        void WriteLine(string message);
        void WriteLine(Exception exception);
    }

    /// <summary>
    /// The add-in's log: one instance at a time, written through Helper.LogExceptionOnSystem.
    /// After Dispose the next read of Current makes a new one.
    /// </summary>
    public class Logger : ILogger
    {
        private static Logger current;

        private Logger()
        {
        }

        public static ILogger Current
        {
            get
            {
                if (current == null)
                    current = new Logger();
                return current;
            }
        }

        public void WriteLine()
        {
            WriteLine(string.Empty);
        }

        public void WriteLine(string message)
        {
            Helper.LogExceptionOnSystem(message);
        }

        public void WriteLine(Exception exception)
        {
            Helper.LogExceptionOnSystem(Convert.ToString(exception));
        }

        public void Dispose()
        {
            if (current == this)
                current = null;
        }
    }
}
