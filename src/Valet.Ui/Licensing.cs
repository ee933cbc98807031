using Mint.Client;
using Valet.Core;

namespace Valet.Ui;

/// <summary>The licence as the window sees it: the Mint client over the licence folder, and the status last heard from it.</summary>
public static class Licensing
{
    public static readonly MintClient Client = new(Paths.LicenceDir);

    public static LicenceStatus Status { get; private set; } = Client.Status;

    /// <summary>Whether Valet may work. The status reads the clock each time, so a trial that ends while Valet runs ends here too.</summary>
    public static bool Full => Status.CanRun;

    public static string Version => typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "";

    public const string StoreUrl = "https://store.mintmark.com/valet";
    public const string ManageUrl = "https://store.mintmark.com/account";

    /// <summary>An update found by a check earlier in this run, so the licence page can offer it without checking again.</summary>
    public static MintUpdate? PendingUpdate { get; set; }

    public static event Action? Changed;

    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => "Trial: " + Fmt.Count((long)Math.Ceiling((s.TrialEnds - DateTimeOffset.UtcNow).TotalDays), "day", "days") + " left",
        _ => "Trial ended",
    };

    public static void Set(LicenceStatus status)
    {
        Status = status;
        Changed?.Invoke();
    }

    public static void Reload() => Status = Client.Status;
}
