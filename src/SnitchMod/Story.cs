/*
 * Runs the uncle storyline as a numbered stage machine held in S, which Load fills from the save's
 * JSON and Save writes back. Update is called from the mod's per-frame update. It fires one
 * pending delayed line, then every two seconds checks the raid watch and, once the stored day and
 * clock are reached and the phone isn't busy, runs Step for the current stage. Each stage sends a
 * call or a text. Tapping a reply runs the action registered under its label, which changes
 * counters, picks the next stage and schedules it with At. Stage 99 marks the end, after which
 * Step only sends tips.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ElleFen;
using MelonLoader;
using S1API.Entities;
using S1API.GameTime;
using S1API.Law;
using S1API.Messaging;
using S1API.PhoneCalls;
using Il2CppScheduleOne.ScriptableObjects;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using Player = S1API.Entities.Player;

namespace SnitchMod;

// The whole story, one small state machine. It never runs a heist itself: it leans on the
// vanilla law system and, while the police are watching the place you named, calls the
// vanilla police on you there.
internal static partial class Story
{
    /// <summary>
    /// While this is null, Text drops every guard message without error.
    /// </summary>
    public static SnitchGuard? Guard;
    /// <summary>
    /// The whole saved progress. Load replaces it and Save serializes it, so anything kept across
    /// sessions must be a field of State.
    /// </summary>
    static State S = new();
    /// <summary>
    /// _next throttles the stage checks to once every two seconds. _sendAt is the unscaled time at
    /// which the pending _send may fire.
    /// </summary>
    static float _next, _sendAt = -1f;
    /// <summary>
    /// Only one delayed action is held: each Later call replaces one that hasn't fired yet.
    /// </summary>
    static Action? _send;
    /// <summary>
    /// Maps each reply label to its action, ignoring case. A label registered again overwrites the
    /// earlier action, and Load empties the map.
    /// </summary>
    static readonly Dictionary<string, Action> Actions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps the missing-uncle warning to once per load.
    /// </summary>
    static bool _toldMissing;

    static NPC? Nelson => NPC.Get("uncle_nelson");
    /// <summary>
    /// Both time reads fall back to 0 if the game's clock can't be read.
    /// </summary>
    static int Day { get { try { return TimeManager.ElapsedDays; } catch { return 0; } } }
    static int Clock { get { try { return TimeManager.CurrentTime; } catch { return 0; } } }
    /// <summary>
    /// Reached once the day passes DueDay, or on DueDay itself once the clock hits DueTime. With
    /// DueDay 5 and DueTime 1400, day 5 at 1330 is not due, 1400 is, and any time on day 6 is. A
    /// negative DueDay means nothing is scheduled.
    /// </summary>
    static bool Due => S.DueDay >= 0 && (Day > S.DueDay || (Day == S.DueDay && Clock >= S.DueTime));

    /// <summary>
    /// The pressure preference, never below zero, and 1 if it isn't registered. Every
    /// ChangeIntensity call here is scaled by it.
    /// </summary>
    static float Heat => Mathf.Max(0f, SnitchCore.HeatPref?.Value ?? 1f);

    /// <summary>
    /// Schedules the current stage for dayOffset days from today at the given clock value. It
    /// clears Waiting, since a scheduled stage no longer waits on a reply.
    /// </summary>
    static void At(int dayOffset, int time) { S.DueDay = Day + dayOffset; S.DueTime = time; S.Waiting = false; }

    // A text from an NPC, with optional clickable replies. Each reply runs its action the
    // moment the player taps it. Without replies the NPC doesn't hold the story still, so
    // the conversation goes on along its own timers.
    static void Text(NPC? who, string msg, params (string Label, Action Do)[] choices)
    {
        if (who == null) return;
        Response[]? resp = null;
        // Each label is registered in Actions and the button only calls Answer with its label, so
        // Rebind can reattach a handler after a load by looking the label up.
        if (choices != null && choices.Length > 0)
        {
            resp = new Response[choices.Length];
            for (int i = 0; i < choices.Length; i++)
            {
                var (label, act) = choices[i];
                Actions[label] = act;
                resp[i] = new Response { Label = label, Text = label, OnTriggered = () => Answer(label) };
            }
            // Raised only when there are replies; Load uses it to re-ask a question left
            // unanswered.
            S.Waiting = true;
        }
        // A failed send is only logged: Waiting and the registered actions stay as set.
        try { who.SendTextMessage(msg, resp, 1.5f, true); }
        catch (Exception e) { SnitchCore.Log?.Warning($"Snitch: a text didn't go through ({e.Message})."); }
    }

    static void Answer(string label)
    {
        // Cleared before the action runs, so an action that sends a new question can raise it
        // again.
        S.Waiting = false;
        // An unknown label does nothing. An action's exception is logged and never reaches the
        // button handler.
        if (Actions.TryGetValue(label, out var act)) { try { act(); } catch (Exception e) { SnitchCore.Log?.Warning("Snitch: " + e.Message); } }
    }

    // Fix a clicked reply's handler after a save/load (see SnitchGuard).
    public static void Rebind(Response r)
    {
        // Only labels currently in Actions get a handler. Others are left as loaded, and any error
        // here is ignored.
        try { if (r != null && Actions.ContainsKey(r.Label)) { string l = r.Label; r.OnTriggered = () => Answer(l); } } catch { }
    }

    // Send the next line a few seconds later (lets a reply land before the reaction).
    static void Later(float seconds, Action send) { _send = send; _sendAt = Time.unscaledTime + seconds; }

    /// <summary>
    /// Returns true, meaning hold back, when a busy reason is given, and logs it at most once every
    /// 120 seconds. A null reason means go ahead.
    /// </summary>
    static bool Wait(string? why)
    {
        if (why == null) return false;
        if (Time.unscaledTime - _busyLogged > 120f) { _busyLogged = Time.unscaledTime; SnitchCore.Log?.Msg($"Snitch: waiting, {why}."); }
        return true;
    }

    static float _busyLogged = -100f;

    static void Step()
    {
        var nelson = Nelson;
        // Without the uncle NPC the stage stays as it is and is tried again on the next check.
        if (nelson == null)
        {
            if (!_toldMissing) { _toldMissing = true; SnitchCore.Log?.Warning("Snitch: Uncle Nelson isn't in this game yet; the story waits for him."); }
            return;
        }
        // Stage 0 is the call; 1 and 6 wait for a reply; 2 asks who sells; 3 applies police
        // pressure; 4 is the guard's warning; 5 is the uncle checking in; 7 and 8 are the lie's
        // fallout; 99 is over. Question stages set DueDay to -1 so they don't repeat while a reply
        // is pending.
        switch (S.Stage)
        {
            case 0: // his call
            {
                // Set before queuing, so if queuing throws, the stage still moves on and
                // AfterCall, finding _callSeen false, sends the words as a text.
                S.Stage = 1;
                // S1API's QueueCall never fires its dismissed event on its own, so we follow the call's
                // own state instead: watch for it to show, then for it to stop showing.
                _call = null;
                _callSeen = false;
                try
                {
                    var call = new NelsonCall(nelson);
                    _call = call.S1PhoneCallData;
                    CallManager.QueueCall(call);
                }
                catch (Exception e) { SnitchCore.Log?.Warning($"Snitch: Uncle Nelson's call didn't ring ({e.Message})."); }
                // The call takes over the whole phone screen, so nothing can be read until the player
                // puts it down; check back after it should be over.
                Later(40f, AfterCall);
                S.DueDay = -1;
                SnitchCore.Log?.Msg("Snitch: Uncle Nelson is calling.");
                break;
            }
            case 2: AskWho(); S.DueDay = -1; break;
            case 3:
                // Consequences schedules stage 4 itself through At, so DueDay isn't cleared here.
                Consequences();
                break;
            case 4: GuardTip(); S.DueDay = -1; break;
            case 5: QuietOnMe(); S.DueDay = -1; break;
            case 7: // he told the cops a lie: the guard tells the player what the cops did with it
                Text(Guard, "Cops hit the old warehouse at the docks last night with everything they had. Empty. The DA tore up your uncle's deal this morning.");
                S.Stage = 8;
                // Later the same day at 1700, or due at the next check if the clock is already
                // past it.
                At(0, Math.Max(Clock, 1700));
                break;
            case 8:
                Text(nelson, "They pulled my deal. Said my information was garbage. I guess I had that coming. Take care of yourself, kid.");
                // The lie ending lowers pressure by 0.3 times the preference.
                End("lie", -0.3f);
                break;
            case 1 or 6: // waiting to hear from the player
                break;
            case 99:
                Tip();
                break;
        }
    }

    // The call we queued, and whether it has shown on the phone screen.
    static Il2CppScheduleOne.ScriptableObjects.PhoneCallData? _call;
    static bool _callSeen;

    /// <summary>
    /// Runs through Later 40 seconds after queuing, so it is also held back while the phone is
    /// busy.
    /// </summary>
    static void AfterCall()
    {
        if (!_callSeen)
        {
            // The call never showed, so clear it ourselves and send its words as a text.
            try
            {
                var cm = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Calling.CallManager>.Instance;
                // Cleared only if the queued call is still ours, compared by native pointer, so
                // another queued call is left alone.
                if (cm != null && _call != null && cm.QueuedCallData != null && cm.QueuedCallData.Pointer == _call.Pointer) cm.ClearQueuedCall();
            }
            catch { }
            // The call's opening lines, sent as a text so the player hears them either way.
            Text(Nelson, "Hey kiddo, it's your uncle. They gave me my phone privileges back. I hear things in here, you know. Sounds like you're really making a name for yourself out there. I'm proud of you.");
            _call = null;
            // The text gets a moment to land before the question; after a real call the question
            // goes out at once.
            Later(8f, AskWhere);
            return;
        }
        _call = null;
        AskWhere();
    }

    // Notice the call appear on the phone screen; comparing against the active call's pointer catches ours alone.
    static void WatchCall()
    {
        // Runs every frame from Update, so a call shown even briefly is caught before AfterCall
        // reads _callSeen.
        if (_call == null || _callSeen) return;
        try
        {
            var ci = Il2CppScheduleOne.DevUtilities.Singleton<CallInterface>.Instance;
            if (ci != null && ci.ActiveCallData != null && ci.ActiveCallData.Pointer == _call.Pointer) _callSeen = true;
        }
        catch { }
    }

    static void AskWhere()
    {
        // pos receives the property's position for the raid check and stays zero when nothing is
        // owned.
        var place = OwnedPlace(out var pos);
        var choices = new List<(string, Action)>();
        // The reply naming the place is offered only when a property is owned. All three replies
        // move to stage 2 tomorrow at 1400.
        if (place != null)
        {
            choices.Add(($"Still the {place}.", () =>
            {
                // Naming the place is the only path that records Property and its position, which
                // Consequences needs before it can arm a raid.
                S.Intel++; S.Property = place; S.PropX = pos.x; S.PropY = pos.y; S.PropZ = pos.z;
                Later(4f, () => Text(Nelson, $"The {place}, huh? Good spot. Smart kid."));
                S.Stage = 2; At(1, 1400);
            }));
        }
        choices.Add(("Here and there. Why?", () =>
        {
            S.Suspicion++;
            Later(4f, () => Text(Nelson, "Just proud of you, that's all. Can't an old man be curious?"));
            S.Stage = 2; At(1, 1400);
        }));
        choices.Add(("I'm out of the game, Unc.", () =>
        {
            Later(4f, () => Text(Nelson, "Sure you are. Sure you are."));
            S.Stage = 2; At(1, 1400);
        }));
        Text(Nelson, "So where are you cooking these days? Still that little place of yours?", choices.ToArray());
    }

    static void AskWho()
    {
        // The dealer reply appears only when a recruited dealer exists.
        string? dealer = YourDealer();
        var choices = new List<(string, Action)>();
        if (dealer != null)
        {
            choices.Add(($"{dealer} moves most of it.", () =>
            {
                S.Intel++; S.Dealer = dealer;
                Later(4f, () => Text(Nelson, $"{dealer}. I'll remember that name. Good to know you've got help."));
                S.Stage = 3;
                // At clock 1400, Max(1700, 2100) gives 2100. At 2050, Max(2350, 2100) gives 2350
                // and Min caps it at 2300. Naming a dealer always leads to the pressure stage.
                At(0, Math.Min(2300, Math.Max(Clock + 300, 2100)));
            }));
        }
        choices.Add(("Just me. I keep it small.", () =>
        {
            Later(4f, () => Text(Nelson, "Small's smart. Small's how you stay out of here."));
            NextAfterWho();
        }));
        choices.Add(("Why all the questions?", () =>
        {
            S.Suspicion++;
            Later(4f, () => Text(Nelson, "Lot of time in here, kid. I like hearing about the outside. Forget I asked."));
            NextAfterWho();
        }));
        Text(Nelson, "And who's moving your product for you? Anyone I'd know?", choices.ToArray());
    }

    // You gave him something: the cops become active in his deal too, and the heat comes down
    // into the game. 
    static void NextAfterWho()
    {
        // Intel is at least 1 if the place was named earlier, so the pressure stage comes tonight.
        // If nothing was given, the story skips to the guard's warning tomorrow at 1000.
        if (S.Intel > 0) { S.Stage = 3; At(0, Math.Min(2300, Math.Max(Clock + 300, 2100))); }
        else { S.Stage = 4; At(1, 1000); }
    }

    // The vanilla law system gets a push from what your uncle told them, and if he named your
    // place, the police watch it for the next two days.
    static void Consequences()
    {
        // With both place and dealer named, Intel is 2, so at preference 1 police intensity rises
        // by 0.24; at 0 it doesn't change.
        float heat = 0.12f * S.Intel * Heat;
        try { LawController.ChangeIntensity(heat); } catch { }
        // The watch covers today and the next two days. Armed on day 4, it runs through day 6.
        if (!string.IsNullOrEmpty(S.Property)) S.RaidUntil = Day + 2;
        SnitchCore.Log?.Msg($"Snitch: the police know what your uncle told them (heat +{heat:0.00}{(S.RaidUntil >= 0 ? $", watching the {S.Property}" : "")}).");
        S.Stage = 4;
        At(1, 1000);
    }

    static void GuardTip()
    {
        // Each reply sends the guard's answer five seconds later and schedules stage 5 clamped
        // between 1800 and 2200. At clock 1500 that gives 1800; at 2100 it gives 2200.
        Text(Guard,
            "You don't know me. I work nights at the state pen where your uncle is. He's been up to the DA's office twice this week. Word is he cut a deal: your business for half his sentence. Watch what you tell him.",
            ("How do I know it's true?", () =>
            {
                Later(5f, () => Text(Guard, "Ask him if everything's alright. Watch how fast he changes the subject."));
                S.Stage = 5; At(0, Math.Min(2200, Math.Max(Clock + 200, 1800)));
            }),
            ("Why tell me this?", () =>
            {
                Later(5f, () => Text(Guard, "Your old man looked out for me once. Call it even. Delete this number."));
                S.Stage = 5; At(0, Math.Min(2200, Math.Max(Clock + 200, 1800)));
            }),
            ("Thanks for the heads up.", () =>
            {
                Later(5f, () => Text(Guard, "Don't thank me. Just be smart."));
                S.Stage = 5; At(0, Math.Min(2200, Math.Max(Clock + 200, 1800)));
            }));
    }

    static void QuietOnMe()
    {
        // Confronting him opens a second question whose two replies end the story. The lie leads
        // to stages 7 and 8. Reassurance adds a little pressure and asks again in two days.
        Text(Nelson, "You've gone quiet on me, kiddo. Everything okay out there?",
            ("I know about the DA deal.", () =>
            {
                // The follow-up question is sent from inside a delayed action, so its replies
                // register when it fires, not when this reply is tapped.
                Later(5f, () => Text(Nelson, "...They said they'd cut my sentence in half. I'm an old man, kid. I didn't want to die in here. I'm sorry.",
                    ("I forgive you, Unc.", () =>
                    {
                        Later(5f, () => Text(Nelson, "Thank you, kid. I'll tell them I've got nothing. And if I hear the cops are coming your way, you'll hear it from me first."));
                        End("forgave", -0.15f);
                        // Set after End, so the first tip can come two days from now. The other
                        // ending leaves NextTip at -1.
                        S.NextTip = Day + 2;
                    }),
                    ("We're done. Lose my number.", () =>
                    {
                        Later(5f, () => Text(Nelson, "...I understand. For what it's worth, I'm sorry."));
                        End("cut off", -0.15f);
                    })));
            }),
            ("Big shipment at the docks.", () =>
            {
                // A lie to your uncle: he repeats it to the cops.
                Later(5f, () => Text(Nelson, "A big one, huh? Look at you. Be careful out there."));
                SnitchCore.Log?.Msg("Snitch: you fed your uncle a lie.");
                S.Stage = 7;
                // The fallout starts tomorrow at 1100.
                At(1, 1100);
            }),
            ("All good, Unc.", () =>
            {
                Later(5f, () => Text(Nelson, "Good, good. Tell me more about the business sometime. I like hearing it."));
                // Reassuring him still costs 0.06 times the preference, and stage 5 returns in two
                // days at 1800.
                try { LawController.ChangeIntensity(0.06f * Heat); } catch { }
                S.Stage = 5; At(2, 1800);
            }));
    }

    /// <summary>
    /// Stage 99 and DueDay -1 stop the scheduled steps, and RaidUntil -1 drops any police watch.
    /// The heat passed in is negative in every call here and is scaled by the preference.
    /// </summary>
    static void End(string how, float heat)
    {
        S.Ending = how;
        S.Stage = 99;
        S.DueDay = -1;
        S.RaidUntil = -1;
        try { LawController.ChangeIntensity(heat * Heat); } catch { }
        // Any value other than lie or forgave reads as cutting him off.
        FortifyApi.Notify("Snitch", how == "lie" ? "Your uncle's deal fell apart." : how == "forgave" ? "You forgave your uncle." : "You cut your uncle off.");
        SnitchCore.Log?.Msg($"Snitch: the story is over (you {how}{(how == "lie" ? " to him" : "")}).");
    }

    // A small tip now and then once you've forgiven him.
    static readonly string[] Tips =
    {
        "Heads up, kid: the guards say the cops are doubling up on patrols this weekend.",
        "Word in here is the cops are running checkpoints by the bridges. Take the long way.",
        "One of the new guys in my block got picked up selling near the docks. Stay away from there for a few days.",
        "Cops have a new detective on narcotics. Young, hungry. Keep your head down.",
    };

    static void Tip()
    {
        // Runs as stage 99's step but sends only in the forgiving ending, once NextTip's day has
        // come and the clock is at least 1200.
        if (S.Ending != "forgave") return;
        if (S.NextTip < 0 || Day < S.NextTip || Clock < 1200) return;
        Text(Nelson, Tips[UnityEngine.Random.Range(0, Tips.Length)]);
        // Unity's integer Random.Range excludes its maximum, so the index covers every tip and the
        // next tip comes 3 to 5 days later.
        S.NextTip = Day + UnityEngine.Random.Range(3, 6);
    }

    // The place you cook: the first owned property that isn't the RV (the RV only if
    // there's nothing else).
    static string? OwnedPlace(out Vector3 pos)
    {
        pos = Vector3.zero;
        try
        {
            var owned = Il2CppScheduleOne.Property.Property.OwnedProperties;
            // No owned property, or any error reading them, gives null, which hides the reply
            // naming the place.
            if (owned == null || owned.Count == 0) return null;
            Il2CppScheduleOne.Property.Property? best = null;
            for (int i = 0; i < owned.Count; i++)
            {
                var p = owned[i];
                if (p == null) continue;
                // A later property replaces the pick only when the pick's name contains RV in any
                // case and the new one's doesn't, so the first non-RV property wins. For names RV,
                // X, Y this picks X; with only RVs, the first stays.
                if (best != null)
                {
                    if ((best.PropertyName ?? "").IndexOf("RV", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if ((p.PropertyName ?? "").IndexOf("RV", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                }
                best = p;
            }
            if (best == null) return null;
            pos = best.transform.position;
            return best.PropertyName;
        }
        catch { return null; }
    }

    // You have someone to move your product too (a recruited dealer)?
    static string? YourDealer()
    {
        try
        {
            // Gives the first recruited dealer's first name, or null if there is none or on any
            // error.
            var ds = Il2CppScheduleOne.Economy.Dealer.AllPlayerDealers;
            for (int i = 0; ds != null && i < ds.Count; i++)
                if (ds[i] != null && ds[i].IsRecruited) return ds[i].FirstName;
        }
        catch { }
        return null;
    }

    // While the police are watching the place the player named, the first time the player
    // is there they get the vanilla police called on them.
    static void Raid()
    {
        if (S.RaidUntil < 0) return;
        // The watch lasts through day RaidUntil and is dropped at the first check after.
        if (Day > S.RaidUntil) { S.RaidUntil = -1; return; }
        var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
        // The player counts as there within 40 units of the position saved when the place was
        // named.
        if (p == null || Vector3.Distance(p.transform.position, new Vector3(S.PropX, S.PropY, S.PropZ)) > 40f) return;
        // Cleared before calling the police, so the raid happens at most once per watch, even if
        // the call fails.
        S.RaidUntil = -1;
        try { LawManager.CallPolice(Player.Local); } catch (Exception e) { SnitchCore.Log?.Warning("Snitch: " + e.Message); }
        FortifyApi.Notify("Snitch", $"Someone tipped the cops off about the {S.Property}.");
        SnitchCore.Log?.Msg($"Snitch: the cops are coming to the {S.Property}.");
        // This follow-up is a delayed line, so a later Later call would replace it before it
        // fires. A line still pending here (a question asked late or again after a load) goes
        // out with it instead of being replaced.
        var pending = _send;
        Later(60f, () => { pending?.Invoke(); Text(Nelson, "Heard there was some commotion over your way. You alright, kid?"); });
    }

    public static void Update()
    {
        // With the story switched off nothing runs, not even delayed lines, so everything pauses
        // where it is.
        if (SnitchCore.Enabled != null && !SnitchCore.Enabled.Value) return;
        if (_send != null && Time.unscaledTime >= _sendAt)
        {
            // The busy check applies only once save data is ready. A busy phone pushes the line
            // back 10 seconds at a time.
            if (FortifyApi.DataReady && Wait(VanillaBusy(false)))
            {
                // The phone is busy. Hold our line back for a bit.
                _sendAt = Time.unscaledTime + 10f;
                return;
            }
            // Cleared before running, so an action that calls Later keeps its own new line.
            var act = _send;
            _send = null;
            try { act(); } catch { }
        }
        WatchCall();
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 2f;
        // Stage logic waits for save data, doesn't run for a guest, and pauses during sleep.
        if (!FortifyApi.DataReady) return;
        if (FortifyApi.IsGuest) return;
        try { if (TimeManager.SleepInProgress) return; } catch { }
        Raid();
        if (S.Stage == 99)
        {
            if (VanillaBusy(false) == null) Step();   // the tips still come, while he's ahead
            return;
        }
        // The call variant of the busy check is used only for stage 0, before the call is queued.
        if (Due && !Wait(VanillaBusy(S.Stage == 0))) Step();
    }

    // Starting a new game (or loading a save with no mod data yet) gets a fresh start.
    public static void Load()
    {
        // Everything tied to the previous save is reset, including pending lines and reply
        // actions, before this save's data is read.
        S = new();
        Actions.Clear();
        _send = null;
        _toldMissing = false;
        string? d = FortifyApi.GetData(Key);
        // The restart preference discards the saved data once, then is switched off and saved so
        // the next load keeps the new progress.
        if (SnitchCore.Restart != null && SnitchCore.Restart.Value)
        {
            SnitchCore.Restart.Value = false;
            MelonPreferences.Save();
            d = null;
            SnitchCore.Log?.Msg("Snitch: the story starts over.");
        }
        if (!string.IsNullOrEmpty(d))
        {
            try
            {
                // State keeps its data in fields, so IncludeFields is needed here and in Save. Bad
                // or empty data starts the story fresh.
                S = JsonSerializer.Deserialize<State>(d, new JsonSerializerOptions { IncludeFields = true }) ?? new();
            }
            catch { S = new(); }
        }
        // A fresh story gets its first call StartDays days after today at 1000; a save with a
        // pending schedule keeps it.
        if (S.Stage == 0 && S.DueDay < 0)
        {
            S.DueDay = Day + Mathf.Max(0, SnitchCore.StartDays?.Value ?? 1);
            S.DueTime = 1000;
        }
        // A reply we were waiting on before save/close has lost its moment; ask again so the story doesn't just stall silently.
        if (S.Waiting || S.DueDay < 0)
        {
            S.Waiting = false;
            // Only question stages are re-asked, 15 seconds after load. An unanswered follow-up in
            // stage 5 is replaced by the first stage-5 question.
            if (S.Stage == 1) Later(15f, AskWhere);       // don't re-ring a call that already rang
            else if (S.Stage == 2) Later(15f, AskWho);
            else if (S.Stage == 4) Later(15f, GuardTip);
            else if (S.Stage == 5) Later(15f, QuietOnMe);
        }
        SnitchCore.Log?.Msg(S.Stage == 99 ? $"Snitch: the story is over in this save (you {S.Ending})." :
            $"Snitch: chapter {S.Stage}{(S.DueDay >= 0 ? $", next on day {S.DueDay} at {S.DueTime:0000}" : "")}.");
    }

    /// <summary>
    /// A failure while serializing or storing is ignored.
    /// </summary>
    public static void Save() { try { FortifyApi.SetData(Key, JsonSerializer.Serialize(S, new JsonSerializerOptions { IncludeFields = true })); } catch { } }

    const string Key = "Story";

    /// <summary>
    /// A diagnostic summary of both busy checks, the stage, its schedule and the current day and
    /// clock.
    /// </summary>
    public static string DevBusy() => $"busy(call)={VanillaBusy(true) ?? "no"} busy(text)={VanillaBusy(false) ?? "no"} stage {S.Stage} due {S.DueDay}@{S.DueTime} day {Day} clock {Clock}";

    // Hold Left Alt and press C: make the next step run now.
    public static void DevNext()
    {
        // Stage 1 has no schedule to force, so the question is asked straight away.
        if (S.Stage == 1) { AskWhere(); return; }
        // Makes Due true and runs Step at once, skipping the busy and two-second checks.
        S.DueDay = Day;
        S.DueTime = 0;
        Step();
        SnitchCore.Log?.Msg($"Snitch (dev): chapter {S.Stage}.");
    }

    /// <summary>
    /// Defaults of -1 mean nothing is scheduled, no raid watch is armed, or no tip is due yet.
    /// </summary>
    sealed class State
    {
        /// <summary>
        /// 0 before the call, 99 once ended; Step lists the others.
        /// </summary>
        public int Stage;
        public int Intel, Suspicion;
        public int DueDay = -1, DueTime = 1000;
        public float PropX, PropY, PropZ;
        public int RaidUntil = -1, NextTip = -1;
        /// <summary>
        /// True while a question's replies are pending; Load re-asks the stage's question when it
        /// is set.
        /// </summary>
        public bool Waiting;
        /// <summary>
        /// An empty Property means no place was named, which keeps Consequences from arming a raid.
        /// </summary>
        public string Property = "", Dealer = "", Ending = "";
    }
}
