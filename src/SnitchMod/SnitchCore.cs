/*
 * Registers the mod with FortifyApi, creates or reuses the Snitch preference category with four
 * entries, and hooks Story.Load and Story.Save to the after-load and before-save events. OnUpdate
 * runs only if all of that succeeded. While in game it calls FortifyApi.Frame and then
 * Story.Update, and with dev keys on, Left Alt plus C forces the next story step. A story
 * exception is logged as a warning at most once every 30 seconds.
 */
using System;
using ElleFen;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(SnitchMod.SnitchCore), "Snitch", "1.0.0", "ElleFen")]

namespace SnitchMod;

public sealed class SnitchCore : MelonMod
{
    internal static MelonLogger.Instance Log = null!;
    /// <summary>
    /// These stay null until setup reaches them, so Story falls back to defaults when one is
    /// missing.
    /// </summary>
    internal static MelonPreferences_Entry<bool>? Enabled, Restart;
    internal static MelonPreferences_Entry<int>? StartDays;
    internal static MelonPreferences_Entry<float>? HeatPref;
    /// <summary>
    /// Set only at the end of a successful setup. It stays false if anything before it throws,
    /// which keeps OnUpdate idle.
    /// </summary>
    static bool _ok;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        try
        {
            FortifyApi.Init(this, "Snitch", "Snitch", Array.Empty<string>());

            var cat = MelonPreferences.GetCategory("Snitch") ?? MelonPreferences.CreateCategory("Snitch", "Snitch");
            Enabled = cat.CreateEntry("Enabled", true, "Story on", "Uncle Nelson's story plays out in your saves (off: it pauses where it is).");
            StartDays = cat.CreateEntry("StartDays", 1, "Days before it starts",
                "How many in-game days after you first load a save with the mod before Uncle Nelson calls.");
            HeatPref = cat.CreateEntry("Heat", 1f, "Police pressure",
                "How much what your uncle tells the police makes them lean on you (1 = normal, 0 = not at all, 2 = twice as hard).");
            Restart = cat.CreateEntry("RestartStory", false, "Restart the story",
                "Turn this on and load your save: the story starts over from the first call, and this turns itself off again.");

            FortifyApi.AfterLoad += Story.Load;
            FortifyApi.BeforeSave += Story.Save;
            _ok = true;
            Log.Msg("Snitch loaded. Your Uncle Nelson will be in touch.");
        }
        catch (Exception e) { Log.Error($"Snitch couldn't start: {e.Message}. It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer."); }
    }

    public override void OnUpdate()
    {
        if (!_ok || !FortifyApi.InGame) return;
        FortifyApi.Frame();
        try
        {
            Story.Update();
            if (FortifyApi.DevKeys && FortifyApi.KeyHeld(KeyCode.LeftAlt) && FortifyApi.KeyDown(KeyCode.C)) Story.DevNext();
        }
        catch (Exception e) { if (Time.unscaledTime - _warnedAt > 30f) { _warnedAt = Time.unscaledTime; Log.Warning("Snitch: " + e.Message); } }
    }

    /// <summary>
    /// Starts far in the past so the first warning logs at once.
    /// </summary>
    static float _warnedAt = -100f;
}
