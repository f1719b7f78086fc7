/*
 * Coordinates virtual disk images for each owner account: it registers, creates, attaches, mounts,
 * unmounts, repairs, forgets and deletes them, and keeps their records in the shared store. Public
 * methods validate and change state while holding one lock. Long operations run as background
 * jobs, one per record, and a single-slot queue lets only one of them reach the backend at a time.
 * Deletion and repair are two-step: a prepare call issues a five-minute, single-use challenge
 * bound to record, owner and session, which the confirm call must present. StopAsync and
 * ReconcileAtStartup set a quiescing flag that rejects new operations until they finish.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace RalviTia.VirtualDisks;

/// <summary>
/// The status callback receives the record, a state name ("Queued", "Running", "Completed",
/// "Paused" or "Failed"), progress and an error text. The clock parameter replaces UtcNow for
/// challenge expiry when supplied.
/// </summary>
internal sealed class VirtualDiskCoordinator(VirtualDiskStore store, IVirtualDiskBackend backend, Action<VirtualDiskRecord, string, VirtualDiskProgress, string> status, CancellationToken stop, Func<DateTimeOffset>? clock = null)
{
    /// <summary>
    /// Running job per record Id. An entry here makes Start, Forget, PrepareDelete and the repair
    /// methods refuse that record, and Run's finally removes it.
    /// </summary>
    readonly ConcurrentDictionary<string, Task> jobs = new();
    /// <summary>
    /// Cancellation source per running record Id, each linked to the service stop token, so
    /// stopping the service also cancels every job.
    /// </summary>
    readonly ConcurrentDictionary<string, CancellationTokenSource> cancellations = new();
    /// <summary>
    /// Single slot, so across all records only one backend operation runs at a time; other jobs
    /// wait in "Queued".
    /// </summary>
    readonly SemaphoreSlim diskQueue = new(1, 1);
    /// <summary>
    /// Guards quiescing, discardingOwners, challenges, repairs and the check-then-add sequences on
    /// jobs. Monitor locks are reentrant, which lets Resolve call Add and ConfirmRepair call Start
    /// while already holding it.
    /// </summary>
    readonly object gate = new();
    bool quiescing;
    readonly HashSet<string> discardingOwners = new();
    readonly Dictionary<string, (string Id,string Owner,int Session,string Identity,DateTimeOffset Expires)> challenges = new();
    /// <summary>
    /// Unlike delete challenges, repair challenges store the full inspected image information, so
    /// ConfirmRepair can detect any change since PrepareRepair.
    /// </summary>
    readonly Dictionary<string, (string Id,string Owner,int Session,ImageInformation Expected,DateTimeOffset Expires)> repairs = new();
    void RequireAvailable() { if (quiescing || stop.IsCancellationRequested) throw new IOException("O serviço está conferindo as unidades ou preparando a parada. Aguarde antes de iniciar outra operação."); }
    void RequireOwnerAvailable(string owner) { RequireAvailable(); if (discardingOwners.Contains(owner)) throw new IOException("Aguarde o descarte das operações de unidades virtuais terminar."); }
    DateTimeOffset Now => clock?.Invoke() ?? DateTimeOffset.UtcNow;
    public VirtualDiskRecord Find(string id, string owner) => store.Load().SingleOrDefault(x => x.Id == id && x.OwnerSid == owner) ?? throw new IOException("Unidade não cadastrada para esta conta.");
    /// <summary>
    /// With pageSize 1, page n returns only the n-th record of the owner. For example, with 3
    /// records, page 1 returns the second record and reports more (3 &gt; 2), while page 2 reports
    /// none (3 &gt; 3 is false).
    /// </summary>
    public VirtualDiskPage Page(string owner, int page)
    {
        if (page is < 0 or > 100_000) throw new ArgumentException("Página inválida.");
        const int pageSize=1;
        var all=store.Load().Where(x=>x.OwnerSid==owner).ToList(); var selected=all.Skip(page*pageSize).Take(pageSize).ToList();
        // Volume and partition lists are emptied, and errors are cut to 512 characters, to keep
        // the page response small.
        foreach(var drive in selected){drive.Volumes=new();drive.KnownPartitions=new();if(drive.Error.Length>512)drive.Error=drive.Error[..512];}
        return new(selected, all.Count>page*pageSize+pageSize);
    }
    public VirtualDiskRecord Add(string path, string owner, int session)
    {
        lock (gate)
        {
            RequireOwnerAvailable(owner);
            VirtualDiskPolicy.ValidateImagePath(path, null);
            var info=backend.Inspect(path, owner, session);
            // Format is the extension without its dot, lowercased, so "D:\x.VHDX" gives "vhdx".
            var r = new VirtualDiskRecord{OwnerSid=owner,Session=session,ImagePath=path,ImageIdentity=info.Identity,NativeId=info.NativeId,NativeIdVersion=info.NativeIdVersion,Capacity=info.Capacity,Format=Path.GetExtension(path)[1..].ToLowerInvariant(),FileSystem="Identificar ao montar",Ready=true,Attached=info.Attached};
            // The duplicate check runs inside the store change against the current list. An image
            // counts as already added when the same owner has it under the same path
            // (case-insensitive) or the same identity, even if it was renamed.
            store.Change(all=>{ if(all.Any(x=>x.OwnerSid==owner&&(x.ImagePath.Equals(path,StringComparison.OrdinalIgnoreCase)||x.ImageIdentity==info.Identity)))throw new IOException("Essa imagem já está na lista."); all.Add(r); });
            return r;
        }
    }
    public VirtualDiskRecord Resolve(string path, string owner, int session)
    {
        lock (gate)
        {
            RequireOwnerAvailable(owner);
            VirtualDiskPolicy.ValidateImagePath(path, null);
            // An existing record is reused as is, with only its Session replaced on the returned
            // object. Otherwise the image is inspected and added.
            var found = store.Load().FirstOrDefault(r => r.OwnerSid == owner && r.ImagePath.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (found is not null) { found.Session = session; return found; }
            return Add(path, owner, session);
        }
    }
    public VirtualDiskRecord Create(VirtualDiskRequest request, string owner, int session, string password, string recovery)
    {
        lock (gate)
        {
            RequireOwnerAvailable(owner);
            request.ImagePath=VirtualDiskPolicy.CompleteImagePath(request.ImagePath, request.Format);
            VirtualDiskPolicy.ValidateCreate(request, backend.Available(request.ImagePath), password, recovery);
            var r = new VirtualDiskRecord{OwnerSid=owner,Session=session,ImagePath=request.ImagePath,Capacity=request.Capacity,Format=request.Format,FileSystem=request.FileSystem,VolumeLabel=request.VolumeLabel,Dynamic=request.Dynamic,Encryption=request.Encryption,BitLockerMode=request.BitLockerMode,CreatedByProgram=true,Phase="Queued",MountAfterCreateLetter=request.Letter,PreferredLetter=request.Letter};
            // Unlike Add, this path check spans all owners, because the file is about to be
            // created.
            store.Change(all=>{ if(all.Any(x=>x.ImagePath.Equals(r.ImagePath,StringComparison.OrdinalIgnoreCase)))throw new IOException("Já existe um cadastro para esse caminho."); all.Add(r); });
            Start(r,"create",password,recovery); return r;
        }
    }
    /// <summary>
    /// Runs synchronously only up to scheduling. The operation itself runs in Run, and its outcome
    /// is reported through the status callback, not to the caller.
    /// </summary>
    public void Start(VirtualDiskRecord record, string action, string password="", string recovery="", string letter="")
    {
        lock(gate)
        {
            RequireOwnerAvailable(record.OwnerSid);
            if(jobs.ContainsKey(record.Id))throw new IOException("Uma operação dessa unidade já está em andamento.");
            if(action is not("create" or "attach" or "mount" or "unmount" or "eject" or "refresh" or "repair"))throw new ArgumentException("Operação de unidade inválida.");
            // Create is allowed only for program-created records whose creation has not finished,
            // which makes it the resume path after an interruption.
            if(action=="create"&&(!record.CreatedByProgram||record.Ready))throw new IOException("Essa imagem não possui criação pendente.");
            if(action=="mount"){if(!record.Ready)throw new IOException("Conclua a criação antes de montar.");VirtualDiskPolicy.Letter(letter);}
            // A JobId that is not a 32-hex-digit GUID is replaced, and a valid one is kept across
            // retries.
            if(!Guid.TryParseExact(record.JobId,"N",out _))record.JobId=Guid.NewGuid().ToString("N");
            record.LastAction=action; record.Error="";
            // The record must still exist in the store, otherwise the job is never started.
            store.Change(all=>{var index=all.FindIndex(x=>x.Id==record.Id); if(index<0)throw new IOException("Cadastro removido."); all[index]=record;});
            var cancel=CancellationTokenSource.CreateLinkedTokenSource(stop); cancellations[record.Id]=cancel;
            // The job first awaits this signal, so Run cannot begin before its task is stored in
            // jobs. Because continuations run asynchronously, SetResult does not execute the job
            // inline on the thread that holds the lock.
            var ready=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var job=Task.Run(async ()=>{await ready.Task;await Run(record,action,password,recovery,letter,cancel.Token);});
            jobs[record.Id]=job; ready.SetResult();
        }
    }
    /// <summary>
    /// Each progress report stores the stage in Phase, saves the record and forwards it as
    /// "Running". Every exit path ends in a saved record and one final status: Completed, Paused or
    /// Failed.
    /// </summary>
    async Task Run(VirtualDiskRecord r, string action, string password, string recovery, string letter, CancellationToken token)
    {
        bool entered=false;
        try{
            status(r,"Queued",new("Aguardando operação de disco",null),"");
            // The flag records that the slot was taken, so the finally releases it only in that
            // case. Cancellation while waiting skips the release.
            await diskQueue.WaitAsync(token); entered=true; token.ThrowIfCancellationRequested();
            if(action=="create"){
                await backend.Create(r,password,recovery,p=>{r.Phase=p.Stage;Save();status(r,"Running",p,"");},token);
                r.Ready=true;Save();
                // Mount after create happens only when a single-letter drive was requested. The
                // letter is cleared after success, so a resumed create does not mount again.
                if(r.MountAfterCreateLetter.Length==1){r.Phase="Imagem criada; montando em "+r.MountAfterCreateLetter+":";Save();status(r,"Running",new("Imagem criada; montando em "+r.MountAfterCreateLetter+":",null),"");await backend.Mount(r,r.MountAfterCreateLetter,password,p=>{r.Phase=p.Stage;Save();status(r,"Running",p,"");},token);r.MountAfterCreateLetter="";}
            }else if(action=="refresh")await backend.Refresh(r,p=>{r.Phase=p.Stage;Save();status(r,"Running",p,"");},token,false,false,true);
            else if(action is "eject" or "unmount")await backend.Unmount(r,action=="eject",p=>{r.Phase=p.Stage;Save();status(r,"Running",p,"");},token);
            else if(action=="repair"){
                // Repair detaches the image fully and drops backend knowledge of it. It then
                // re-inspects the file and compares it with the values ConfirmRepair wrote to the
                // record before attaching again.
                await backend.Unmount(r,true,p=>{r.Phase=p.Stage;Save();status(r,"Running",p,"");},token);
                backend.Forget(r);
                var current=backend.Inspect(r.ImagePath,r.OwnerSid,r.Session);
                if(current.Identity!=r.ImageIdentity||current.NativeId!=r.NativeId||current.NativeIdVersion!=r.NativeIdVersion||current.Capacity!=r.Capacity)
                    throw new IOException("A imagem mudou novamente durante a correção. O arquivo e o cadastro foram preservados; repita Corrigir para conferir.");
                await backend.Attach(r,p=>{r.Phase=p.Stage;Save();status(r,"Running",p,"");},token);
            }else{backend.VerifyIdentity(r,true);
                if(action=="attach")await backend.Attach(r,p=>{r.Phase=p.Stage;Save();status(r,"Running",p,"");},token);
                else if(action=="mount")await backend.Mount(r,letter,password,p=>{r.Phase=p.Stage;Save();status(r,"Running",p,"");},token);
            }
            // The final phase text comes from the backend-updated flags. Mounted takes precedence
            // over Attached.
            r.Phase=r.Mounted?"Montada":r.Attached?"Anexada; conteúdo desmontado":"Desanexada";
            r.Error="";
            Save();status(r,"Completed",new(r.Phase,100),"");
        }catch(OperationCanceledException) when(token.IsCancellationRequested){
            r.Phase=action=="create"?"Interrompida; use Retomar criação":"Interrompida; repita a ação na lista de unidades";
            r.Error="A operação foi interrompida. A imagem e o cadastro foram preservados.";
            Save();status(r,"Paused",new(r.Phase,null),r.Error);
        }catch(OperationCanceledException){
            var phase=r.Phase;
            r.Phase="Operação não concluída";
            r.Error="Um componente do Windows interrompeu a operação sem um pedido de cancelamento. Etapa: "+phase+". Use Atualizar status e tente Montar conteúdo novamente; a imagem e o cadastro foram preservados.";
            Save();status(r,"Failed",new(r.Phase,null),r.Error);
        }catch(Exception ex){r.Phase="Operação não concluída";r.Error=ex.Message.Length<=1024?ex.Message:ex.Message[..1024];Save();status(r,"Failed",new(r.Phase,null),r.Error);}
        finally{if(entered)diskQueue.Release();lock(gate){jobs.TryRemove(r.Id,out _);if(cancellations.TryRemove(r.Id,out var source))source.Dispose();}}
        // Replaces the stored record by Id with this job's copy, and fails if the record was
        // removed meanwhile.
        void Save()=>store.Change(all=>{var index=all.FindIndex(x=>x.Id==r.Id); if(index<0)throw new IOException("Cadastro removido durante a operação."); all[index]=r;});
    }
    /// <summary>
    /// Find throws for records of another owner, so one account cannot cancel another's job. A
    /// record without a running job is left unchanged.
    /// </summary>
    public void Cancel(string id,string owner){lock(gate){Find(id,owner);if(cancellations.TryGetValue(id,out var source))source.Cancel();}}
    /// <summary>
    /// Marks the owner as discarding, cancels their jobs and waits for them. It then clears JobId
    /// and Error and resets each phase from the record's flags. The returned count comes from
    /// discardStatuses, which runs under the lock.
    /// </summary>
    public async Task<int> DiscardAllAsync(string owner,Func<int> discardStatuses)
    {
        Task[] active;
        lock(gate)
        {
            RequireOwnerAvailable(owner);
            var ids=store.Load().Where(r=>r.OwnerSid==owner).Select(r=>r.Id).ToHashSet();
            active=jobs.Where(j=>ids.Contains(j.Key)).Select(j=>j.Value).ToArray();
            discardingOwners.Add(owner);
            // If cancelling throws, the owner mark is removed before rethrowing, so the owner is
            // not left blocked.
            try{foreach(var id in ids)if(cancellations.TryGetValue(id,out var source))source.Cancel();}
            catch{discardingOwners.Remove(owner);throw;}
        }
        try
        {
            await Task.WhenAll(active);
            lock(gate)
            {
                store.Change(all=>{foreach(var r in all.Where(r=>r.OwnerSid==owner)){r.JobId="";r.Error="";r.Phase=!r.Ready?"Criação incompleta; use Retomar criação":r.Mounted?"Montada":r.Attached?"Anexada; atualize as partições":"Atualize a anexação para conferir o estado";}});
                return discardStatuses();
            }
        }
        finally{lock(gate)discardingOwners.Remove(owner);}
    }
    /// <summary>
    /// Removes only the record and backend knowledge, never the image file. It is refused while a
    /// job runs or the image is mounted.
    /// </summary>
    public void Forget(string id,string owner){lock(gate){RequireOwnerAvailable(owner);var r=Find(id,owner);if(jobs.ContainsKey(id)||r.Mounted)throw new IOException("Desmonte o conteúdo e aguarde a operação terminar antes de remover o cadastro.");backend.Forget(r);store.Change(all=>all.RemoveAll(x=>x.Id==id&&x.OwnerSid==owner));}}
    public DeleteChallenge PrepareDelete(string id,string owner,int session)
    {
        lock(gate)
        {
            RequireOwnerAvailable(owner);
            var r=Find(id,owner);
            if(jobs.ContainsKey(id)||r.Mounted)throw new IOException("Desmonte a unidade e aguarde as operações antes de apagar.");
            // Identity is verified and stored before the challenge is issued, so the challenge
            // binds to the current identity.
            r.Session=session;backend.VerifyIdentity(r,false);store.Change(all=>{var index=all.FindIndex(x=>x.Id==r.Id);if(index>=0)all[index]=r;});
            foreach(var expired in challenges.Where(x=>x.Value.Expires<=Now).Select(x=>x.Key).ToArray())challenges.Remove(expired);
            // 16 random bytes give a 32-character hex token, valid for five minutes.
            var challenge=Convert.ToHexString(RandomNumberGenerator.GetBytes(16));var expires=Now.AddMinutes(5);
            challenges[challenge]=(id,owner,session,r.ImageIdentity,expires);
            return new(challenge,r.ImagePath,expires);
        }
    }
    public void ConfirmDelete(string id,string owner,int session,string challenge)
    {
        lock(gate)
        {
            RequireOwnerAvailable(owner);
            // Remove consumes the challenge even when another check fails, so each challenge works
            // at most once.
            if(!challenges.Remove(challenge,out var expected)||expected.Id!=id||expected.Owner!=owner||expected.Session!=session||expected.Expires<=Now)throw new IOException("A confirmação de exclusão expirou ou não pertence a essa unidade/sessão. Repita as duas confirmações.");
            RequireAvailable();
            // Deletion also stops if a job started, the image was mounted, or the identity changed
            // since PrepareDelete.
            var r=Find(id,owner);if(jobs.ContainsKey(id)||r.Mounted||r.ImageIdentity!=expected.Identity)throw new IOException("O estado da unidade mudou. Nada foi apagado.");
            r.Session=session;backend.VerifyIdentity(r,false);backend.Delete(r);store.Change(all=>all.RemoveAll(x=>x.Id==id&&x.OwnerSid==owner));
        }
    }
    /// <summary>
    /// Rejected while another stop or a discard is in progress. Quiescing stays set during the wait
    /// and the optional finish callback, and clears afterward even on failure.
    /// </summary>
    public async Task StopAsync(Func<Task>? finish=null)
    {
        Task[] active;
        lock(gate)
        {
            if(quiescing||discardingOwners.Count>0)throw new IOException("Aguarde a parada ou o descarte de operações em preparação.");
            quiescing=true;
            foreach(var source in cancellations.Values)source.Cancel();
            active=jobs.Values.ToArray();
        }
        try{await Task.WhenAll(active);if(finish is not null)await finish();}
        finally{lock(gate)quiescing=false;}
    }

    public bool Busy(string id)=>jobs.ContainsKey(id);
    public RepairChallenge PrepareRepair(string id,string owner,int session)
    {
        lock(gate)
        {
            RequireOwnerAvailable(owner);
            var r=Find(id,owner); if(jobs.ContainsKey(id))throw new IOException("Aguarde ou interrompa a operação antes de corrigir.");
            if(!r.Ready)throw new IOException("Esta imagem tem uma criação pendente. Use Retomar criação; Corrigir não formata imagens incompletas.");
            // When the identity differs, VerifyIdentity and VirtualDiskIdentity.Verify decide
            // whether the change may be accepted before the record is saved.
            var actual=backend.Inspect(r.ImagePath,owner,session);
            if(actual.Identity!=r.ImageIdentity){
                r.Session=session;
                backend.VerifyIdentity(r,true);
                VirtualDiskIdentity.Verify(r,actual,false);
                store.Change(all=>{var index=all.FindIndex(x=>x.Id==r.Id);if(index>=0)all[index]=r;});
            }
            foreach(var expired in repairs.Where(x=>x.Value.Expires<=Now).Select(x=>x.Key).ToArray())repairs.Remove(expired);
            var challenge=Convert.ToHexString(RandomNumberGenerator.GetBytes(16));var expires=Now.AddMinutes(5);
            repairs[challenge]=(id,owner,session,actual,expires);
            var upgraded=VirtualDiskIdentity.NeedsIdentifierUpgrade(r,actual);
            // The native-identifier-changed flag is false when the difference is an identifier
            // upgrade rather than a real change.
            return new(challenge,r.ImagePath,r.Capacity,actual.Capacity,!upgraded&&r.NativeId!=actual.NativeId,expires,upgraded);
        }
    }
    public void ConfirmRepair(string id,string owner,int session,string challenge)
    {
        lock(gate)
        {
            RequireOwnerAvailable(owner);
            if(!repairs.Remove(challenge,out var expected)||expected.Id!=id||expected.Owner!=owner||expected.Session!=session||expected.Expires<=Now)throw new IOException("A confirmação de correção expirou ou não pertence a esta unidade/sessão. Repita Corrigir.");
            var r=Find(id,owner); if(jobs.ContainsKey(id))throw new IOException("Uma operação já está em andamento.");
            // The image must match exactly what PrepareRepair saw, and its identity must match the
            // record.
            var actual=backend.Inspect(r.ImagePath,owner,session); if(actual!=expected.Expected||actual.Identity!=r.ImageIdentity)throw new IOException("A imagem mudou depois da conferência. Nada foi corrigido; repita Corrigir.");
            // The record takes the inspected values before Start saves it, and Run's repair step
            // checks the image against them again.
            r.NativeId=actual.NativeId;r.NativeIdVersion=actual.NativeIdVersion;r.Capacity=actual.Capacity;r.Session=session;r.MetadataChanged=false;r.MetadataChangeDetail="";
            Start(r,"repair");
        }
    }

    /// <summary>
    /// Rejects the call if a stop or another reconciliation is active, then holds quiescing
    /// throughout. All records are marked detached and unlettered, with the last letter kept as
    /// PreferredLetter. The backend then refreshes each record outside the lock.
    /// </summary>
    public async Task ReconcileAtStartup()
    {
        List<VirtualDiskRecord> records;
        lock(gate)
        {
            RequireAvailable();quiescing=true;records=store.Load();
            foreach(var r in records){if(r.Letter.Length==1)r.PreferredLetter=r.Letter;r.Attached=r.Mounted=false;r.Letter="";r.Phase="Conferindo estado no Windows";}
            store.Change(all=>{foreach(var r in records){var index=all.FindIndex(x=>x.Id==r.Id);if(index>=0)all[index]=r;}});
        }
        // A failure in one record is stored in that record and does not stop the others. Only a
        // service stop cancellation ends the loop early.
        try{foreach(var r in records){stop.ThrowIfCancellationRequested();try{await backend.Refresh(r,_=>{},stop,true,false,false);r.Error="";}catch(OperationCanceledException) when(stop.IsCancellationRequested){throw;}catch(Exception ex){r.Error=ex.Message.Length<=1024?ex.Message:ex.Message[..1024];r.Phase="Confira o estado da imagem";}store.Change(all=>{var index=all.FindIndex(x=>x.Id==r.Id);if(index>=0)all[index]=r;});}}
        finally{lock(gate)quiescing=false;}
    }
}
