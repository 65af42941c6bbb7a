/*
 * Resolves the standard folders under a model root and compares paths on the same terms. Every
 * resolver first makes the root absolute, so a relative root depends on the current directory.
 * Comparisons normalize both sides to full paths without a trailing separator and ignore case only
 * on Windows.
 */
namespace VeldaRo;

/// <summary>The folders of a model root: ROOT/settings.json, ROOT/models (active, base, versions) and ROOT/data/incoming.</summary>
public static class ClassBuilderModelLayout
{
    public static StringComparer PathComparer { get; } = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    public static string ResolveModelsFolder(string root) => Path.Combine(Path.GetFullPath(root), "models");

    public static string GetIncomingFolder(string root) => Path.Combine(Path.GetFullPath(root), "data", "incoming");

    public static string GetTrainingDataFolder(string root) => Path.Combine(GetIncomingFolder(root), "training_data");

    public static string GetIterationsFolder(string root) => Path.Combine(Path.GetFullPath(root), "data", "iterations");

    /// <summary>
    /// A relative modelPath is resolved under the root; an absolute one replaces the root, because
    /// Path.Combine drops earlier parts when a later one is rooted.
    /// </summary>
    public static string ResolveModelPath(string root, string modelPath) => Path.GetFullPath(Path.Combine(Path.GetFullPath(root), modelPath));

    public static string? ResolveManifestPath(string modelFolder)
    {
        string manifest = Path.Combine(modelFolder, "benchmark-manifest.json");
        return File.Exists(manifest) ? manifest : null;
    }

    /// <summary>
    /// Returns false when either side is null; on Windows, "C:\a\" equals "c:\A".
    /// </summary>
    public static bool PathsEqual(string? left, string? right) =>
        left is not null && right is not null && PathComparer.Equals(Normalize(left), Normalize(right));

    /// <summary>
    /// Uses the relative path from root: "." means the same folder, and "..", a leading "../" or a
    /// rooted result (another drive) means outside. For example, with root /r, /r/models/v1 gives
    /// "models/v1" and is inside, while /rx gives "../rx" and is outside.
    /// </summary>
    public static bool IsPathWithin(string path, string root, bool includeSelf = true)
    {
        string relative = Path.GetRelativePath(Normalize(root), Normalize(path));
        if (relative == ".")
            return includeSelf;
        return relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) && !Path.IsPathRooted(relative);
    }

    /// <summary>
    /// Moves a fully qualified path under from to the same relative place under to; with from /old
    /// and to /new, /old/models/v1 becomes /new/models/v1. updated is written only when the method
    /// returns true.
    /// </summary>
    public static bool TryReplacePathPrefix(string value, string from, string to, ref string? updated)
    {
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value) || !IsPathWithin(value, from))
            return false;
        string relative = Path.GetRelativePath(Normalize(from), Normalize(value));
        updated = relative == "." ? Normalize(to) : Path.Combine(Normalize(to), relative);
        return true;
    }

    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
