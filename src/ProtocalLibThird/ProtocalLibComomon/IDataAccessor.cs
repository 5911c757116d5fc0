/*
 * Contract for writing request packages to scanning cards and reading them back, with each call
 * answering a PackageResult. When isPublicDevice is true, which is the default, the tests expect
 * the shared selection to be used in place of the equipment argument. SendDataByCastMode has no
 * such flag. Timeouts default to 30000.
 */
using SI.ControllerMode.Equipment;
using System.Collections.Generic;

namespace ProtocalLibComomon
{
    /// <summary>
    /// 扫描卡数据读写
    /// </summary>
    public interface IDataAccessor
    {
        PackageReadResult ReadData(IPackage iPackage, bool isPublicDevice = true,
            AbstractEquipment Equipment = null, int clientTimeout = 30000);

        /// <summary>
        /// The tests expect a plain call to write every card of the controller unless
        /// ConstValue.IsCabinetTool is set.
        /// </summary>
        PackageResult SendData(IPackage iPackage, bool isPublicDevice = true, List<AbstractEquipment> listEquipment = null,
            bool isBroadcast = false, int clientTimeout = 30000, bool isSingleCardBoardcast = false);

        PackageResult SendDataNew(IPackage iPackage, bool isPublicDevice = true, List<AbstractEquipment> listEquipment = null, bool isBroadcast = false,
            int clientTimeout = 30000, bool isSingleCardBoardcast = false, byte deviceType = (byte)DeviceType.网口);

        /// <summary>
        /// Here iPackage carries a whole bin image in DataThree, and the tests expect every frame
        /// to be sent.
        /// </summary>
        PackageResult SendBinData(IPackage iPackage, bool isPublicDevice = true, List<AbstractEquipment> listEquipment = null, bool isBroadcast = false);

        /// <summary>
        /// Takes one card despite the parameter name; the tests expect only the bin's first frame
        /// to be written to it.
        /// </summary>
        PackageResult SendDataByCard(IPackage iPackage, bool isPublicDevice = true,
            AbstractEquipment listEquipment = null, bool isBroadcast = false, bool isPortBroadcast = false, int clientTimeout = 30000);

        /// <summary>
        /// Per the tests, isPortBroadcast widens the write to the card's output and isBroadcast to
        /// its whole controller.
        /// </summary>
        PackageResult SendDataByCastMode(IPackage iPackage,
            AbstractEquipment listEquipment = null, bool isBroadcast = false, bool isPortBroadcast = false, int clientTimeout = 30000);
    }
}
