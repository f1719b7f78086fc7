/*
 * Turns control requests from a user session into calls on IControlOperations and replies with a
 * numeric code plus a Portuguese message. Handle wraps HandleCore and turns a cloud-risk consent
 * exception into the policy's confirmation code. HandleCore checks field bounds, passes on the
 * cloud-risk acknowledgement, then switches on the command text. Most state-changing commands
 * first check the master password or the folder password. The codes used here are 0 for success, 1
 * for invalid input or state, 2 for a wrong password, 3 for an expired attempt and 4 for
 * unfinished account setup. Password unlocks carrying a request id complete through
 * AuthorizationBroker.
 */
namespace RalviTia.Service;

/// <summary>
/// Stateless apart from its two injected collaborators, so one instance can serve many requests as
/// far as this class is concerned.
/// </summary>
internal sealed class ControlCommandHandler
{
    private readonly IControlOperations _operations;
    /// <summary>
    /// Used only by the unlock command, to tie a password attempt to a pending authorization for
    /// the folder and session.
    /// </summary>
    private readonly AuthorizationBroker _authorization;

    public ControlCommandHandler(IControlOperations operations, AuthorizationBroker broker)
    {
        _operations = operations;
        _authorization = broker;
    }

    /// <summary>
    /// Only CloudRiskConsentRequiredException is caught and turned into a response; any other
    /// exception from the operations propagates to the caller.
    /// </summary>
    public ControlResponse Handle(ControlRequest request, int session)
    {
        try
        {
            return HandleCore(request, session);
        }
        catch (CloudRiskConsentRequiredException exception)
        {
            return new(CloudRiskPolicy.ConfirmationRequiredCode, exception.Message);
        }
    }

