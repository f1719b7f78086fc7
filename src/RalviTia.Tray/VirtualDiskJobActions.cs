/*
 * Asks the user to confirm discarding every virtual-disk job for the account. On Yes it sends a
 * single "vhd-discard-all" request to the service and shows the service's reply text.
 */
namespace RalviTia.Tray;

/// <summary>Utility action for persisted VHD/VHDX disk jobs.</summary>
internal static class VirtualDiskJobActions
{
    public static async Task DiscardAll(Form owner)
    {
        // The default button is the second one (No). Any answer other than Yes returns before
        // anything is sent.
        if (AccessibleMessage.Show(owner,
            "Descartar todas as operações de unidades virtuais desta conta?" + Environment.NewLine + Environment.NewLine +
            "Os trabalhos de VHD/VHDX em andamento serão interrompidos com segurança e seus registros de progresso serão limpos. " +
            "As imagens, os cadastros e as montagens existentes serão preservados. Uma criação incompleta poderá ser retomada em Unidades virtuais." + Environment.NewLine + Environment.NewLine +
            "As operações de pastas protegidas permanecem na lista.",
            "Descartar todas as operações de unidades virtuais", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        var response = await ServiceClient.SendAsync(new ControlRequest { Command = "vhd-discard-all" });
        // The owner form can close while the request is awaited, so the result is shown only if it
        // still exists. Code 0 shows an information icon and any other code shows a warning.
        if (!owner.IsDisposed)
        {
            AccessibleMessage.Show(owner, response.Message, "Operações de unidades virtuais",
                MessageBoxButtons.OK, response.Code == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
    }
}
