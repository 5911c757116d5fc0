namespace SI.ControllerMode.Equipment
{
    /// <summary>
    /// 扫描卡在链路中的位置
    /// </summary>
    public abstract class AbstractEquipment
    {
        /// <summary>
        /// 控制器名称
        /// </summary>
        public string ControllerCustomName { get; set; }

        /// <summary>
        /// 发送卡序号
        /// </summary>
        public byte SenderIndex { get; set; }

        /// <summary>
        /// 输出口
        /// </summary>
        public int OutputId { get; set; }

        /// <summary>
        /// 输出口上的序号
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// OutputId and Index are cast to byte and ushort when passed to the proxy, so larger
        /// values wrap.
        /// </summary>
        public override string ToString()
        {
            return $"{ControllerCustomName}/{SenderIndex}/{OutputId}/{Index}";
        }
    }
}
