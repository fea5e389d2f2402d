namespace JalroVex.Client.Services;

/// <summary>
/// A failed auth call; the message is meant for the user and is shown as it is.
/// </summary>
public sealed class BackendException : Exception
{
    public BackendException(string message) : base(message) { }
}
