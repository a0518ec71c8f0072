namespace FenraLin.Api;


/// <summary>A failure worth telling the AI about in plain words.</summary>
public sealed class ApiError : Exception
{
    /// <summary>
    /// The message is the whole payload; it is shown to the AI as is.
    /// </summary>
    public ApiError(string message) : base(message) { }
}

/// <summary>A failure of the MCP relay, with the HTTP status and a short code for what went wrong.</summary>
public sealed class ApiException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}
