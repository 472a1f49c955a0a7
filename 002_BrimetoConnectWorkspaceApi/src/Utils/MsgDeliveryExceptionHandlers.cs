/*
 * Routes delivery failures for responses, events and requests to an optional exception handler.
 * Each method passes an InvalidOperationException through unchanged. Any other exception is
 * replaced by a typed delivery exception naming the message's API or event, or "unknown" when the
 * message is null. A null handler makes every call a no-op.
 */
using System;
using Brimeto.Connect.WorkspaceApi.Exceptions;
using Brimeto.Connect.WorkspaceApi.Models;

namespace Brimeto.Connect.WorkspaceApi.Utils
{
    public static class MsgDeliveryExceptionHandlers
    {
        public static void OnResponseException(
            IWorkspaceApiExceptionHandler Handler,
            WorkspaceApiResponseMessage msg, 
            Exception ex)
        {
            if (ex is InvalidOperationException)
            {
                Handler?.OnException(ex);
                return;
            }

            // The wrapper carries only the name; the original exception is not attached as its
            // inner exception.
            var deliveryEx = new FailedToDeliverApiResponseException(msg != null ? msg.Api : "unknown");

            Handler?.OnException(deliveryEx);
        }

        public static void OnEventException(
            IWorkspaceApiExceptionHandler Handler,
            WorkspaceApiEventMessage msg,
            Exception ex)
        {
            if (ex is InvalidOperationException)
            {
                Handler?.OnException(ex);
                return;
            }

            var deliveryEx = new FailedToDeliverApiEventException(msg != null ? msg.Event : "unknown");

            Handler?.OnException(deliveryEx);
        }

        public static void OnRequestException(
            IWorkspaceApiExceptionHandler Handler,
            WorkspaceApiRequestMessageBase msg,
            Exception ex)
        {
            if (ex is InvalidOperationException)
            {
                Handler?.OnException(ex);
                return;
            }

            var deliveryEx = new FailedToDeliverApiRequestException(msg != null ? msg.Api : "unknown");

            Handler?.OnException(deliveryEx);
        }
    }
}
