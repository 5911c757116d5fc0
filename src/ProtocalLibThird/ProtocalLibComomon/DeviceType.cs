/*
 * Byte-sized device kinds; 网口, value 0, is SendDataNew's default deviceType.
 */
namespace ProtocalLibComomon
{
    public enum DeviceType : byte
    {
        网口
    }
}
