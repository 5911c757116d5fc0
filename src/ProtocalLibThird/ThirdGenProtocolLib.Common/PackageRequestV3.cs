/*
 * One write or read request: target address, length, payload, and timing fields. The tests expect
 * bin parsing to fill Timeout and AfterTimeout from each frame header, and Length to equal the
 * payload size.
 */
using ProtocalLibComomon;

namespace ThirdGenProtocolLib.Common
{
    /// <summary>
    /// 三代协议读写请求
    /// </summary>
    public class PackageRequestV3 : IPackage
    {
        public uint ScanboardAddr { get; set; }

        public int Length { get; set; }

        public byte[] DataThree { get; set; }

        public int SleepTime { get; set; }

        public int Timeout { get; set; }

        public int AfterTimeout { get; set; }

        public long SpendTime { get; set; }
    }
}
