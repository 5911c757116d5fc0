/*
 * Writes device and result lines through LogHelper at level 信息, under the captions 操作设备 and 操作结果.
 * The single-item and bool overloads funnel into the list and PackageResult forms.
 */
using Common.Log;
using ProtocalLibComomon;
using ProtocalLibComomon.Logic;
using SI.ControllerMode.Equipment;
using System.Collections.Generic;

namespace DeviceLogHelper
{
    /// <summary>
    /// 记录操作的设备与结果
    /// </summary>
    public static class DeviceLog
    {
        public static void LogDevice(bool isPublicDevice, AbstractEquipment equipment)
        {
            // A null equipment stays null and is logged as empty content, not as a one-item list.
            LogDevices(isPublicDevice, equipment == null ? null : new List<AbstractEquipment> { equipment });
        }

        public static void LogDevices(bool isPublicDevice, List<AbstractEquipment> listEquipment)
        {
            // When isPublicDevice is true, the argument is ignored and the shared selection is
            // logged; each device prints through ToString.
            List<AbstractEquipment> list = isPublicDevice ? SelectedEquipmentManager.Instance.SelectedEquipmentList : listEquipment;
            Write("操作设备", list == null ? "" : string.Join(", ", list));
        }

        public static void LogResult(PackageReadResult result)
        {
            // Only the state is logged; the data bytes are dropped.
            LogResult(result.State);
        }

        public static void LogResult(PackageResult result)
        {
            Write("操作结果", result.ToString());
        }

        public static void LogResult(bool result)
        {
            // true maps to 成功 and false to 网络异常.
            LogResult(result ? PackageResult.成功 : PackageResult.网络异常);
        }

        private static void Write(string caption, string content)
        {
            LogHelper.WriteLog(new MsgInfo()
            {
                Caption = caption,
                Content = content,
                ErrLevel = ErrLevel.信息
            });
        }
    }
}
