namespace WellaVan.Models;

public sealed class PatchProgressInfo
{
    public PatchStage Stage { get; set; }
    public double Percent { get; set; }
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
    public double SpeedBytesPerSecond { get; set; }
    public string Message { get; set; } = "";
}
