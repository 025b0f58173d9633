using ElleFen;
using MelonLoader;
using UnityEngine;
using S1API.Entities;
using S1API.Messaging;
using S1API.PhoneCalls;

namespace SnitchMod;

/// <summary>A contact with no body in the world, used by the story; it registers itself with the story when created.</summary>
public sealed class SnitchGuard : NPC
{
    /// <summary>
    /// The contact has no body in the world.
    /// </summary>
    public override bool IsPhysical => false; // no body in the world

    protected override void ConfigurePrefab(NPCPrefabBuilder b)
    {
        b.WithIdentity("sn_guard", "Unknown", "Number");
    }

    protected override void OnCreated()
    {
        base.OnCreated();
        // The story gets its contact reference from here, each time one is created.
        Story.Guard = this;
    }

    protected override void OnResponseLoaded(Response response)
    {
        Story.Rebind(response);
    }
}

public sealed class SnitchCore : MelonMod
{
    /// <summary>
    /// Stays null until OnInitializeMelon runs.
    /// </summary>
    internal static new MelonLogger.Instance Log;
    internal static MelonPreferences_Entry<bool> Enabled;
    internal static MelonPreferences_Entry<bool> Restart;
    internal static MelonPreferences_Entry<int> StartDays;
    internal static MelonPreferences_Entry<float> HeatPref;
    /// <summary>
    /// Starting at -100 lets the first warning through at once.
    /// </summary>
    private static float _warnedAt = -100f;
    /// <summary>
    /// Set only once every setting and hook is in place. Until then OnUpdate does nothing.
    /// </summary>
    private static bool _ok;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        try
        {
            FortifyApi.Init(this, "Snitch", "Snitch");
            // An existing category is reused rather than created twice.
            var cat = MelonPreferences.GetCategory("Snitch") ?? MelonPreferences.CreateCategory("Snitch", "Snitch");
            Enabled = cat.CreateEntry("Enabled", true, "Story on",
                "Uncle Nelson's story plays out in your saves (off: it pauses where it is).");
            StartDays = cat.CreateEntry("StartDays", 1, "Days before it starts",
                "How many in-game days after you first load a save with the mod before Uncle Nelson calls.");
            HeatPref = cat.CreateEntry(
                "Heat", 1f, "Police pressure",
                "How much what your uncle tells the police makes them lean on you (1 = normal, 0 = not at all, 2 = twice as hard).");
            Restart = cat.CreateEntry("RestartStory", false, "Restart the story", "Turn this on and load your save: the story starts over from the first call, and this turns itself off again.");
            FortifyApi.AfterLoad += Story.Load;
            FortifyApi.BeforeSave += Story.Save;
            _ok = true;
            Log.Msg("Snitch loaded. Your Uncle Nelson will be in touch.");
        }
        catch (Exception e)
        {
            Log.Error("Snitch couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
        }
    }

    public override void OnUpdate()
    {
        if (!_ok || !FortifyApi.InGame) return;
        FortifyApi.Frame();
        try
        {
            Story.Update();
            // Alt+C skips ahead in the story, but only with dev keys on.
            if (FortifyApi.DevKeys && FortifyApi.KeyHeld(KeyCode.LeftAlt) && FortifyApi.KeyDown(KeyCode.C)) Story.DevNext();
        }
        catch (Exception e)
        {
            // At most one warning per 30 seconds of real time. Unscaled time keeps counting while
            // the game is paused.
            if (Time.unscaledTime - _warnedAt > 30f) { _warnedAt = Time.unscaledTime; Log.Warning("Snitch: " + e.Message); }
        }
    }
}

/// <summary>The uncle's first call: three stages, then done.</summary>
internal sealed class NelsonCall : PhoneCallDefinition
{
    public NelsonCall(NPC nelson) : base(nelson)
    {
        AddStage("Hey kiddo, it's your uncle. They gave me my phone privileges back.");
        AddStage("I hear things in here, you know. Sounds like you're really making a name for yourself out there.");
        AddStage("I'm proud of you. Text me sometime, tell your old uncle how business is going. I want to hear all about it.");
        Completed();
    }
}
