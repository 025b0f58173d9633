/*
 * One short test for each job in shared/JOBS.md, through the mod as the host runs it.
 */
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.ScriptableObjects;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using SnitchMod;
using UnityEngine;

namespace Tests;

public sealed class JobTests : Play
{
    [Fact]
    public void StartRegistersPreferencesAndHooksTheStory()
    {
        Assert.Contains("Snitch loaded.", Started);
        MelonPreferences.Save();
        var cfg = File.ReadAllText("UserData/MelonPreferences.cfg");
        Assert.Contains("[Snitch]", cfg);
        // MelonPreferences.Save writes each entry as Name = value under [Snitch], lower-cased, so
        // bool true is written as true, not True.
        foreach (var entry in new[] { "Enabled = true", "StartDays = 1", "Heat = 1", "RestartStory = false" }) Assert.Contains(entry, cfg);
        Load();
        Assert.Contains("Snitch: chapter 0, next on day 1 at 1000.", Said());
    }

    [Fact]
    public void FramesRunTheStoryOnlyInGame()
    {
        Load();
        // After the save, ExitToMenu clears IsGameLoaded, so the clock set next runs no story;
        // only after Load does the call come.
        SaveManager.Instance.Save();
        LoadManager.Instance.ExitToMenu();
        Clock(1, 1000); Wait(3);
        Assert.DoesNotContain("calling", Said());
        Load(); Wait(3);
        Assert.Contains("Uncle Nelson is calling", Said());
    }

    [Fact]
    public void AnsweredCallIsFollowedByTheQuestion()
    {
        Load();
        Clock(1, 1000); Wait(3);
        CallInterface.Instance.PickUp();
        Wait(1);
        CallInterface.Instance.HangUp();
        Wait(40);
        var said = Said();
        Assert.Contains("[call] Uncle Nelson: Hey kiddo", said);
        // Once answered, the greeting is spoken as a call stage and isn't sent again as a text.
        Assert.DoesNotContain("[text] Uncle Nelson: Hey kiddo", said);
        Assert.Contains("So where are you cooking these days?", said);
    }

    [Fact]
    public void UnseenCallIsClearedAndTextedBeforeTheQuestion()
    {
        Load();
        Clock(1, 1000); Wait(43);
        // Left unanswered, the queued call is cleared (ClearQueuedCall nulls QueuedCallData) and
        // its words arrive as a text instead.
        Assert.Null(Il2CppScheduleOne.Calling.CallManager.Instance.QueuedCallData);
        Assert.Contains("[text] Uncle Nelson: Hey kiddo", Said());
        Wait(8);
        Assert.Contains("So where are you cooking these days?", Said());
    }

    [Fact]
    public void RepliesCountAndScheduleTheNextQuestion()
    {
        Ask();
        Tap("Here and there. Why?");
        Wait(5);
        Assert.Contains("Just proud of you", Said());
        // 1359 and 1400 on day 2 bracket the next question's time, so it may not come even a
        // minute early.
        Clock(2, 1359); Wait(3);
        Assert.DoesNotContain("who's moving your product", Said());
        Clock(2, 1400); Wait(3);
        Assert.Contains("who's moving your product", Said());
    }

    [Fact]
    public void NamingThePlacePushesThePoliceAndRaidsIt()
    {
        Tell();
        // The third argument makes Assert.Equal compare both values rounded to three decimals.
        Assert.Equal(0.24f, Intensity, 3);
        // PoliceCalled prints the player's position, so the player is moved here before waiting.
        Il2CppScheduleOne.PlayerScripts.Player.Local!.transform.position = new Vector3(110, 0, 0);
        Wait(3);
        var said = Said();
        Assert.Contains("[police] called on the player", said);
        Assert.Contains("[notification] Snitch: Someone tipped the cops off about the Barn.", said);
        Wait(60);
        Assert.Contains("Heard there was some commotion", Said());
    }

    [Fact]
    public void TheGuardTipsTheNextMorning()
    {
        Guard();
        Assert.NotNull(Story.Guard);
        Assert.Contains("[text] Unknown Number: You don't know me.", Said());
    }

    [Fact]
    public void ForgivingEndsTheStoryAndLowersTheHeat()
    {
        Confront();
        // From 0.5, forgiving must leave 0.35, a net change of -0.15; ChangeInternalIntensity
        // clamps to 0..1, so the start is set high enough for the drop to show.
        Il2CppScheduleOne.Law.LawController.Instance.Intensity = 0.5f;
        Tap("I know about the DA deal.");
        Wait(6);
        Tap("I forgive you, Unc.");
        Assert.Equal(0.35f, Intensity, 3);
        Assert.Contains("[notification] Snitch: You forgave your uncle.", Said());
    }

    [Fact]
    public void TipsComeFromTwoDaysAfterForgivingAtNoon()
    {
        Confront();
        Tap("I know about the DA deal.");
        Wait(6);
        Tap("I forgive you, Unc.");
        Wait(6);
        // 1159 and 1200 bracket noon of day 5, the earliest a tip may come.
        Clock(5, 1159); Wait(3);
        Said();
        Clock(5, 1200); Wait(3);
        Assert.Contains("[text] Uncle Nelson:", Said());
    }

    [Fact]
    public void AnUnansweredQuestionIsAskedAgainAfterLoading()
    {
        Guard();
        SaveManager.Instance.Save();
        LoadManager.Instance.ExitToMenu();
        Load();
        Said();
        // After loading, the repeated question comes between 14 and 16 of Wait, not before.
        Wait(14);
        Assert.DoesNotContain("You don't know me.", Said());
        Wait(2);
        Assert.Contains("You don't know me.", Said());
        Tap("Why tell me this?");
        Wait(6);
        Assert.Contains("Call it even.", Said());
    }

    [Fact]
    public void StartDaysSetsTheFirstCallsDay()
    {
        // The preference is set before Load, so the first call moves to day 3 and day 2 at 2300
        // stays quiet.
        SnitchCore.StartDays!.Value = 3;
        Load();
        Clock(2, 2300); Wait(3);
        Assert.DoesNotContain("calling", Said());
        Clock(3, 1000); Wait(3);
        Assert.Contains("Uncle Nelson is calling", Said());
    }

    [Fact]
    public void ACallOnTheScreenHoldsTheLineBack()
    {
        Load();
        Clock(1, 1000); Wait(3);
        // Any ActiveCallData makes VanillaBusy report a call on the screen, which holds the text
        // back; HangUp below clears it and lets the text through.
        CallInterface.Instance.ActiveCallData = new PhoneCallData();
        Wait(60);
        var said = Said();
        Assert.Contains("waiting, a call is on the phone screen", said);
        Assert.DoesNotContain("[text]", said);
        CallInterface.Instance.HangUp();
        Wait(10);
        Assert.Contains("[text] Uncle Nelson: Hey kiddo", Said());
    }

    [Fact]
    public void AltCRunsTheNextStepOnlyInDebugMode()
    {
        Load();
        Keys(KeyCode.LeftAlt, KeyCode.C);
        Assert.DoesNotContain("calling", Said());
        // FortifyApi.DevKeys reads MelonDebug.IsEnabled, which returns this field, so debug mode
        // turns on at once; C alone still does nothing.
        MelonDebug.On = true;
        Keys(KeyCode.C);
        Assert.DoesNotContain("calling", Said());
        Keys(KeyCode.LeftAlt, KeyCode.C);
        Assert.Contains("Uncle Nelson is calling", Said());
    }
}
