/*
 * Counts for a verify pass and its percent done.
 */
namespace WellaVan.Models;

public sealed class VerifyProgressInfo
{
    public int CompletedFiles { get; set; }
    public int TotalFiles { get; set; }
    public int MissingFiles { get; set; }
    public int CorruptedFiles { get; set; }
    public string CurrentFile { get; set; } = "";
    /// <summary>
    /// Returns 0 when TotalFiles is 0. Otherwise 3 of 12 gives 25.
    /// </summary>
    public double Percent => TotalFiles > 0 ? CompletedFiles * 100d / TotalFiles : 0;
}
