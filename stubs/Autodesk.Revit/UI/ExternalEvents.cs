// Stand-in for the Revit host API (Autodesk.Revit.UI external events), written from this project's callers;
// not the API itself.

namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    public enum ExternalEventRequest
    {
        Accepted,
        Pending,
        Denied,
        TimedOut,
    }

    /// <summary>
    /// The host runs a raised event's handler on its own thread when it is idle; here
    /// <see cref="Raise"/> runs it at once with the session's <see cref="UIApplication"/>
    /// (the one the <see cref="UIControlledApplication"/> was made with). Without a session,
    /// or after <see cref="Dispose"/>, a raise is denied.
    /// </summary>
    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler handler;
        private bool disposed;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            ArgumentNullException.ThrowIfNull(handler);
            return new ExternalEvent(handler);
        }

        public ExternalEventRequest Raise()
        {
            var session = UIControlledApplication.Session;
            if (disposed || session is null)
            {
                return ExternalEventRequest.Denied;
            }

            handler.Execute(session);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() => disposed = true;
    }
}
