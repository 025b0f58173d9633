/*
 * The game's own phone state, which holds the story's lines and its call back while the player is
 * busy with it.
 */
using Il2CppScheduleOne.Calling;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone;

namespace SnitchMod;

internal static partial class Story
{
    /// <summary>
    /// Why the phone is busy, or null. A call on the screen holds back everything; for our own
    /// call, a call already queued holds it back too.
    /// </summary>
    static string? VanillaBusy(bool call) =>
        Singleton<CallInterface>.Instance?.ActiveCallData != null ? "a call is on the phone screen"
        : call && Singleton<CallManager>.Instance?.QueuedCallData != null ? "another call is queued" : null;
}
