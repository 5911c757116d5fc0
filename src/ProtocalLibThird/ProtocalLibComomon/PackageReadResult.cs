/*
 * Pairs a PackageResult with the bytes read; Data may be null.
 */
namespace ProtocalLibComomon
{
    public class PackageReadResult
    {
        public PackageResult State { get; set; }

        public byte[] Data { get; set; }
    }
}
