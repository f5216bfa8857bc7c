/*
 * Contract for fetching remote payment records that are not yet handled and marking each one as
 * failed or successful, with optional report text.
 */
using Clients.Dejavoo.Models;

namespace Plugin.App.Interfaces
{
    public interface IRemotePaymentService
    {
        RemotePaymentData[] GetUnhandledRemotePayments();

        void MarkAsFailed(RemotePaymentData remotePaymentData, string reportContent = null);

        void MarkAsSuccessful(RemotePaymentData remotePaymentData, string reportContent = null);
    }
}
