/*
 * Declares the service operations that control requests invoke: folder lookup, password checks,
 * protection, unlock and relock, settings and tray control. Implementations must supply the first
 * ten members. The rest have default bodies, so an implementer that omits them reports CanProtect
 * as false, ignores the cloud-risk flag, and throws NotSupportedException for the job and removal
 * calls.
 */
namespace RalviTia.Service;

// Operations performed for control requests. Members added for encrypted
// protection and background jobs default to unsupported.
internal interface IControlOperations
{
    ProtectedFolderRecord? Find(string path);
    bool VerifyMaster(string password);
    bool VerifyFolder(ProtectedFolderRecord folder, string password);
    void Protect(string path, string folderPassword);
    void Unlock(string path, int idleMinutes, int session);
    void Relock(string path);
    void Unprotect(string path, bool economizeSpace = false);
    void SaveSettings(int timeoutSeconds);
    void SuppressTray(int session);
    void ResumeTray(int session);
    void SetCloudRiskAcknowledgement(bool value) { }

    /// <summary>
    /// Callers can check this before the encrypted-protection calls, which otherwise throw.
    /// </summary>
    bool CanProtect() => false;
    void PrepareProtection(string password) => throw new NotSupportedException();
    void CompleteVerifiedRestoration(string path) => throw new NotSupportedException();
    void ProtectEncrypted(ControlRequest request, int session) => throw new NotSupportedException();
    void ResumeJob(string path, int session) => throw new NotSupportedException();
    void PauseJob(string path, int session) => throw new NotSupportedException();
    void CancelJob(string path, int session) => throw new NotSupportedException();
    int ClearJobHistory() => throw new NotSupportedException();
    FolderRemovalPreview PrepareFolderRemoval(string path, bool deleteRemnants)
        => throw new NotSupportedException();
    string ConfirmFolderRemoval(string path, string token, bool deleteRemnants)
        => throw new NotSupportedException();
}
