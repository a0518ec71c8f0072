namespace FenraLin.Api;


/// <summary>A failure worth telling the AI about in plain words.</summary>
public sealed class ApiError : Exception
{
    /// <summary>
    /// The message is the whole payload; it is shown to the AI as is.
    /// </summary>
    public ApiError(string message) : base(message) { }
}
