/*
 * Small enums for item symbols, protection path rules, button emphasis, listed item kinds and
 * update frequency.
 */
using System.Text.Json.Serialization;

namespace RalviTia;

enum ItemSymbol { Folder, Disk, Activity }
enum ProtectionPathRuleKind { EssentialTree, StandardContainer, CloudTree }
enum ButtonEmphasis { Normal, Primary, Positive, Caution }
enum ListedItemKind { Folder, VirtualDisk }

/// <summary>
/// Serialized to JSON as the member name, so renaming a member changes the stored text.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<UpdateFrequency>))]
enum UpdateFrequency { Manual, OnStartup, Daily, Weekly, Monthly }
