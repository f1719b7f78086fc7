/*
 * Declares the operations a virtual disk backend offers over a VirtualDiskRecord: a free-space
 * query, image inspection, creation, mounting, attaching, unmounting, refreshing, forgetting,
 * deleting and identity checks. The long-running operations return tasks and take a progress
 * callback and a cancellation token. Inspection and the record-level operations are synchronous.
 */
using System;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
namespace RalviTia.VirtualDisks;

internal interface IVirtualDiskBackend
{
  long Available(string path);
  ImageInformation Inspect(string path,string owner,int session);
  Task Create(VirtualDiskRecord record,string password,string recovery,Action<VirtualDiskProgress>report,CancellationToken token);
  Task Mount(VirtualDiskRecord record,string letter,string password,Action<VirtualDiskProgress>report,CancellationToken token);
  Task Attach(VirtualDiskRecord record,Action<VirtualDiskProgress>report,CancellationToken token);
  Task Unmount(VirtualDiskRecord record,bool eject,Action<VirtualDiskProgress>report,CancellationToken token);
  Task Refresh(VirtualDiskRecord record,Action<VirtualDiskProgress>report,CancellationToken token,bool systemScan=false,bool requireNativeMatch=true,bool forceProtection=false);
  void Forget(VirtualDiskRecord record);
  void Delete(VirtualDiskRecord record);
  void VerifyIdentity(VirtualDiskRecord record,bool allowFileIdentityRefresh=false);
}
