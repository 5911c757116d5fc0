/*
 * Log levels; 信息 is the only member, and DeviceLog writes with it.
 */
namespace Common.Log
{
    public enum ErrLevel
    {
        信息
    }
}
