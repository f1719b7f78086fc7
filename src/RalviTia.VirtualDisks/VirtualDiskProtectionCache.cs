/*
 * Remembers each record's partition protection kinds and uses them to hint volumes whose detected
 * protection is inconclusive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace RalviTia.VirtualDisks;

internal static class VirtualDiskProtectionCache
{
 public static string Known(VirtualDiskRecord r,VirtualDiskVolume v)=>r.KnownPartitions.FirstOrDefault(p=>p.Partition==v.Partition&&p.VolumePath.Equals(v.VolumePath,StringComparison.OrdinalIgnoreCase))?.Protection??"auto";
 /// <summary>
 /// A volume seen as auto or none becomes pasta only if it was remembered as pasta and is not
 /// locked.
 /// </summary>
 public static void ApplyHints(VirtualDiskRecord r,IEnumerable<VirtualDiskVolume>values){foreach(var v in values)if((v.Protection is "auto"or"none")&&Known(r,v)=="pasta"&&!v.Locked)v.Protection="pasta";}
 /// <summary>
 /// Only definite kinds are stored, and an older entry with the same partition number is replaced
 /// even if its volume path differs.
 /// </summary>
 public static void Remember(VirtualDiskRecord r,IEnumerable<VirtualDiskVolume>values){foreach(var v in values.Where(v=>v.Protection is "none"or"pasta"or"bitlocker")){r.KnownPartitions.RemoveAll(p=>p.Partition==v.Partition);r.KnownPartitions.Add(new(v.Partition,v.VolumePath,v.Protection));}}
}
