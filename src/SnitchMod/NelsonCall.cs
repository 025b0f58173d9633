/*
 * A scripted three-stage phone call from the NPC passed in, which Story queues to open the story.
 */
using S1API.Entities;
using S1API.PhoneCalls;

namespace SnitchMod;

// The first call. Nelson actually calls the player instead of texting.
internal sealed class NelsonCall : PhoneCallDefinition
{
    public NelsonCall(NPC nelson) : base(nelson)
    {
        // AfterCall sends these opening lines as a text if the call never shows on screen.
        AddStage("Hey kiddo, it's your uncle. They gave me my phone privileges back.");
        AddStage("I hear things in here, you know. Sounds like you're really making a name for yourself out there.");
        AddStage("I'm proud of you. Text me sometime, tell your old uncle how business is going. I want to hear all about it.");
        Completed();
    }
}
