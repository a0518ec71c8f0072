namespace FenraLin.Ops;

/// <summary>What a step's check found before it runs.</summary>
public enum OpCheck { Ready, AlreadyDone, Conflict, Gone }

/// <summary>Where a step stands.</summary>
public enum OpStatus { Pending, Done, AlreadyDone, Conflict, Failed, Skipped }
