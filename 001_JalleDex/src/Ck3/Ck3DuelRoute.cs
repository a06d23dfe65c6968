/*
 * Bundles about fifty named numbers, some long and most int, grouped by prefixes such as Pending,
 * Saved, Name, Widget, Entry and Type; the record only carries them and computes nothing.
 */
using JalleDex.Core;
namespace JalleDex.Ck3
{
    /// <summary>
    /// Parameters are positional, so callers passing them by position depend on this exact order;
    /// value equality compares all of them.
    /// </summary>
    public sealed record Ck3DuelRoute(
        long LocalPlayer, long PendingLock, int PendingArray, int PendingCapacity,
        int PendingCount, int RecordDefinition, int RecordRecipient, int RecordInstance,
        int ScopeRootType, int ScopeRootData, int SavedArray, int SavedCapacity,
        int SavedCount, int SavedStride, int SavedName, int SavedType, int SavedData,
        int DefinitionKey, int DefinitionType, int DefinitionWindow, long NameTable,
        int NameStrings, int NameCount, int NameLock, int NameStride, long Handler,
        int HandlerGfx, long IdlerGfxVtable, int GfxWindowManager, int ManagerWindows,
        int ManagerWindowCount, long EventWindowVtable, int WindowRoot, int WindowManager,
        int WindowInstance, int WidgetParent, int WidgetChildren, int WidgetChildCount,
        int WidgetFlags, int WidgetHidden, int CharacterTag, int VariableSlots,
        long SavedVariablesVtable, int StoreEntries, int StoreCount, int EntryStride,
        int EntryKey, int EntryType, int EntryPayload, int TypeValue, int TypeBool,
        int TypeFlag, int TypeCharacter, int TypeProvince)
    {
        /// <summary>
        /// Kept out of the constructor and init-only, so it stays zero unless an object initializer
        /// sets it.
        /// </summary>
        public int VariablePageBits { get; init; }
        /// <summary>
        /// Likewise zero by default.
        /// </summary>
        public int TypeActivity { get; init; }
    }
}
