/*
 * Holds the state of one transfer of fixed length: a running SHA-1 hash, bytes written and
 * uploaded, and a failure flag.
 */
using System.Security.Cryptography;

namespace DemeterMount;

internal sealed class CopyUpload(long length) : IDisposable
{
    internal long Length { get; } = length;
    internal IncrementalHash Hash { get; } = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
    internal long Written { get; set; }
    internal long Uploaded { get; set; }
    internal bool Failed { get; set; }
    public void Dispose() => Hash.Dispose();
}
