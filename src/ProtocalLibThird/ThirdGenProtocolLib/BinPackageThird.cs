/*
 * Sums length bytes from start onto init and keeps the low 16 bits; for example, init 0x5555 with
 * bytes 1, 2 and 3 gives 0x555B.
 */
namespace ThirdGenProtocolLib
{
    public static class BinPackageThird
    {
        /// <summary>
        /// 16位校验和：init 加上各字节之和
        /// </summary>
        public static ushort CaculateCRC(byte[] data, int start, int length, int init)
        {
            int sum = init;
            for (int i = start; i < start + length; i++)
            {
                sum += data[i];
            }
            return (ushort)sum;
        }
    }
}
