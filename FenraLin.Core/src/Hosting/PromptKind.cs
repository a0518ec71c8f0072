namespace FenraLin.Hosting;

/// <summary>One avatar's permission prompt — the three kinds the negotiation protocol ends at a local decision.</summary>
public enum PromptKind { Offer, Menu, Permission }
