/*
 * The rules the jobs rest on: schedules, picks, the raid watch, heat, the preferences, saved data
 * and what holds the story back.
 */
using Il2CppScheduleOne.Calling;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.ScriptableObjects;
using MelonLoader;
using SnitchMod;
using UnityEngine;

namespace Tests;

/// <summary>
/// Tests of the rules the story jobs rely on, each starting from the fresh world Play's constructor
/// sets up. A test moves the game clock with Clock, runs frames with Wait, picks replies with Tap
/// and then checks printed lines. Said empties the buffer it reads, so each check sees only what
/// was printed since the previous one. Several tests start with Play's helpers, which run the story
/// up to a known question, so a change to those helpers' taps or timings changes these tests too.
/// </summary>
public sealed class RuleTests : Play
{
    [Fact]
    public void TheCallIsDueFromItsClockOnItsDayAndAnyTimeAfter()
    {
        Load();
        // 959 is one minute before the 1000 call time, so nothing rings yet.
        Clock(1, 959); Wait(3);
        Assert.DoesNotContain("calling", Said());
        // Day 2 at 700 is earlier in the day than 1000 but on a later day, and the call still
        // comes.
        Clock(2, 700); Wait(3);
        Assert.Contains("Uncle Nelson is calling", Said());
    }

    [Fact]
    public void ThePlaceIsTheFirstNonRvAndTheDealerTheFirstRecruited()
    {
        // The RV is owned first, yet the reply names the Barn, the first place that isn't the RV.
        Own("RV", 0); Own("Barn", 100); Own("Shed", 200);
        Ask();
        var said = Said();
        Assert.Contains("[reply] Still the Barn.", said);
        Assert.DoesNotContain("Still the RV.", said);
        MelonDebug.On = true;
        // Only the RV is left, and the next check expects the reply to name it.
        Il2CppScheduleOne.Property.Property.OwnedProperties.RemoveRange(1, 2);
        // With debug on, Alt+C shows the question again so the new pick can be checked.
        Keys(KeyCode.LeftAlt, KeyCode.C);
        Assert.Contains("[reply] Still the RV.", Said());
        Il2CppScheduleOne.Property.Property.OwnedProperties.Clear();
        Keys(KeyCode.LeftAlt, KeyCode.C);
        // With no property owned, no "Still the" reply is offered.
        Assert.DoesNotContain("Still the", Said());
        // Ann comes first in the list but isn't recruited, so Mia is the one named.
        Dealer.AllPlayerDealers.Add(new Dealer { FirstName = "Ann" });
        Dealer.AllPlayerDealers.Add(new Dealer { FirstName = "Mia", IsRecruited = true });
        Tap("Here and there. Why?");
        Clock(2, 1400); Wait(3);
        said = Said();
        Assert.Contains("[reply] Mia moves most of it.", said);
        Assert.DoesNotContain("Ann moves", said);
    }

    [Fact]
    public void TheRaidComesWithin40MetresUpToItsLastDay()
    {
        Tell();
        var player = Il2CppScheduleOne.PlayerScripts.Player.Local!.transform;
        // At x 140.5 the player is 40.5 m from the Barn at x 100, just outside the radius.
        player.position = new Vector3(140.5f, 0, 0);
        Wait(3);
        Assert.DoesNotContain("[police]", Said());
        Clock(4, 2300);
        // At 139.5 the distance is 39.5 m, and day 4 at 2300 is still inside the watch.
        player.position = new Vector3(139.5f, 0, 0);
        Wait(3);
        Assert.Contains("[police]", Said());
    }

    [Fact]
    public void HeatIsScaledByThePreferenceAndNoneAtZero()
    {
        SnitchCore.HeatPref!.Value = 0.5f;
        Confront();
        Tap("All good, Unc.");
        Assert.Equal(0.03f, Intensity, 3);
        // With the preference at 0, the next answer leaves intensity at the 0.03 it already had.
        SnitchCore.HeatPref.Value = 0f;
        Clock(5, 1800); Wait(3);
        Tap("All good, Unc.");
        Assert.Equal(0.03f, Intensity, 3);
    }

