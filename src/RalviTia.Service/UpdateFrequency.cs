/*
 * Lists update schedules; the converter attribute makes JSON serialization read and write them by
 * name rather than by number.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Serialization;
using RalviTia.VirtualDisks;

namespace RalviTia;

[JsonConverter(typeof(JsonStringEnumConverter<UpdateFrequency>))]
internal enum UpdateFrequency
{
    Manual,
    OnStartup,
    Daily,
    Weekly,
    Monthly
}
