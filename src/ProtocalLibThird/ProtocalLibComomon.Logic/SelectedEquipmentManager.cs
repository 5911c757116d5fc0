/*
 * Singleton holding the current selection: cards, broadcast and port-mode flags, and ports.
 * DeviceLog reads the list for public devices, and the tests reset every field.
 */
using Nova.SampleFrameWork.Common;
using SI.ControllerMode.Equipment;
using System.Collections.Generic;

namespace ProtocalLibComomon.Logic
{
    /// <summary>
    /// 当前选中的设备
    /// </summary>
    public class SelectedEquipmentManager : AbstractService<SelectedEquipmentManager>
    {
        /// <summary>
        /// Starts empty rather than null, but the setter can replace it with anything.
        /// </summary>
        public List<AbstractEquipment> SelectedEquipmentList { get; set; } = new List<AbstractEquipment>();

        public bool IsBroadcast { get; set; }

        public bool IsPortMode { get; set; }

        /// <summary>
        /// 串口模式下选中的输出口
        /// </summary>
        public List<int> SelectPorts { get; set; } = new List<int>();
    }
}
