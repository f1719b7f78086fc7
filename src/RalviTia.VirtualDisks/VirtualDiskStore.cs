/*
 * Stores the virtual disk records as JSON in one file; Load validates the file, and Change does a
 * read-modify-write under the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RalviTia.VirtualDisks;

internal sealed class VirtualDiskStore(string path)
{
 readonly object gate=new();
 public List<VirtualDiskRecord>Load()
 {
  lock(gate)
  {
   if(!File.Exists(path))return[];
   if(new FileInfo(path).Length>4*VirtualDiskPolicy.MiB)throw new InvalidDataException("Cadastro de unidades muito grande.");
   using var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);
   var r=JsonSerializer.Deserialize<List<VirtualDiskRecord>>(f)??throw new InvalidDataException("Cadastro de unidades inválido.");
   // Rejects the whole file if any id is not a 32-digit GUID, an owner is empty or longer than 256
   // characters, a path is over 1024 characters, or ids repeat.
   if(r.Any(x=>!Guid.TryParseExact(x.Id,"N",out _)||x.OwnerSid.Length is<=0or>256||x.ImagePath.Length>1024)||r.Select(x=>x.Id).Distinct().Count()!=r.Count)throw new InvalidDataException("Cadastro de unidades contém identificadores inválidos.");
   return r;
  }
 }
 public void Change(Action<List<VirtualDiskRecord>>action)
 {
  lock(gate)
  {
   // Calling Load while holding the lock works because C# locks are reentrant on the same thread.
   var r=Load();
   action(r);
   Directory.CreateDirectory(Path.GetDirectoryName(path)!);
   // A uniquely named temp file is flushed to disk and then moved over the target; finally removes
   // the temp file only if the move did not happen.
   var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
   try
   {
    using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(f,r);f.Flush(true);}
    File.Move(tmp,path,true);
   }finally{File.Delete(tmp);}
  }
 }
}
