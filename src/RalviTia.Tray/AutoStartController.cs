/*
 * Reports and repairs how the tray and its protection service start with Windows, returning one
 * Portuguese status text and a flag saying whether a repair is worth offering. VerifyAsync reads
 * the service state off the caller's thread and adds lines for the tray preference, start type,
 * path, account, suppression, missing components and pending upgrades. It then queries a running
 * service over ServiceClient. RepairAsync turns away states only the installer can fix and
 * launches the admin executable elevated when the service is unhealthy. It then asks the service
 * to resume the tray and ends with a fresh VerifyAsync whose text is prefixed with the outcome.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace RalviTia.Tray;

    internal sealed record AutoStartCheck(string Message, bool CanRepair);

    internal sealed class AutoStartController : IAutoStartController
    {
        /// <summary>
        /// Single helper bound to the install folder and current session; both methods depend on
        /// its ComponentsPresent, UpgradePending and ServiceExecutable.
        /// </summary>
        private readonly WindowsStartupService service = new(AppContext.BaseDirectory, WindowsSessionStartup.CurrentSession);

        public async Task<AutoStartCheck> VerifyAsync(CancellationToken token)
        {
            try
            {
                // The blocking service read and preference load run on a pool thread; the tuple
                // carries the raw status out so the running check below can use it.
                var check = await Task.Run(() =>
                {
                    var status = service.Read();
                    var suppressed = WindowsSessionStartup.IsSuppressed(WindowsSessionStartup.CurrentSession);
                    var message = new StringBuilder(UserInterfacePreferences.Load().StartWithWindows
                        ? "Iniciar junto com o Windows: ativado para seu painel.\r\n"
                        : "Iniciar junto com o Windows: desativado para seu painel. Marque a opção e salve para ativar.\r\n");
                    message.AppendLine("Serviço de proteção: " + status.StateDescription + ".");

                    if (status.Installed)
                    {
                        message.AppendLine("Inicialização do serviço: " +
                            (status.Automatic ? "automática." :
                            status.StartType == 4u ? "desativada." : "manual ou alterada."));
                        if (!status.PathMatches(service.ServiceExecutable))
                            message.AppendLine("O caminho registrado para o serviço precisa ser corrigido.");
                        if (!status.OwnSystemService)
                            message.AppendLine("O tipo ou a conta do serviço foi alterado. Execute novamente o instalador.");
                        if (!status.Running && status.LastError != 0)
                            message.AppendLine("Último código do Windows: " + status.LastError + ".");
                    }

                    if (suppressed)
                        message.AppendLine("O painel foi encerrado nesta sessão. Corrigir auto-início libera sua abertura novamente.");
                    if (!service.ComponentsPresent)
                        message.AppendLine("Faltam componentes. Execute novamente o instalador para reparar a instalação.");
                    if (service.UpgradePending)
                        message.AppendLine("Há uma atualização em andamento ou incompleta. Termine o instalador antes de corrigir.");
                    // Repair is offered only when the installer isn't needed: components present,
                    // no upgrade, and the service absent or still the expected system service. It
                    // also needs a reason, either a suppressed tray or an unhealthy service. For
                    // example, an installed, own, healthy service with no suppression gives false.
                    var canRepair = service.ComponentsPresent && !service.UpgradePending &&
                        (!status.Installed || status.OwnSystemService) &&
                        (suppressed || !status.Healthy(service.ServiceExecutable));
                    if (canRepair)
                        message.AppendLine("Use Corrigir auto-início. O Windows poderá pedir permissão de administrador para reparar o serviço.");
                    return (status, message, canRepair);
                }, token);
                // Only a running service is queried; any failure becomes an advisory line instead
                // of failing the check, except a cancellation the caller requested.
                if (check.status.Running)
                {
                    try
                    {
                        var status = await ServiceClient.SendAsync(new() { Command = "startup-status" }, token);
                        check.message.AppendLine(status.Code == 0
                            ? "Comunicação com o serviço: disponível."
                            : "O serviço respondeu: " + status.Message);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch
                    {
                        check.message.AppendLine("O serviço está em execução, mas ainda não respondeu ao painel. Aguarde e verifique novamente; se persistir, consulte service.log ou repare a instalação.");
                    }
                }
                // TrimEnd drops the line break left by the last AppendLine.
                return new(check.message.ToString().TrimEnd(), check.canRepair);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                // With the service state unknown, repair is offered on the installer-level
                // conditions alone.
                return new("Não foi possível verificar o auto-início: " + exception.Message + "\r\nUse Corrigir auto-início para tentar reparar o serviço com permissão de administrador.",
                    service.ComponentsPresent && !service.UpgradePending);
            }
        }

        public async Task<AutoStartCheck> RepairAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (service.UpgradePending)
                return new("Termine a atualização em andamento antes de corrigir o auto-início.", false);
            if (!service.ComponentsPresent)
                return new("Faltam componentes. Execute novamente o instalador para reparar a instalação. Seus cofres serão preservados.", false);
            bool shouldRepair;
            try
            {
                // A Win32Exception while reading the service counts as unhealthy, so the elevated
                // repair is still attempted.
                shouldRepair = !(await Task.Run(service.Read, token)).Healthy(service.ServiceExecutable);
            }
            catch (Win32Exception)
            {
                shouldRepair = true;
            }
            var prefix = "Conferência após a correção:\r\n";
            if (shouldRepair)
            {
                try
                {
                    // The runas verb needs UseShellExecute and makes Windows show the elevation
                    // prompt. A null process becomes an IOException, which is not caught here and
                    // propagates.
                    using var process = Process.Start(
                        new ProcessStartInfo(AppPaths.AdminExe)
                        {
                            Arguments = "repair-startup-silent", UseShellExecute = true, Verb = "runas",
                            WorkingDirectory = AppContext.BaseDirectory
                        }) ?? throw new IOException("O componente de manutenção não iniciou.");
                    await process.WaitForExitAsync(token);
                    // A nonzero exit only changes the heading; the verification below still
                    // reports the actual state.
                    if (process.ExitCode != 0)
                        prefix = "A correção não foi concluída. Consulte admin.log na pasta de dados do programa. Estado atual:\r\n";
                }
                catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
                {
                    // 1223 is the Win32 code for a declined elevation prompt; the current state is
                    // returned without sending resume-tray.
                    var current = await VerifyAsync(token);
                    return current with { Message = "A permissão de administrador foi cancelada. O serviço não foi alterado por essa tentativa.\r\n" + current.Message };
                }
            }
            // Sent even when no repair ran, which covers a healthy service with a suppressed tray.
            // Failures are ignored because the verification below reports the state.
            try { await ServiceClient.SendAsync(new() { Command = "resume-tray" }, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch { }
            var check = await VerifyAsync(token);
            return check with { Message = prefix + check.Message };
        }
    }
