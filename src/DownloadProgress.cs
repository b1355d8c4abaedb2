/*
 * Describes download progress as an immutable record and reports skipped optional extra files.
 */
namespace DraveLix.Wpf;

/// <summary>Reports intermediate file download state without exposing UI concerns.</summary>
public sealed record DownloadProgress(
    string CurrentFile,
    int FileIndex,
    int FileCount,
    long DownloadedBytes,
    long TotalBytes,
    long TransferredThisSessionBytes);

public sealed class OptionalExtraFilesSkippedException(IEnumerable<string> paths)
    : Exception("Some optional extra files could not be downloaded and were skipped.")
{
    /// <summary>
    /// The spread copies the paths into a new list at construction.
    /// </summary>
    public IReadOnlyList<string> Paths { get; } = [.. paths];
}
