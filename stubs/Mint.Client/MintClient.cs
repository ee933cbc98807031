// A stand-in for Mint.Client, the maker's client for the Mintmark licence and update server, which cannot be
// reached from here. It has only what Valet calls. Its licence server always refuses: activation never succeeds,
// a check is unreachable, deactivation fails, and an update check or download throws MintUnreachableException.
// What it does keep is the 14-day trial, counted from the first start ever. That start and the latest time seen are
// kept per user in a folder of the client's own under the local application data, outside any data folder, so a new
// data folder does not begin the trial again; a clock earlier than the latest time seen was set back, and ends it.
using System.Globalization;

namespace Mint.Client;

public enum LicenceState { Trial, TrialEnded, Licensed }

public enum CheckOutcome { Confirmed, Unreachable, Rejected }

/// <summary>A licence as the server issues it.</summary>
public sealed record MintLicence(DateTimeOffset UpdatesUntil, DateTimeOffset? OfflineUntil);

/// <summary>
/// Where the licence stands. It is worked out against the clock each time it is read, so a status kept from
/// before the trial ended says that it has ended.
/// </summary>
public sealed record LicenceStatus(DateTimeOffset TrialEnds, bool LicenceFileRejected)
{
    public LicenceState State => DateTimeOffset.UtcNow is var now && now < TrialEnds && MintClient.Saw(now)
        ? LicenceState.Trial : LicenceState.TrialEnded;

    public bool CanRun => State == LicenceState.Trial;

    // Only the server issues a licence, and it cannot be reached.
    public MintLicence? Licence => null;

    public string Message => CanRun
        ? $"The trial ends on {TrialEnds.ToLocalTime():d MMM yyyy}."
        : "The 14-day trial has ended, and no licence is active on this PC.";
}

public sealed record ActivationResult(bool Success, string Message, LicenceStatus Status);

public sealed record LicenceCheck(CheckOutcome Outcome, LicenceStatus Status);

public sealed record MintUpdate(string Version, long Size, string Notes);

public sealed record UpdateCheck(MintUpdate? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class MintUnreachableException() : Exception("The Mintmark server could not be reached.");

public sealed class UpdateVerificationException(string message) : Exception(message);

/// <summary>The licence and updates of one program, kept in its licence folder.</summary>
public sealed class MintClient
{
    static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);

    // The user's own, not a data folder's.
    static readonly string Own = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mint.Client");
    static readonly string SeenFile = Path.Combine(Own, "seen");
    static readonly object Gate = new();
    static DateTimeOffset _seen, _kept;

    public LicenceStatus Status { get; }

    public MintClient(string licenceDir)
    {
        Directory.CreateDirectory(licenceDir);
        Directory.CreateDirectory(Own);
        var file = Path.Combine(Own, "trial");
        var now = DateTimeOffset.UtcNow;
        if (!File.Exists(file)) File.WriteAllText(file, Stamp(now));
        lock (Gate) _seen = _kept = Read(SeenFile) ?? DateTimeOffset.MinValue;
        // A start that cannot be read, or one in the future, means the file or the clock was changed:
        // the trial is over then, not begun again.
        var ends = Read(file) is { } began && began <= now ? began + TrialLength : DateTimeOffset.MinValue;
        // Only the server can vouch for a licence file, so one found here is not taken on trust.
        Status = new LicenceStatus(ends, File.Exists(Path.Combine(licenceDir, "licence.mint")));
    }

    /// <summary>
    /// Whether the clock stands at or after the latest time seen, which it then becomes; one before it was set back.
    /// The status is read often, so the time is written down at most once a minute.
    /// </summary>
    internal static bool Saw(DateTimeOffset now)
    {
        lock (Gate)
        {
            if (now < _seen) return false;
            _seen = now;
            if (now - _kept >= TimeSpan.FromMinutes(1)) { File.WriteAllText(SeenFile, Stamp(now)); _kept = now; }
            return true;
        }
    }

    static string Stamp(DateTimeOffset t) => t.ToString("o", CultureInfo.InvariantCulture);

    static DateTimeOffset? Read(string file) => File.Exists(file) && DateTimeOffset.TryParse(File.ReadAllText(file).Trim(),
        CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t : null;

    public Task<ActivationResult> ActivateAsync(string key) => Task.FromResult(new ActivationResult(false,
        "The Mintmark licence server could not be reached, so the key was not activated.", Status));

    public Task<LicenceCheck> RefreshAsync(bool force) => Task.FromResult(new LicenceCheck(CheckOutcome.Unreachable, Status));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() => Task.FromException<UpdateCheck>(new MintUnreachableException());

    public Task<string> DownloadUpdateAsync(MintUpdate update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException());

    // An installer runs only once the server's signature on it is checked, and there is no server to check it with.
    public void LaunchInstaller(string path, MintUpdate update, string args, bool runAsAdmin) =>
        throw new UpdateVerificationException("The installer could not be verified, so it was not started.");
}
