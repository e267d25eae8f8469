/*
 * Holds public fields for an sha256 string, a long size and chunk strings, with no behavior.
 */
using System.Security.Cryptography;

public sealed class Artifact {
    public string sha256;
    public long size;
    public string[] chunks;
}
