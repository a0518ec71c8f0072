using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>
/// What HUD prims reach (llStartObjectAnimation, llSay, llPlaySound and the
/// rest — N9). The shell's avatar implements it against libremetaverse's
/// <c>AgentManager</c>; headless never constructs one, so every consumer keeps
/// guarding <c>Avatar != null</c> and behaviour is unchanged until the app
/// wires it.
/// </summary>
/// <remarks>
/// Not a <see cref="GridClient"/> concern: libremetaverse's
/// <c>AgentManager.AvatarAnimation</c> handling already keys animations by
/// object UUID (the L7 fix is upstream now), so the viewhost only needs a
/// client to ask and a client to tell.
/// </remarks>
public interface IGestureTarget
{
    /// <summary>Ask the grid to animate us; resolves when requested. Empty id stops one already playing (Playing stays true until the grid confirms the stop).</summary>
    Task StartAnimationAsync(UUID id);

    /// <summary>Stop it.</summary>
    void StopAnimation(UUID id);

    /// <summary>Whether the grid has confirmed it: AvatarAnimation is the authority, lag and HUD drag included.</summary>
    bool IsPlaying(UUID id);

    /// <summary>Speak as the avatar (/84 binding and llSay). Resolves when sent — actively non-chat.</summary>
    Task SayAsync(string text);

    /// <summary>Play a sound over local (llPlaySound, N12); the window's muted-sounds rule decides.</summary>
    void TriggerSound(UUID id);
}
