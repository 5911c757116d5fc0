/*
 * Polls one scanning card by reading one byte at address 0 through the proxy, up to times
 * attempts, and returns true on the first successful read. If times is zero or less, it returns
 * false without reading.
 */
using Nova.SampleFrameWork.Common;
using SI.ControllerMode.Equipment;
using SI.MarsProxy.Mars;
using System.Threading;

namespace ProtocalLibComomon.Logic
{
    public class PollingScannerLogic : AbstractService<PollingScannerLogic>
    {
        /// <summary>
        /// 轮询单张扫描卡，直到其应答或次数用完
        /// </summary>
        public bool CheckOneScannerState(int times, int interval, int timeout, AbstractEquipment equipment)
        {
            for (int i = 0; i < times; i++)
            {
                if (i > 0)
                {
                    // The sleep comes only between attempts: times 3 and interval 100 gives at
                    // most three reads and two waits.
                    Thread.Sleep(interval);
                }

                // The bytes read are discarded; only the success flag matters, and timeout is
                // passed straight to the proxy.
                if (LCTMarsServerProxy.Instance.ReadData(out _, 0, 1, equipment.ControllerCustomName, (byte)equipment.OutputId,
                    (ushort)equipment.Index, timeout, "", equipment.SenderIndex))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