    [Fact]
    public void RestartStoryStartsOverOnceAndTurnsItselfOff()
    {
        Ask();
        SaveManager.Instance.Save();
        SnitchCore.Restart!.Value = true;
        Load();
        var said = Said();
        Assert.Contains("the story starts over", said);
        // The restarted story waits for day 2, not day 1 as a fresh start does.
        Assert.Contains("chapter 0, next on day 2 at 1000", said);
        Assert.False(SnitchCore.Restart.Value);
        // The cleared preference is also written to the preferences file.
        Assert.Contains("RestartStory = false", File.ReadAllText("UserData/MelonPreferences.cfg"));
    }

    [Fact]
    public void BadSavedDataStartsFresh()
    {
        Directory.CreateDirectory(Folder);
        // The file is valid JSON, but its Story value can't be read.
        File.WriteAllText(Path.Combine(Folder, "Snitch.json"), "{\"Story\":\"not json\"}");
        Load();
        Assert.Contains("chapter 0, next on day 1 at 1000", Said());
        // A cut-off file must start fresh too.
        File.WriteAllText(Path.Combine(Folder, "Snitch.json"), "{");
        Load();
        Assert.Contains("chapter 0, next on day 1 at 1000", Said());
    }

    [Fact]
    public void EnabledOffPausesDelayedLinesToo()
    {
        Load();
        Clock(1, 1000); Wait(3);
        SnitchCore.Enabled!.Value = false;
        Wait(60);
        Assert.DoesNotContain("[text]", Said());
        SnitchCore.Enabled.Value = true;
        // One second after turning the mod back on, the held text arrives, so it was paused and
        // not dropped.
        Wait(1);
        Assert.Contains("[text] Uncle Nelson: Hey kiddo", Said());
    }

    [Fact]
    public void GuestSleepAQueuedCallOrNoUncleHoldTheStory()
    {
        (Lobby.Instance.IsInLobby, Lobby.Instance.IsHost) = (true, false);
        Load();
        Clock(1, 1000); Wait(3);
        Lobby.Instance.IsHost = true;
        TimeManager.Instance.SleepInProgress = true;
        Wait(3);
        TimeManager.Instance.SleepInProgress = false;
        CallManager.Instance.QueuedCallData = new PhoneCallData();
        Wait(3);
        Assert.Contains("waiting, another call is queued", Said());
        CallManager.Instance.QueuedCallData = null;
        var uncle = NPCManager.NPCRegistry[0];
        NPCManager.NPCRegistry.Clear();
        try
        {
            // Saving before each Load makes the load read what was just saved.
            SaveManager.Instance.Save();
            Load(); Wait(3);
            Assert.Contains("Uncle Nelson isn't in this game yet", Said());
        }
        finally { NPCManager.NPCRegistry.Add(uncle); }
        SaveManager.Instance.Save();
        Load(); Wait(3);
        Assert.Contains("Uncle Nelson is calling", Said());
    }

    [Fact]
    public void TheLieEndsTheNextDayAfterTheDocksRaid()
    {
        Confront();
        Tap("Big shipment at the docks.");
        // 1059 is one minute before the 1100 raid text on day 4.
        Clock(4, 1059); Wait(3);
        Assert.DoesNotContain("Cops hit the old warehouse", Said());
        Clock(4, 1100); Wait(3);
        Assert.Contains("[text] Unknown Number: Cops hit the old warehouse", Said());
        Clock(4, 1700); Wait(3);
        Assert.Contains("[notification] Snitch: Your uncle's deal fell apart.", Said());
    }

    [Fact]
    public void CuttingHimOffBringsNoTips()
    {
        Confront();
        Tap("I know about the DA deal.");
        // The wait lets the uncle's answer arrive before the next reply is tapped.
        Wait(6);
        Tap("We're done. Lose my number.");
        Wait(6);
        Assert.Contains("You cut your uncle off.", Said());
        Clock(9, 1300); Wait(3);
        Assert.DoesNotContain("[text]", Said());
    }
}
