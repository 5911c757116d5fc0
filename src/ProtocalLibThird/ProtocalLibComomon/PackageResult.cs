/*
 * Outcome codes; 成功 is 0, so an unset State reads as 成功.
 */
namespace ProtocalLibComomon
{
    public enum PackageResult
    {
        成功,
        参数错误,
        操作对象为空,
        网络异常
    }
}
