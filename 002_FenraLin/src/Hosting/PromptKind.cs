namespace FenraLin.Hosting;

/// <summary>One avatar's permission prompt — the three kinds the negotiation protocol ends at a local decision (N14).</summary>
public enum PromptKind { Offer, Menu, Permission }
