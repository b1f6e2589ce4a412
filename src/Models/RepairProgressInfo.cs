namespace WellaVan.Models;

public sealed class RepairProgressInfo
{
    public int CompletedFiles { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFile { get; set; } = "";
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
    public double SpeedBytesPerSecond { get; set; }
}

public sealed class RepairResult
{
    public int RequestedFiles { get; set; }
    public List<string> RepairedFiles { get; set; } = new();
    public List<string> FailedFiles { get; set; } = new();
}
