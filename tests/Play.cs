/*
 * What the tests share: the mod started once as the host starts it, and a fresh stand-in world for
 * each test, with its printed output captured. Story and the stand-ins hold static state, so the
 * tests run one at a time.
 */
using Il2CppScheduleOne.Calling;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using S1API.Entities;
using SnitchMod;
using UnityEngine;
using GameProperty = Il2CppScheduleOne.Property.Property;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public abstract class Play : IDisposable
{
    static readonly StringWriter Start = new();
    static readonly SnitchCore Mod = Begin();
    /// <summary>What the mod's start printed.</summary>
    protected static string Started => Start.ToString();
    readonly StringWriter _out = new();
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "snitch-test-" + Guid.NewGuid());

    static SnitchCore Begin()
    {
        Console.SetOut(Start);
        var mod = new SnitchCore { LoggerInstance = new MelonLogger.Instance("Snitch") };
        mod.OnInitializeMelon();
        return mod;
    }

    protected Play()
    {
        _ = Mod;
        Console.SetOut(_out);
        // Past every throttle left by the test before.
        Time.unscaledTime += 1000f;
        GameProperty.OwnedProperties.Clear();
        Dealer.AllPlayerDealers.Clear();
        Il2CppScheduleOne.PlayerScripts.Player.Local!.transform.position = Vector3.zero;
        CallInterface.Instance.ActiveCallData = null;
        CallManager.Instance.QueuedCallData = null;
        (Lobby.Instance.IsInLobby, Lobby.Instance.IsHost) = (false, true);
        TimeManager.Instance.SleepInProgress = false;
        Il2CppScheduleOne.Law.LawController.Instance.Intensity = 0f;
        MelonDebug.On = false;
        SnitchCore.Enabled!.Value = true;
        SnitchCore.StartDays!.Value = 1;
        SnitchCore.HeatPref!.Value = 1f;
        SnitchCore.Restart!.Value = false;
        Clock(0, 900);
    }

    public void Dispose()
    {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }

    /// <summary>What was printed since the last call.</summary>
    protected string Said()
    {
        var s = _out.ToString();
        _out.GetStringBuilder().Clear();
        return s;
    }

    protected static void Clock(int day, int time) => (TimeManager.Instance.ElapsedDays, TimeManager.Instance.CurrentTime) = (day, time);

    /// <summary>Runs the frames of that many seconds, twenty a second as the host does.</summary>
    protected static void Wait(float seconds)
    {
        for (int i = (int)(seconds / 0.05f); i > 0; i--)
        {
            Time.unscaledTime += 0.05f;
            Mod.OnUpdate();
            Input.Held.Clear();
            Input.Down.Clear();
        }
    }

    protected static void Keys(params KeyCode[] keys)
    {
        foreach (var k in keys) { Input.Held.Add(k); Input.Down.Add(k); }
        Wait(0.05f);
    }

    protected void Load() { LoadManager.Instance.StartGame(Folder); Wait(0.05f); }
    protected static void Tap(string label) => Assert.True(NPC.Tap(label), label);
    protected static void Own(string name, float x)
    {
        var p = new GameProperty { PropertyName = name };
        p.transform.position = new Vector3(x, 0, 0);
        GameProperty.OwnedProperties.Add(p);
    }

    /// <summary>Loads and lets the first call ring out unseen, up to the first question.</summary>
    protected void Ask() { Load(); Clock(1, 1000); Wait(52); }

    /// <summary>Names the Barn (at x 100) and Benji, up to the police's push on day 2 at 2100.</summary>
    protected void Tell()
    {
        Own("Barn", 100);
        Dealer.AllPlayerDealers.Add(new Dealer { FirstName = "Benji", IsRecruited = true });
        Ask();
        Tap("Still the Barn.");
        Clock(2, 1400); Wait(3);
        Tap("Benji moves most of it.");
        Clock(2, 2100); Wait(6);
    }

    /// <summary>Gives him nothing, up to the guard's tip on day 3 at 1000.</summary>
    protected void Guard()
    {
        Ask();
        Tap("I'm out of the game, Unc.");
        Clock(2, 1400); Wait(3);
        Tap("Just me. I keep it small.");
        Clock(3, 1000); Wait(6);
    }

    /// <summary>Up to the uncle's check-in on day 3 at 1800.</summary>
    protected void Confront()
    {
        Guard();
        Tap("Thanks for the heads up.");
        Clock(3, 1800); Wait(6);
    }

    protected static float Intensity => Il2CppScheduleOne.Law.LawController.Instance.Intensity;
}
