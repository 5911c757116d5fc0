namespace ProtocalLibComomon
{
    /// <summary>
    /// 协议包
    /// </summary>
    public interface IPackage
    {
    }
}
