using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>What a gesture played from inventory reaches: our own avatar's animations, the chat
/// line the caller says through, and a sound heard in-world.</summary>
public sealed class GestureTarget(SlSession session, Func<string, Task> say) : IGestureTarget
{
    public Task StartAnimationAsync(UUID id) => session.PlayAnimationAsync(id);

    public void StopAnimation(UUID id) => session.StopAnimation(id);

    public bool IsPlaying(UUID id) => session.IsAnimationPlaying(id);

    public Task SayAsync(string text) => say(text);

    // Played at our avatar, so everyone near hears it as the gesture's sound.
    public void TriggerSound(UUID id) => session.Client.Sound.SendSoundTrigger(id);
}
