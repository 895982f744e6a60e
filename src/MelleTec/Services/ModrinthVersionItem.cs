/*
 * Holds one Modrinth version's identifiers, supported game versions and download file details, and
 * formats them into one display line.
 */
namespace MelleTec.Services;

public sealed record ModrinthVersionItem
{
    public string Id { get; init; } = "";
    public string VersionNumber { get; init; } = "";
    public List<string> GameVersions { get; init; } = [];
    public string FileName { get; init; } = "";
    public string FileUrl { get; init; } = "";
    public string Sha1 { get; init; } = "";

    /// <summary>
    /// Shows at most the first three game versions, so a list of five versions shows only its first
    /// three.
    /// </summary>
    public string Display =>
        $"{string.Join(" / ", GameVersions.Take(3))}  ·  {VersionNumber}  ·  {FileName}";
}
