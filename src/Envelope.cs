/// <summary>
/// Pairs a manifest string with a signature string; the class itself performs no checking.
/// </summary>
public sealed class Envelope {
    public string manifest;
    public string signature;
}
