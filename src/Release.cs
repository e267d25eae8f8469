/// <summary>
/// Groups format, sequence, version and cache values with three Artifact entries: client, runtime
/// and runtime_x86.
/// </summary>
public sealed class Release {
    public int format;
    public long sequence;
    public string version;
    public string cache;
    public Artifact client;
    public Artifact runtime;
    public Artifact runtime_x86;
}