    private ControlResponse HandleCore(ControlRequest request, int session)
    {
        // Every string field must be non-null even when the command ignores it, while empty
        // strings pass. A zero or negative session is rejected before any command runs.
        if (session <= 0 || request.Command is null || request.Path is null
            || request.Password is null || request.NewFolderPassword is null
            || request.RequestId is null || request.RecoveryKey is null
            || request.Path.Length > 1024 || request.Password.Length > 2048
            || request.NewFolderPassword.Length > 2048 || request.RequestId.Length > 32
            || request.RecoveryKey.Length > 128)
        {
            return new(1, "Solicitação inválida.");
        }
        // Runs before the switch, so the flag is applied for every command, including unknown ones
        // and ones that later fail a password check.
        _operations.SetCloudRiskAcknowledgement(request.CloudRiskAcknowledged);

        switch (request.Command)
        {
            case "startup-status":
                return new(0, "Serviço disponível.");
            case "resume-tray":
                _operations.ResumeTray(session);
                return new(0, "");
            case "forget-folder-prepare":
                if (!_operations.VerifyMaster(request.Password))
                {
                    return new(2, "Senha mestra incorreta.");
                }
                // The prepared removal result is returned as JSON text in the message field rather
                // than as a plain message.
                return new(0, System.Text.Json.JsonSerializer.Serialize(
                    _operations.PrepareFolderRemoval(request.Path, request.DeleteRemnants)));
            case "forget-folder-confirm":
                if (!_operations.VerifyMaster(request.Password))
                {
                    return new(2, "Senha mestra incorreta.");
                }
                // The confirm step also carries RequestId, so it can be matched to an earlier
                // prepare step.
                return new(0, _operations.ConfirmFolderRemoval(
                    request.Path, request.RequestId, request.DeleteRemnants));
            case "protection-status":
                return _operations.CanProtect()
                    ? new(0, "")
                    : new(4, "Prepare a recuperação e autorize esta conta " +
                              "uma única vez com a senha mestra.");
            case "prepare-protection":
                if (!_operations.VerifyMaster(request.Password))
                {
                    return new(2, "Senha mestra incorreta.");
                }
                _operations.PrepareProtection(request.Password);
                return new(0, "");
            case "unlock":
                // Accepts 0 to 10080 minutes inclusive, which is seven days. A negative or larger
                // value is rejected before the deadline is checked.
                if (request.IdleTimeoutMinutes is < 0 or > 10080)
                {
                    return new(1, "Tempo de inatividade inválido.");
                }
                // The deadline is checked both before and after password verification. A deadline
                // that passes while the password is being checked therefore still yields code 3,
                // and no unlock happens.
                if (Expired(request))
                {
                    return ExpiredResponse();
                }
                {
                    var folder = _operations.Find(request.Path);
                    // Only folders whose phase is exactly "Protected" can be unlocked this way.
                    // Any other phase is sent toward the unprotect flow.
                    if (folder.Phase != "Protected")
                    {
                        return new(1, "Esta pasta está em recuperação. Use Desproteger.");
                    }
                    if (!_operations.VerifyFolder(folder, request.Password))
                    {
                        return new(2, "Senha incorreta. Tente novamente.");
                    }
                    if (Expired(request))
                    {
                        return ExpiredResponse();
                    }
                    // A non-empty RequestId must be a 32-digit hex Guid in "N" format, which
                    // matches the 32-character length cap. The broker then runs the unlock
                    // callback. An empty RequestId unlocks directly, without the broker.
                    if (request.RequestId.Length > 0)
                    {
                        if (!Guid.TryParseExact(request.RequestId, "N", out _) ||
                            !_authorization.TryCompletePassword(folder.Id, request.RequestId,
                                session, () => _operations.Unlock(folder.Path,
                                    request.IdleTimeoutMinutes, session)))
                        {
                            // A malformed id or a broker refusal is reported the same way as a
                            // timeout, with code 3.
                            return ExpiredResponse();
                        }
                    }
                    else
                    {
                        _operations.Unlock(folder.Path, request.IdleTimeoutMinutes, session);
                    }
                }
                return new(0, "");
            case "relock":
                {
                    var folder = _operations.Find(request.Path);
                    // Only a folder unlocked in a different session is refused. A locked folder,
                    // or one unlocked in this session, is passed to Relock.
                    if (folder.IsUnlocked && folder.UnlockSessionId != session)
                    {
                        return new(1, "Esta pasta está desbloqueada em outra sessão do Windows.");
                    }
                    _operations.Relock(folder.Path);
                    return new(0, "");
                }
            case "protect":
                if (!_operations.CanProtect())
                {
                    return new(4, "Conclua a preparação inicial desta conta antes de proteger novas pastas.");
                }
                // Requires at least 4 characters, not all whitespace. For example, "abc" and "
                // " are both rejected with code 1.
                if (string.IsNullOrWhiteSpace(request.NewFolderPassword) || request.NewFolderPassword.Length < 4)
                {
                    return new(1, "A senha da pasta deve ter pelo menos 4 caracteres e não ficar em branco.");
                }
                if (request.Encrypt)
                {
                    // The encrypted path receives the whole request and session, not just the path
                    // and password, and it reports that the work continues in the background.
                    _operations.ProtectEncrypted(request, session);
                    return new(0, "Criptografia iniciada em segundo plano.");
                }
                _operations.Protect(request.Path, request.NewFolderPassword);
                return new(0, "");
            case "resume-job":
            // Both job commands share one check: the folder must be encrypted and the password
            // must pass VerifyFolder, whose failure message also mentions the recovery key.
            case "cancel-job":
                {
                    var folder = _operations.Find(request.Path);
                    if (!folder.IsEncrypted)
                    {
                        return new(1, "Esta pasta não possui uma conversão criptografada.");
                    }
                    if (!_operations.VerifyFolder(folder, request.Password))
                    {
                        return new(2, "Senha ou chave de recuperação incorreta.");
                    }
                    if (request.Command == "resume-job")
                    {
                        _operations.ResumeJob(folder.Path, session);
                    }
                    else
                    {
                        _operations.CancelJob(folder.Path, session);
                    }
                    return new(0, "");
                }
            case "pause-job":
                // Pausing needs no password or folder lookup here; the path and session go
                // straight to the operations.
                _operations.PauseJob(request.Path, session);
                return new(0, "");
            case "clear-folder-job-history":
                if (!_operations.CanProtect())
                {
                    return new(4, "Conclua a preparação inicial dessa conta antes de limpar o histórico.");
                }
                {
                    var removed = _operations.ClearJobHistory();
                    // A count of 0 gets a message saying that pending records were kept. Otherwise
                    // the count is inserted into the message, for example "3 registro(s) ...".
                    return new(0, removed == 0
                        ? "Nenhum registro antigo de pasta pôde ser removido. Os registros de operações ainda pendentes foram conservados."
                        : $"{removed} registro(s) antigo(s) de operações de pastas removido(s). Arquivos, cofres, cadastros e operações ainda pendentes foram preservados.");
                }
            case "unprotect":
                {
                    var folder = _operations.Find(request.Path);
                    if (!_operations.VerifyFolder(folder, request.Password))
                    {
                        return new(2, "Senha incorreta.");
                    }
                    _operations.Unprotect(folder.Path, request.EconomizeSpace);
                    return new(0, "");
                }
            case "complete-verified-restore":
                {
                    var folder = _operations.Find(request.Path);
                    // All four conditions must hold: the folder is encrypted, in the "Decrypting"
                    // phase, at the "RestoringAcl" stage, and has a restore requested. Otherwise
                    // code 1 is returned before the password is checked.
                    if (!folder.IsEncrypted || folder.Phase != "Decrypting"
                        || folder.JobStage != "RestoringAcl"
                        || !folder.RestoreRequested)
                    {
                        return new(1, "Não há restauração final pendente para esta pasta.");
                    }
                    if (!_operations.VerifyFolder(folder, request.Password))
                    {
                        return new(2, "Senha incorreta.");
                    }
                    _operations.CompleteVerifiedRestoration(folder.Path);
                    return new(0, "Conferência iniciada em segundo plano. Acompanhe em Progresso das operações.");
                }
            case "save-settings":
                // The timeout range comes from the AppSettings constants, inclusive at both ends.
                // It is checked before the master password.
                if (request.PasswordTimeoutSeconds is < AppSettings.MinimumPasswordTimeoutSeconds or > AppSettings.MaximumPasswordTimeoutSeconds)
                {
                    return new(1, "Escolha um prazo entre 5 e 90 segundos.");
                }
                if (!_operations.VerifyMaster(request.Password))
                {
                    return new(2, "Senha mestra incorreta.");
                }
                _operations.SaveSettings(request.PasswordTimeoutSeconds);
                return new(0, "");
            case "authorize-exit":
                if (!_operations.VerifyMaster(request.Password))
                {
                    return new(2, "Senha mestra incorreta.");
                }
                // After the master password passes, the tray for this session only is suppressed.
                _operations.SuppressTray(session);
                return new(0, "");
            default:
                return new(1, "Operação desconhecida.");
        }
    }

    /// <summary>
    /// An attempt counts as expired if it has no deadline, if its deadline has already passed, or
    /// if the deadline lies more than 90 seconds ahead. For example, now+30s is valid, while
    /// now+120s and now-1s are both expired.
    /// </summary>
    private static bool Expired(ControlRequest request)
        => request.ExpiresAt is null || request.ExpiresAt <= DateTimeOffset.UtcNow ||
           request.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(90);

    /// <summary>
    /// Shared by the deadline checks and the broker refusal in unlock, all of which return code 3.
    /// </summary>
    private static ControlResponse ExpiredResponse()
        => new(3, "O prazo terminou ou a tentativa foi cancelada. Abra a pasta novamente.");
}
