/*
 * Marks each listed item as either a folder or a virtual disk.
 */
using RalviTia.VirtualDisks;

namespace RalviTia;

internal enum ListedItemKind
{
    Folder,
    VirtualDisk
}
