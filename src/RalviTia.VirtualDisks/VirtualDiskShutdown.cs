/*
 * Closes every mount the caller owns, keeping its letter as preferred and resetting the mount
 * state so the record reads as closed or detached.
 */
using System;
using System.Collections.Generic;
namespace RalviTia.VirtualDisks;

internal static class VirtualDiskShutdown
{
 public static void SuspendOwnMounts(IEnumerable<VirtualDiskRecord>records,Func<string,bool>ownsMount,Action<VirtualDiskRecord>close)
 {
  foreach(var r in records)
   if(ownsMount(r.Id)){if(r.Letter.Length==1)r.PreferredLetter=r.Letter;close(r);r.Mounted=false;r.Letter="";r.Phase=r.Attached?"Anexada; cofre fechado para atualização":"Desanexada";}
 }
}
