/*
 * While a guard exists, outerLogger is passed to SingletonLogger<TLogger>.SetOuterInstance.
 * Disposing the guard, or finalizing it if it was never disposed, passes null instead, so a using
 * block scopes the setting.
 */
using Autodesk.Revit.DB;
using System;

namespace WelleVia.Utils
{
    public class LoggerRedirectGuard<TLogger> : IDisposable where TLogger : SingletonLogger<TLogger>, new()
    {
        protected LoggerRedirectGuard() { }

        public LoggerRedirectGuard(LoggerBase outerLogger)
        {
            SingletonLogger<TLogger>.SetOuterInstance(outerLogger);
        }

        private bool _disposed = false;
        ~LoggerRedirectGuard()
        {
            Dispose(false);   // Called by finalizer only!
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Only called by Dispose. OK to access other members here.
                }

                // Runs on both the dispose and finalizer paths, so an undisposed guard still
                // clears the setting when collected; _disposed keeps this to once.
                SingletonLogger<TLogger>.SetOuterInstance(null);
                _disposed = true;
            }
        }
    }
}
