/*
 * Stand-in for the game's own IL2CPP types (Il2CppScheduleOne): a plain stand-in, not the game,
 * with only the members that the mod and the S1API stand-in use. It holds the state that the host
 * example sets (day and clock, sleep, owned properties, dealers, the player's place, the phone, the
 * lobby, the loaded save's folder) and prints what the mod makes happen.
 */
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> where T : Singleton<T>, new()
    {
        public static T Instance { get; } = new();
    }
}

namespace Il2CppScheduleOne.ScriptableObjects
{
    public sealed class PhoneCallData
    {
        static long _made;
        /// <summary>Stands for the native object's address: one per call.</summary>
        public IntPtr Pointer { get; } = (IntPtr)Interlocked.Increment(ref _made);
        public string Caller = "";
        public readonly List<string> Stages = new();
        /// <summary>Set once the last stage is written: the call ends after it.</summary>
        public bool Completed;
    }
}

namespace Il2CppScheduleOne.Calling
{
    using Il2CppScheduleOne.ScriptableObjects;

    public sealed class CallManager : DevUtilities.Singleton<CallManager>
    {
        public PhoneCallData? QueuedCallData;
        public void QueueCall(PhoneCallData call) { QueuedCallData = call; Console.WriteLine($"[phone] {call.Caller} is calling (pickup, hangup)"); }
        public void ClearQueuedCall() { QueuedCallData = null; Console.WriteLine("[phone] the ringing stopped"); }
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    using Il2CppScheduleOne.Calling;
    using Il2CppScheduleOne.ScriptableObjects;

    /// <summary>The phone's call screen.</summary>
    public sealed class CallInterface : DevUtilities.Singleton<CallInterface>
    {
        public PhoneCallData? ActiveCallData;

        /// <summary>Answers the ringing call and shows its stages.</summary>
        public void PickUp()
        {
            var cm = CallManager.Instance;
            if (cm.QueuedCallData == null) { Console.WriteLine("[phone] nothing is ringing"); return; }
            ActiveCallData = cm.QueuedCallData;
            cm.QueuedCallData = null;
            foreach (var s in ActiveCallData.Stages) Console.WriteLine($"[call] {ActiveCallData.Caller}: {s}");
            if (ActiveCallData.Completed) Console.WriteLine("[phone] the call is over (hangup)");
        }

        public void HangUp() { if (ActiveCallData != null) Console.WriteLine("[phone] call ended"); ActiveCallData = null; }
    }
}

namespace Il2CppScheduleOne.UI
{
    public sealed class NotificationsManager : DevUtilities.Singleton<NotificationsManager>
    {
        public void SendNotification(string title, string subtitle) => Console.WriteLine($"[notification] {title}: {subtitle}");
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public sealed class TimeManager : DevUtilities.Singleton<TimeManager>
    {
        public int ElapsedDays, CurrentTime = 700;
        public bool SleepInProgress;
    }
}

namespace Il2CppScheduleOne.Law
{
    public sealed class LawController : DevUtilities.Singleton<LawController>
    {
        public float Intensity;
        public void ChangeInternalIntensity(float change)
        {
            Intensity = Math.Clamp(Intensity + change, 0f, 1f);
            Console.WriteLine($"[law] intensity {change:+0.00;-0.00} -> {Intensity:0.00}");
        }
    }

    public sealed class LawManager : DevUtilities.Singleton<LawManager>
    {
        public void PoliceCalled(PlayerScripts.Player target) => Console.WriteLine($"[police] called on the player at {target.transform.position}");
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public sealed class Player : Component
    {
        public static Player? Local = new();
    }
}

namespace Il2CppScheduleOne.Property
{
    public sealed class Property : Component
    {
        public static readonly List<Property> OwnedProperties = new();
        public string PropertyName = "";
    }
}

namespace Il2CppScheduleOne.Economy
{
    public sealed class Dealer
    {
        public static readonly List<Dealer> AllPlayerDealers = new();
        public string FirstName = "";
        public bool IsRecruited;
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public static class NPCManager
    {
        /// <summary>The game's own characters, by ID, first and last name.</summary>
        public static readonly List<(string ID, string First, string Last)> NPCRegistry = new() { ("uncle_nelson", "Uncle", "Nelson") };
    }
}

namespace Il2CppScheduleOne.Networking
{
    public sealed class Lobby : DevUtilities.Singleton<Lobby>
    {
        public bool IsInLobby, IsHost = true;
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public sealed class LoadManager : DevUtilities.Singleton<LoadManager>
    {
        public bool IsGameLoaded;
        public string LoadedGameFolderPath = "";
        public event Action? onLoadComplete, onPreSceneChange;

        /// <summary>Loads the save in a folder; an empty or new folder is a new game.</summary>
        public void StartGame(string folder)
        {
            if (IsGameLoaded) onPreSceneChange?.Invoke();
            Directory.CreateDirectory(folder);
            LoadedGameFolderPath = folder;
            IsGameLoaded = true;
            Console.WriteLine($"[game] loaded {folder}");
            onLoadComplete?.Invoke();
        }

        public void ExitToMenu()
        {
            onPreSceneChange?.Invoke();
            IsGameLoaded = false;
            Console.WriteLine("[game] main menu");
        }
    }

    public sealed class SaveManager : DevUtilities.Singleton<SaveManager>
    {
        /// <summary>Raised first; the listeners write their own files into the save's folder.</summary>
        public event Action? onSaveStart;

        public void Save()
        {
            if (!LoadManager.Instance.IsGameLoaded) { Console.WriteLine("[game] no save is loaded"); return; }
            onSaveStart?.Invoke();
            Console.WriteLine($"[game] saved {LoadManager.Instance.LoadedGameFolderPath}");
        }
    }
}
