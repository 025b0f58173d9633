/*
 * A phone-only NPC with no body that sends the guard's texts and gives loaded reply buttons their
 * handlers back.
 */
using S1API.Entities;
using S1API.Messaging;

namespace SnitchMod;

// The corrections guard, our own "number" for the guard's texts. Never rings.
public sealed class SnitchGuard : NPC
{
    public override bool IsPhysical => false;

    protected override void ConfigurePrefab(NPCPrefabBuilder b) => b.WithIdentity("sn_guard", "Unknown", "Number");

    protected override void OnCreated()
    {
        base.OnCreated();
        // Until this runs, Story.Guard is null and guard texts are dropped.
        Story.Guard = this;
    }

    // The chat's buttons are stored flags, so after a save/load the ones rebuilt from the
    // data would lose their handler. Give each back its label's handler.
    protected override void OnResponseLoaded(Response response) => Story.Rebind(response);
}
