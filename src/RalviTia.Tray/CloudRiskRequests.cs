/*
 * Sends a control request, and when the service answers that a cloud-risk confirmation is
 * required, asks the user and resends it acknowledged.
 */
namespace RalviTia.Tray;

    internal static class CloudRiskRequests
    {
        public static async Task<ControlResponse> SendAsync(IWin32Window owner, ControlRequest request,
            CancellationToken token = default)
        {
            request.CloudRiskAcknowledged = false;
            var response = await ServiceClient.SendAsync(request, token);
            if (response.Code != CloudRiskPolicy.ConfirmationRequiredCode) return response;
            if (!CloudRiskWarning.Confirm(owner, response.Message))
                return new(2, "Operação cancelada antes de mover os dados.");

            token.ThrowIfCancellationRequested();
            // Reset in finally so a reused request object never carries the acknowledgement into a
            // later send.
            request.CloudRiskAcknowledged = true;
            try { return await ServiceClient.SendAsync(request, token); }
            finally { request.CloudRiskAcknowledged = false; }
        }
    }
