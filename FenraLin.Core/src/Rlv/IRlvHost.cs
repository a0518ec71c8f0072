namespace FenraLin.Rlv;

/// <summary>
/// What kind of directive this was, for what comes back on a reply. A force
/// turns the direction on the user — NOT a yield to a trusted source, but a
/// yield to the restraint itself, which is why it rides one predicate with
/// exceptions (RLVa 3.9): RLVa clears droppability while the sender holds an
/// exception (rlvsharedata.cpp), and releases outrank forces (RLVa 4.3 drops
/// tainted forces). Set by Evaluate, not by an observer's inference from the
/// text.
/// </summary>
[Flags]
public enum RlvKind { Restriction = 1, Exception = 2, Force = 4, Query = 8 }

/// <summary>
/// How much of a restriction is genuinely imposed, told to every observer as it
/// changes. Wearing is the viewer's real attachments as we find them — its
/// worn-folder scan — with no unsynthesised inventory attach behind it; Enforced
/// and Noted are what the resolver says. A link lives in one tier and reports
/// its own support, so "our inventory says we hold @detach=n" and "our
/// body says we do" stay different sentences.
/// </summary>
public enum RlvSupport
{
    /// <summary>The viewer can enforce the restriction, and does.</summary>
    Enforced,
    /// <summary>Taken on trust: nothing in the viewer or its inventory enforces it.</summary>
    Noted,
    /// <summary>Genuinely being worn — the viewer's own evidence of ownedness, not our inventory's.</summary>
    Wearing,
}

/// <summary>The shell tells the resolver one of these as it finishes us.</summary>
public enum WearAction { Wear, Add, TakeOff, ReplaceOutfit }
