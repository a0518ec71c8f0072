namespace FenraLin.Net;

/// <summary>Volume values match Viewer 2.1's KVC translations.</summary>
public enum ChatVolume { Normal, Whisper, Shout }

/// <summary>How far a local send reaches — singular per send, unlike the stacked header flags.</summary>
public enum ChatReach { Whisper, Talk, Shout, Region }
