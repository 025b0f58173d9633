/*
 * The host example. It loads the built mod assembly, finds the mod class through its MelonInfo
 * attribute, creates it, gives it its logger and initializes it, as MelonLoader does. Then it reads
 * commands from standard input, one a line, that play the game's part on the stand-ins, and runs
 * frames of the game: one after each command, and twenty a second during wait.
 */
using System.Globalization;
using System.Reflection;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using S1API.Entities;
using UnityEngine;
using GameProperty = Il2CppScheduleOne.Property.Property;

// Each frame adds this to Time.unscaledTime, so one second of wait is twenty frames.
const float FrameTime = 0.05f;
const string Usage = "commands: load FOLDER | menu | time DAY HHMM | wait SECONDS | own NAME X Y Z | dealer NAME | goto X Y Z | tap LABEL | pickup | hangup | sleep on|off | guest on|off | keys KEY... | save | quit";

// Loading and the attribute lookup sit outside the try below, so a missing SnitchMod.dll or
// MelonInfo ends the host at once.
var asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SnitchMod.dll"));
var info = asm.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException("SnitchMod.dll has no MelonInfo");
var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
// The logger must be set before OnInitializeMelon, since MelonMod starts it as null.
mod.LoggerInstance = new MelonLogger.Instance(info.Name);
Console.WriteLine($"[host] {info.Name} {info.Version} by {info.Author}{(MelonDebug.IsEnabled() ? ", debug mode" : "")}");
mod.OnInitializeMelon();
Console.WriteLine(Usage);

// Time moves before OnUpdate so the mod sees the new time, and the keys are cleared after it, so a
// keys command holds and presses them for one frame only.
void Frame()
{
    Time.unscaledTime += FrameTime;
    mod.OnUpdate();
    Input.Held.Clear();
    Input.Down.Clear();
}

float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
bool On(string s) => s == "on" ? true : s == "off" ? false : throw new FormatException();

while (Console.ReadLine() is { } line)
{
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    // With redirected input the commands wouldn't show in the output, so each is echoed before its
    // result.
    if (Console.IsInputRedirected) Console.WriteLine("> " + line.Trim());
    var rest = string.Join(' ', a.Skip(1));
    try
    {
        // The count includes the command word: time 2 1400 has three. A wrong count falls to
        // default, which prints the usage and runs no frame.
        switch (a[0], a.Length)
        {
            case ("load", > 1): LoadManager.Instance.StartGame(rest); break;
            case ("menu", _): LoadManager.Instance.ExitToMenu(); break;
            case ("time", 3):
                TimeManager.Instance.ElapsedDays = int.Parse(a[1]);
                TimeManager.Instance.CurrentTime = int.Parse(a[2]);
                break;
            // The loop stops above one and the frame after the switch makes up the last: wait 1
            // gives (int)(1 / 0.05) = 20, nineteen here plus one.
            case ("wait", 2): for (int i = (int)(F(a[1]) / FrameTime); i > 1; i--) Frame(); break;
            case ("own", > 4):
                // The name is every word between the command and the last three, so own The Barn
                // 110 0 0 places The Barn at (110, 0, 0); more than four words keeps at least one
                // for the name.
                var p = new GameProperty { PropertyName = string.Join(' ', a[1..^3]) };
                p.transform.position = new Vector3(F(a[^3]), F(a[^2]), F(a[^1]));
                GameProperty.OwnedProperties.Add(p);
                break;
            case ("dealer", > 1): Dealer.AllPlayerDealers.Add(new Dealer { FirstName = rest, IsRecruited = true }); break;
            case ("goto", 4): Il2CppScheduleOne.PlayerScripts.Player.Local!.transform.position = new Vector3(F(a[1]), F(a[2]), F(a[3])); break;
            case ("tap", > 1): if (!NPC.Tap(rest)) Console.WriteLine($"[host] no reply button \"{rest}\""); break;
            case ("pickup", _): CallInterface.Instance.PickUp(); break;
            case ("hangup", _): CallInterface.Instance.HangUp(); break;
            case ("sleep", 2): TimeManager.Instance.SleepInProgress = On(a[1]); break;
            // on makes the player a lobby member who isn't host, which FortifyApi.IsGuest reads as
            // a guest.
            case ("guest", 2): (Lobby.Instance.IsInLobby, Lobby.Instance.IsHost) = On(a[1]) ? (true, false) : (false, true); break;
            case ("keys", > 1):
                foreach (var k in a[1..]) { var key = Enum.Parse<KeyCode>(k, true); Input.Held.Add(key); Input.Down.Add(key); }
                break;
            case ("save", _): SaveManager.Instance.Save(); break;
            // quit returns before the final save, so it saves here itself.
            case ("quit", _): MelonPreferences.Save(); return;
            default: Console.WriteLine(Usage); continue;
        }
    }
    catch (FormatException) { Console.WriteLine(Usage); continue; }
    catch (ArgumentException) { Console.WriteLine(Usage); continue; }
    Frame();
}
// End of input saves the preferences as quit does.
MelonPreferences.Save();
