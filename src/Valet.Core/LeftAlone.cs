namespace Valet.Core;

/// <summary>
/// An action that was not done, and the file left where it was, with the reason in plain words.
/// <paramref name="andRetry"/> asks for the file to be tried again later; <paramref name="andIgnore"/> marks it as dealt
/// with by the rule, so it is not taken up again until it changes.
/// </summary>
public sealed class LeftAlone(string message, bool andRetry = false, bool andIgnore = true) : Exception(message)
{
    public bool Retry => andRetry;
    public bool Final => andIgnore;
}

/// <summary>What a run of chosen actions did: how many files it acted on, and each one it left, with why.</summary>
public sealed class RunReport
{
    public int Acted;
    public List<(string Path, string Reason)> Left = [];
}

/// <summary>Settings for development and the tests, read from the environment.</summary>
public static class Dev
{
    /// <summary>VALET_HOME: the folder that stands for the user's own, so the known folders are under it.</summary>
    public static string? Home => Environment.GetEnvironmentVariable("VALET_HOME") is { Length: > 0 } h ? h : null;
}
