/*
 * Rewrites a record's attachment, mount, letter and status fields from a freshly observed volume
 * list, using one selected volume to fill the summary.
 */
using System.Collections.Generic;
using System.Linq;
namespace RalviTia.VirtualDisks;

internal static class VirtualDiskReconciliation
{
 public static void Apply(VirtualDiskRecord r,bool attached,List<VirtualDiskVolume>volumes,string ownVaultLetter="")
 {
  // The current letter is kept as preferred before it is cleared on the next line.
  if(r.Letter.Length==1)r.PreferredLetter=r.Letter;
  r.Attached=attached;r.Mounted=false;r.Letter="";r.Volumes=attached?volumes:new();
  if(!attached){r.Phase=r.Ready?"Desanexada":"Criação incompleta; use Retomar criação";return;}
  // If the stored partition is absent, the only volume is used as a fallback; with two volumes and
  // no match, nothing is selected.
  var sel=volumes.FirstOrDefault(v=>v.Partition==r.SelectedPartition)??(volumes.Count==1?volumes[0]:null);
  if(sel!=null)
  {
   r.SelectedPartition=sel.Partition;r.VolumeLabel=sel.Label;
   if(sel.FileSystem.Length>0&&sel.FileSystem is not("Unknown"or"RAW"))r.FileSystem=sel.FileSystem;
   if(sel.Protection is "bitlocker"or"pasta"or"none")r.Encryption=sel.Protection;
  }
  // A vault letter owned by the caller wins; otherwise pasta disks are never marked mounted here.
  if(ownVaultLetter.Length==1){r.Mounted=true;r.PreferredLetter=r.Letter=ownVaultLetter;}
  else if(r.Encryption!="pasta"&&sel!=null)
  {
   if(sel.Letter.Length==1&&char.IsAsciiLetter(sel.Letter[0]))r.PreferredLetter=sel.Letter;
   // A locked volume still records its letter as preferred but does not count as mounted.
   if(!sel.Locked&&sel.Letter.Length==1&&char.IsAsciiLetter(sel.Letter[0])){r.Mounted=true;r.PreferredLetter=r.Letter=sel.Letter;}
  }
  r.Phase=r.Mounted?"Montada":r.Ready?"Anexada; conteúdo desmontado ou bloqueado":"Criação incompleta; use Retomar criação";
 }
}
