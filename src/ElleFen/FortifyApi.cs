/*
 * The mod's own helper around the game. Init registers a mod and hooks the game's load, menu and
 * save. Frame, called once a frame in game, notices a newly loaded save, reads the mod's data for it
 * (a JSON file named after the mod's id in the save's folder) and raises AfterLoad. The game's save
 * raises BeforeSave and then writes that file. It also reads keys, tells a guest from a host, and
 * shows notifications.
 */
using System.Reflection;
using System.Text.Json;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;

namespace ElleFen;

internal static class FortifyApi
{
    public static event Action? AfterLoad, BeforeSave;
    /// <summary>
    /// True from the frame that read the loaded save's data until the game leaves that save.
    /// </summary>
    public static bool DataReady { get; private set; }
    static MelonMod _mod = null!;
    static string _id = "";
    static bool _loaded;
    static Dictionary<string, string> _data = new();

    /// <summary>
    /// Throws when a mod named in needs isn't loaded.
    /// </summary>
    public static void Init(MelonMod mod, string id, string name, string[] needs)
    {
        if (needs.FirstOrDefault(n => !AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetCustomAttribute<MelonInfoAttribute>()?.Name == n)) is { } missing) throw new InvalidOperationException($"{name} needs the mod {missing}");
        _mod = mod;
        _id = id;
        LoadManager.Instance.onLoadComplete += () => _loaded = true;
        LoadManager.Instance.onPreSceneChange += () => DataReady = false;
        SaveManager.Instance.onSaveStart += Save;
    }

    public static bool InGame => LoadManager.Instance.IsGameLoaded;
    public static bool IsGuest => Lobby.Instance.IsInLobby && !Lobby.Instance.IsHost;
    public static bool DevKeys => MelonDebug.IsEnabled();
    public static bool KeyHeld(KeyCode key) => Input.GetKey(key);
    public static bool KeyDown(KeyCode key) => Input.GetKeyDown(key);

    static string DataFile => Path.Combine(LoadManager.Instance.LoadedGameFolderPath, _id + ".json");

    public static void Frame()
    {
        if (!_loaded) return;
        _loaded = false;
        // A missing or unreadable file gives this save no data, as in a new game.
        try { _data = File.Exists(DataFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(DataFile)) ?? new() : new(); }
        catch (Exception e) { _data = new(); _mod.LoggerInstance.Warning($"{_id}: the save's data couldn't be read ({e.Message})."); }
        DataReady = true;
        AfterLoad?.Invoke();
    }

    /// <summary>
    /// Nothing is written before the save's data was read, so it can't be overwritten by an empty set.
    /// </summary>
    static void Save()
    {
        if (!DataReady) return;
        BeforeSave?.Invoke();
        File.WriteAllText(DataFile, JsonSerializer.Serialize(_data));
    }

    public static string? GetData(string key) => _data.TryGetValue(key, out var value) ? value : null;
    public static void SetData(string key, string value) => _data[key] = value;

    public static void Notify(string title, string text)
    {
        NotificationsManager.Instance.SendNotification(title, text);
        _mod.LoggerInstance.Msg($"{title}: {text}");
    }
}
