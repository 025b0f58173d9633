/*
 * Stand-in for S1API, the modding library over the game, which can't be had here: a small working
 * replacement with only the members the mod calls, doing its work on the game stand-in. When a
 * save loads it makes the game's characters and one of each mod NPC type, and brings back each
 * character's texts and unanswered reply buttons from the save's Texts.json, which the game's save
 * writes. Texts are printed when sent (at once: the typing delay isn't played), and the host taps
 * their reply buttons through NPC.Tap.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppScheduleOne.Persistence;
using S1API.Messaging;

namespace S1API.Entities
{
    public sealed class NPCPrefabBuilder
    {
        internal string ID = "", Name = "";
        public NPCPrefabBuilder WithIdentity(string id, string firstName, string lastName) { ID = id; Name = $"{firstName} {lastName}"; return this; }
    }

    public class NPC
    {
        static readonly List<NPC> All = new();
        internal string ID = "", Name = "";
        /// <summary>The conversation, and the reply buttons it shows now.</summary>
        internal List<string> History = new();
        internal Response[]? Replies;

        protected NPC() { }

        public static NPC? Get(string id) => All.Find(n => n.ID == id);
        public virtual bool IsPhysical => true;
        protected virtual void ConfigurePrefab(NPCPrefabBuilder builder) { }
        protected virtual void OnCreated() { }
        /// <summary>Gets each reply button rebuilt from the save, which has no handler.</summary>
        protected virtual void OnResponseLoaded(Response response) { }

        public void SendTextMessage(string text, Response[]? responses = null, float delay = 1f, bool network = true)
        {
            History.Add($"{Name}: {text}");
            Console.WriteLine($"[text] {Name}: {text}");
            if (responses == null || responses.Length == 0) return;
            Replies = responses;
            foreach (var r in responses) Console.WriteLine($"    [reply] {r.Text}");
        }

        /// <summary>Taps the shown reply button with this label, ignoring case; false when none shows.</summary>
        public static bool Tap(string label)
        {
            foreach (var npc in All)
            {
                var r = npc.Replies?.FirstOrDefault(r => string.Equals(r.Label, label, StringComparison.OrdinalIgnoreCase));
                if (r == null) continue;
                npc.Replies = null;
                npc.History.Add("you: " + r.Text);
                Console.WriteLine($"[you] {r.Text}");
                r.OnTriggered?.Invoke();
                return true;
            }
            return false;
        }

        sealed record Chat(List<string> History, List<string[]> Replies);

        static string File(string folder) => Path.Combine(folder, "Texts.json");

        internal static void Loaded(string folder)
        {
            All.Clear();
            foreach (var (id, first, last) in Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry) All.Add(new NPC { ID = id, Name = $"{first} {last}" });
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(Types).Where(t => t.IsSubclassOf(typeof(NPC)) && !t.IsAbstract))
            {
                var npc = (NPC)Activator.CreateInstance(type, true)!;
                var b = new NPCPrefabBuilder();
                npc.ConfigurePrefab(b);
                (npc.ID, npc.Name) = (b.ID, b.Name);
                All.Add(npc);
                npc.OnCreated();
            }
            if (!System.IO.File.Exists(File(folder))) return;
            var chats = JsonSerializer.Deserialize<Dictionary<string, Chat>>(System.IO.File.ReadAllText(File(folder))) ?? new();
            foreach (var npc in All)
            {
                if (!chats.TryGetValue(npc.ID, out var chat)) continue;
                npc.History = chat.History;
                if (chat.Replies.Count == 0) continue;
                npc.Replies = chat.Replies.Select(r => new Response { Label = r[0], Text = r[1] }).ToArray();
                foreach (var r in npc.Replies) npc.OnResponseLoaded(r);
            }
        }

        static Type[] Types(Assembly a) { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>().ToArray(); } }

        internal static void Saved(string folder) => System.IO.File.WriteAllText(File(folder), JsonSerializer.Serialize(
            All.ToDictionary(n => n.ID, n => new Chat(n.History, (n.Replies ?? []).Select(r => new[] { r.Label, r.Text }).ToList()))));
    }

    public sealed class Player
    {
        internal readonly Il2CppScheduleOne.PlayerScripts.Player Game;
        Player(Il2CppScheduleOne.PlayerScripts.Player game) => Game = game;
        public static Player Local => new(Il2CppScheduleOne.PlayerScripts.Player.Local!);
    }

    /// <summary>Hooks the library to the game's load and save, as its patches do in the game.</summary>
    static class Hooks
    {
        [ModuleInitializer]
        internal static void Hook()
        {
            LoadManager.Instance.onLoadComplete += () => NPC.Loaded(LoadManager.Instance.LoadedGameFolderPath);
            SaveManager.Instance.onSaveStart += () => NPC.Saved(LoadManager.Instance.LoadedGameFolderPath);
        }
    }
}

namespace S1API.Messaging
{
    public sealed class Response
    {
        public string Label = "", Text = "";
        public Action? OnTriggered;
    }
}

namespace S1API.PhoneCalls
{
    using Il2CppScheduleOne.ScriptableObjects;
    using S1API.Entities;

    public abstract class PhoneCallDefinition
    {
        public PhoneCallData S1PhoneCallData { get; } = new();
        protected PhoneCallDefinition(NPC caller) => S1PhoneCallData.Caller = caller.Name;
        protected void AddStage(string text) => S1PhoneCallData.Stages.Add(text);
        protected void Completed() => S1PhoneCallData.Completed = true;
    }

    public static class CallManager
    {
        public static void QueueCall(PhoneCallDefinition call) => Il2CppScheduleOne.Calling.CallManager.Instance.QueueCall(call.S1PhoneCallData);
    }
}

namespace S1API.GameTime
{
    public static class TimeManager
    {
        static Il2CppScheduleOne.GameTime.TimeManager Game => Il2CppScheduleOne.GameTime.TimeManager.Instance;
        public static int ElapsedDays => Game.ElapsedDays;
        public static int CurrentTime => Game.CurrentTime;
        public static bool SleepInProgress => Game.SleepInProgress;
    }
}

namespace S1API.Law
{
    public static class LawController
    {
        public static void ChangeIntensity(float amount) => Il2CppScheduleOne.Law.LawController.Instance.ChangeInternalIntensity(amount);
    }

    public static class LawManager
    {
        public static void CallPolice(Entities.Player player) => Il2CppScheduleOne.Law.LawManager.Instance.PoliceCalled(player.Game);
    }
}
