using System.IO;

namespace Valet.Core;

/// <summary>
/// The disk as it will be once the actions planned so far in one pass are done: files planned into a place exist
/// there, files planned away do not. Two files planned in one pass then cannot be given the same name.
/// </summary>
public sealed class Overlay
{
    // A planned path and the file whose content will be there, or null where a file is planned away.
    readonly Dictionary<string, string?> _planned = new(StringComparer.OrdinalIgnoreCase);

    public bool Empty => _planned.Count == 0;

    public bool Exists(string path) => _planned.TryGetValue(path, out var real) ? real is not null : Fs.Exists(path);

    /// <summary>The file on the disk that holds what will be at <paramref name="path"/>, or null when nothing will.</summary>
    public string? ContentOf(string path) =>
        _planned.TryGetValue(path, out var real) ? real : File.Exists(path) ? path : null;

    public void Add(string path, string real) => _planned[path] = real;

    public void Remove(string path) => _planned[path] = null;

    /// <summary>The files that will be in a folder, each as the file on the disk that holds its content.</summary>
    public IEnumerable<string> FilesIn(string folder)
    {
        var here = Directory.Exists(folder) ? Directory.EnumerateFiles(folder).Where(p => !_planned.ContainsKey(p)) : [];
        var coming = _planned.Where(p => p.Value is not null && string.Equals(Path.GetDirectoryName(p.Key), folder, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Value!);
        return here.Concat(coming).ToList();
    }
}
