using FenraLin.Model;

namespace FenraLin.Ops;

/// <summary>Title follows the converter's table; conversion mode enumerates targets 1–3.</summary>
public enum CaseChange { Unchanged, Lower, Upper, Title }
