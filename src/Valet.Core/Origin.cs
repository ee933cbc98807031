namespace Valet.Core;

/// <summary>
/// The two addresses a browser records for a download: the site a file came from, and the page that linked to it.
///
/// <para>
/// They are kept in the file's alternate data stream, a <i>HostUrl</i> for the site and a <i>ReferrerUrl</i> for the page it was clicked on.
/// </para>
/// </summary>
public sealed record Origin(string Host, string HostUrl, string ReferrerUrl)
{
    public static readonly Origin None = new("", "", "");

    /// <summary>
    /// True even when the recorded address is not valid, so Host can be empty while Known holds.
    /// </summary>
    public bool Known => HostUrl.Length > 0 || ReferrerUrl.Length > 0;

    /// <summary>The site to file it under: the host of <i>HostUrl</i>, otherwise that of <i>ReferrerUrl</i>, without a leading <b>www.</b>.</summary>
    public string Site
    {
        get
        {
            foreach (var u in new[] { HostUrl, ReferrerUrl })
            {
                // An address that is not absolute or has no host falls through to ReferrerUrl.
                if (Uri.TryCreate(u, UriKind.Absolute, out var url) && url.Host.Length > 0)
                {
                    return url.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? url.Host[4..] : url.Host;
                }
            }
            return "";
        }
    }
}

/// <summary>
/// A picture's dimensions and when it was taken, read from its own metadata.
/// </summary>
public sealed record Picture(int Width, int Height, DateTime? Taken)
{
    /// <summary>
    /// A width of 0 is what the matcher takes to mean the details could not be read.
    /// </summary>
    public static readonly Picture None = new(0, 0, null);
}
