using System;

namespace WelleVia.Utils
{
    /// <summary>
    /// One logger of type T per process, made on first use. While an outer logger is set,
    /// Instance answers it instead, so a host can collect this logger's output in its own file.
    /// </summary>
    public abstract class SingletonLogger<T> : LoggerBase where T : SingletonLogger<T>, new()
    {
        private static readonly Lazy<T> ownInstance = new Lazy<T>(() => new T());
        private static LoggerBase outerInstance;

        protected SingletonLogger() : base()
        {
        }

        public static LoggerBase Instance => outerInstance ?? ownInstance.Value;

        /// <summary>
        /// Null goes back to the own instance.
        /// </summary>
        public static void SetOuterInstance(LoggerBase outer)
        {
            outerInstance = outer;
        }
    }
}
