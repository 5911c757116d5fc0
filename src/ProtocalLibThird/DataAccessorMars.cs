/*
 * Implements IDataAccessor by sending scanning-card reads and writes through
 * LCTMarsServerProxy.Instance. The target is either the shared selection in
 * SelectedEquipmentManager.Instance (when isPublicDevice is true) or equipment the caller passes
 * in. Each write uses one of three addressings: a broadcast form that passes byte.MaxValue and
 * ushort.MaxValue for sender, output and card index; a port form with the real sender and output
 * but ushort.MaxValue as the index; or an exact sender/output/index per card. Binary payloads are
 * parsed by ChangeBinToPackages or ChangeBinToPackagesPw into per-frame PackageRequestV3 objects,
 * which SendBinData and SendDataByCard then send. Requests are logged through LogHelper, and most
 * outcomes through DeviceLog.
 */
using Common.Log;
using Common.Params;
using DeviceLogHelper;
using Newtonsoft.Json;
using Nova.SampleFrameWork.Common;
using Nova.SampleFrameWork.Utilities;
using ProtocalLibComomon;
using ProtocalLibComomon.Logic;
using SI.ControllerMode.Equipment;
using SI.MarsProxy.Mars;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ThirdGenProtocolLib;
using ThirdGenProtocolLib.Common;

namespace ThirdGenProtocol
{
    /// <summary>
    /// Holds no fields, so all state it reads is the shared singletons
    /// SelectedEquipmentManager.Instance, ConstValue.Instance and LCTMarsServerProxy.Instance. A
    /// call therefore behaves differently depending on the current selection, port mode and
    /// broadcast flags.
    /// </summary>
    public class DataAccessorMars : AbstractService<DataAccessorMars>, IDataAccessor
    {

        /// <summary>
        /// 回读扫描卡数据
        /// </summary>
        /// <param name="iPackage"></param>
        /// <param name="isPublicDevice"></param>
        /// <param name="Equipment"></param>
        /// <param name="clientTimeout"></param>
        /// <returns></returns>
        public PackageReadResult ReadData(IPackage iPackage, bool isPublicDevice = true, 
            AbstractEquipment Equipment = null, int  clientTimeout = 30000)
        {
            LogHelper.WriteLog(new MsgInfo()
            {
                Caption = "参数回读【Mars】",
                Content = JsonConvert.SerializeObject(iPackage),
                ErrLevel = ErrLevel.信息
            });

            // Logs which device is in play before validation, so even rejected requests leave a
            // device entry in the log.
            DeviceLog.LogDevice(isPublicDevice, Equipment);

            // Only PackageRequestV3 carries ScanboardAddr and Length. Any other IPackage is
            // rejected with 参数错误 in the else branch at the end.
            if (iPackage is PackageRequestV3)
            {
                PackageReadResult result = new PackageReadResult();
                PackageRequestV3 request = (PackageRequestV3)iPackage;
                // A zero Length is refused before any proxy call. The result then falls through to
                // the shared DeviceLog.LogResult and return below.
                if (request.Length == 0)
                {
                    result.State = PackageResult.参数错误;
                }
                else
                {
                    // The public path reads from the first entry of the shared selection and
                    // ignores the Equipment argument. The other path requires Equipment and
                    // ignores the selection.
                    if (isPublicDevice)
                    {
                        if (SelectedEquipmentManager.Instance.SelectedEquipmentList == null
                            || SelectedEquipmentManager.Instance.SelectedEquipmentList.Count == 0)
                        {
                            result.State = PackageResult.操作对象为空;
                            DeviceLog.LogResult(result);
                            return result;
                        }

                        AbstractEquipment equipment = SelectedEquipmentManager.Instance.SelectedEquipmentList[0];
                        // The read sends controller name, output, card index and sender index
                        // taken from the equipment, with 5000 as the timeout argument. True fills
                        // recvBuff, and that buffer becomes result.Data. False is reported as
                        // 网络异常, with no data attached.
                        bool IsConnect = LCTMarsServerProxy.Instance.ReadData(out byte[] recvBuff, request.ScanboardAddr, request.Length, equipment.ControllerCustomName, (byte)equipment.OutputId, (ushort)equipment.Index, 5000,"",equipment.SenderIndex);
                        if (IsConnect)
                        {
                            result.State = PackageResult.成功;
                            result.Data = recvBuff;
                        }
                        else
                        {
                            result.State = PackageResult.网络异常;
                        }
                    }
                    else
                    {
                        // An empty selection (above) and a null Equipment both return early with
                        // their own LogResult call. They never reach the log at the end of the
                        // block.
                        if (Equipment == null)
                        {
                            result.State = PackageResult.操作对象为空;
                            DeviceLog.LogResult(result);
                            return result;
                        }

                        bool IsConnect = LCTMarsServerProxy.Instance.ReadData(out byte[] recvBuff, request.ScanboardAddr, request.Length, Equipment.ControllerCustomName, (byte)Equipment.OutputId, (ushort)Equipment.Index, 5000, "", Equipment.SenderIndex);
                        if (IsConnect)
                        {
                            result.State = PackageResult.成功;
                            result.Data = recvBuff;
                        }
                        else
                        {
                            result.State = PackageResult.网络异常;
                        }
                    }
                }

                // Reached by the Length check and by both read branches. This makes it the single
                // place where those outcomes are logged.
                DeviceLog.LogResult(result);
                return result;
            }
            else
            {
                // This branch builds a fresh result, so Data stays unset for non-V3 packages.
                DeviceLog.LogResult(PackageResult.参数错误);
                return new PackageReadResult()
                {
                    State = PackageResult.参数错误
                };
            }
        }

        /// <summary>
        /// 将二进制数据拆分为单帧后逐帧下发
        /// </summary>
        /// <param name="iPackage"></param>
        /// <param name="isPublicDevice"></param>
        /// <param name="listEquipment"></param>
        /// <param name="isBroadcast"></param>
        /// <returns></returns>
        public PackageResult SendBinData(IPackage iPackage, bool isPublicDevice = true, List<AbstractEquipment> listEquipment = null, bool isBroadcast = false)
        {
            // Splits the package's DataThree payload into frames. Every frame is sent in file
            // order, and the first non-成功 result stops the loop, so later frames are never sent.
            List<IPackage> list = ChangeBinToPackages((iPackage as PackageRequestV3).DataThree);
            // Starts as 网络异常, not 成功. If parsing yields no frames (input shorter than 64 bytes, a
            // CRC mismatch or a bad first frame), nothing is sent and 网络异常 is returned.
            PackageResult result = PackageResult.网络异常;

            // In port mode each frame goes through SendPortMode, which reads the port list from
            // the shared selection. The isPublicDevice, listEquipment and isBroadcast arguments
            // only matter in the other branch.
            if (SelectedEquipmentManager.Instance.IsPortMode)
            {
                foreach (var item in list)
                {
                    result = SendPortMode(item as PackageRequestV3);
                    if (result != PackageResult.成功)
                    {
                        break;
                    }
                }
            }
            else
            {
                foreach (var item in list)
                {
                    // Passes isSingleCardBoardcast as false and clientTimeout as 30000. Each
                    // frame's own Timeout, SleepTime and AfterTimeout, parsed from its header,
                    // drive the proxy call and the delay afterwards.
                    result = SendData(item, isPublicDevice, listEquipment, isBroadcast, 30000, false);
                    if (result != PackageResult.成功)
                    {
                        break;
                    }
                }
            }


         
            return result;
        }

        /// <summary>
        /// Sends one PackageRequestV3 payload. It can go as one broadcast write, through
        /// SendPortMode, or as one write per card in listEquipment. The elapsed time is stored in
        /// request.SpendTime on every branch that reaches a proxy write.
        /// </summary>
        public PackageResult SendData(IPackage iPackage,  bool isPublicDevice = true, List<AbstractEquipment> listEquipment = null,
            bool isBroadcast = false, int clientTimeout = 30000,bool isSingleCardBoardcast = false)
        {
            LogHelper.WriteLog(new MsgInfo()
            {
                Caption = "参数下发【Mars】",
                Content = JsonConvert.SerializeObject(iPackage),
                ErrLevel = ErrLevel.信息
            });

            DeviceLog.LogDevices(isPublicDevice, listEquipment);

            if (iPackage is PackageRequestV3)
            {
                PackageRequestV3 request = (PackageRequestV3)iPackage;
                // An empty or null payload is refused before any logging of the result. Callers
                // only see 参数错误.
                if (request.DataThree == null || request.DataThree.Length == 0)
                {
                    return PackageResult.参数错误;
                }

                // Started before any proxy call, so SpendTime includes the write itself and any
                // AfterTimeout delay that follows.
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                PackageResult result = PackageResult.成功;
               
                if (isPublicDevice)
                {
                    //若发送目标为空则
                    if (SelectedEquipmentManager.Instance.SelectedEquipmentList == null
                        || SelectedEquipmentManager.Instance.SelectedEquipmentList.Count == 0)
                    {
                        DeviceLog.LogResult(PackageResult.操作对象为空);
                        return PackageResult.操作对象为空;
                    }

                    //多addr只发一次广播
                    if (SelectedEquipmentManager.Instance.IsBroadcast ||!ConstValue.Instance.IsCabinetTool)
                    {
                   
                        // Broadcast is chosen when the selection's IsBroadcast flag is set or
                        // ConstValue.Instance.IsCabinetTool is false. Only the first selected
                        // equipment's controller name is used, and sender, output and index are
                        // all-ones. The proxy timeout is Timeout + SleepTime, e.g. 200 + 50 = 250.
                        bool IsSuccess = LCTMarsServerProxy.Instance.WriteData(request.DataThree, 
                            request.ScanboardAddr, SelectedEquipmentManager.Instance.SelectedEquipmentList[0].ControllerCustomName, 
                            byte.MaxValue, byte.MaxValue, ushort.MaxValue,request.Timeout+request.SleepTime,"",(byte)DeviceType.网口);
                        if (IsSuccess)
                        {
                            // The AfterTimeout delay only runs after a successful write. A failed
                            // broadcast returns at once.
                            if (request.AfterTimeout > 0)
                                ThreadNewUtils.Delay(request.AfterTimeout, 20);
                            request.SpendTime = sw.ElapsedMilliseconds;
                            DeviceLog.LogResult(PackageResult.成功);
                            return PackageResult.成功;
                        }
                        else
                        {
                            DeviceLog.LogResult(PackageResult.网络异常);
                            return PackageResult.网络异常;
                        }
                    }
                    //单addr发N次了
                    else
                    {
                        // With several cabinet-tool targets and no broadcast flag, the write goes
                        // through SendPortMode, which sends once per selected port or per selected
                        // card. Its result then goes to the common SpendTime and log code below.
                        result = SendPortMode(request);
                    }
                }
                else
                {
                    // The non-public path needs a caller-supplied, non-empty listEquipment. The
                    // shared selection is not consulted.
                    if (listEquipment == null || listEquipment.Count == 0)
                    {
                        DeviceLog.LogResult(PackageResult.操作对象为空);
                        return PackageResult.操作对象为空;
                    }

                    if (isBroadcast || !ConstValue.Instance.IsCabinetTool)
                    {
                        // 下发数据到目标接口的所有设备
                        bool IsSuccess = LCTMarsServerProxy.Instance.WriteData(request.DataThree,
                              request.ScanboardAddr, listEquipment[0].ControllerCustomName, byte.MaxValue,
                              byte.MaxValue, ushort.MaxValue, request.Timeout + request.SleepTime, "", (byte)DeviceType.网口);

                        // Same broadcast rule as the public branch, but the flag comes from the
                        // isBroadcast argument. The first list entry only supplies the controller
                        // name.
                        if (request.AfterTimeout > 0 & IsSuccess)
                            ThreadNewUtils.Delay(request.AfterTimeout, 20);

                        request.SpendTime = sw.ElapsedMilliseconds;
                        DeviceLog.LogResult(IsSuccess);
                        return IsSuccess ? PackageResult.成功 : PackageResult.网络异常;
                    }
                    else
                    {
                      
                        // 下发数据到目标接口的所有设备
                        for (int j = 0; j < listEquipment?.Count; j++)
                        {
                            // Writes to each card in list order using its own sender, output and
                            // index. A successful write is followed by the AfterTimeout delay. The
                            // first failure sets 网络异常 and stops the loop, so later cards are
                            // skipped.
                            bool IsSuccess = LCTMarsServerProxy.Instance.WriteData(request.DataThree,
                                  request.ScanboardAddr, listEquipment[j].ControllerCustomName, listEquipment[j].SenderIndex, 
                                  (byte)listEquipment[j].OutputId, (ushort)listEquipment[j].Index, 
                                  request.Timeout+request.SleepTime, "", (byte)DeviceType.网口);
                            if (request.AfterTimeout > 0 & IsSuccess)
                                ThreadNewUtils.Delay(request.AfterTimeout, 20);

                            if (!IsSuccess)
                            {
                                result = PackageResult.网络异常;
                                break;
                            }
                        }
                    }
                }

                // Reached by the SendPortMode branch and the per-card loop. The broadcast branches
                // return earlier with their own SpendTime and log.
                request.SpendTime = sw.ElapsedMilliseconds;
                DeviceLog.LogResult(result);
                return result;
            }
            else
            {
                DeviceLog.LogResult(PackageResult.参数错误);
                return PackageResult.参数错误;
            }
        }

        /// <summary>
        /// Differs from SendData in three ways. Broadcast depends only on the IsBroadcast flag or
        /// the isBroadcast argument, not on IsCabinetTool. The public non-broadcast case loops over
        /// the selection inline instead of calling SendPortMode. SpendTime is not recorded.
        /// </summary>
        public PackageResult SendDataNew(IPackage iPackage, bool isPublicDevice = true, List<AbstractEquipment> listEquipment = null, bool isBroadcast = false,
            int clientTimeout = 30000, bool isSingleCardBoardcast = false, byte deviceType = (byte)DeviceType.网口)
        {
            LogHelper.WriteLog(new MsgInfo()
            {
                Caption = "参数下发【Mars】SendDataNew",
                Content = JsonConvert.SerializeObject(iPackage),
                ErrLevel = ErrLevel.信息
            });

            DeviceLog.LogDevices(isPublicDevice, listEquipment);

            if (iPackage is PackageRequestV3)
            {
                PackageRequestV3 request = (PackageRequestV3)iPackage;
                if (request.DataThree == null || request.DataThree.Length == 0)
                {
                    return PackageResult.参数错误;
                }

                PackageResult result = PackageResult.成功;

                // The public path needs a non-empty shared selection. An empty one returns 操作对象为空
                // before any write.
                if (isPublicDevice)
                {
                    //若发送目标为空则
                    if (SelectedEquipmentManager.Instance.SelectedEquipmentList == null
                        || SelectedEquipmentManager.Instance.SelectedEquipmentList.Count == 0)
                    {
                        DeviceLog.LogResult(PackageResult.操作对象为空);
                        return PackageResult.操作对象为空;
                    }

                    //多addr只发一次广播
                    if (SelectedEquipmentManager.Instance.IsBroadcast)
                    {

                        // A single write to the first selected controller with all-ones sender,
                        // output and index. The device type is fixed to 网口 here, whatever
                        // deviceType says.
                        bool IsSuccess = LCTMarsServerProxy.Instance.WriteData(request.DataThree,
                            request.ScanboardAddr, SelectedEquipmentManager.Instance.SelectedEquipmentList[0].ControllerCustomName,
                            byte.MaxValue, byte.MaxValue, ushort.MaxValue, request.Timeout + request.SleepTime, "", (byte)DeviceType.网口);
                        if (IsSuccess)
                        {
                            if (request.AfterTimeout > 0)
                                ThreadNewUtils.Delay(request.AfterTimeout, 20);
                            DeviceLog.LogResult(PackageResult.成功);
                            return PackageResult.成功;
                        }
                        else
                        {
                            DeviceLog.LogResult(PackageResult.网络异常);
                            return PackageResult.网络异常;
                        }
                    }
                    //单addr发N次了
                    else
                    {
                        // 下发数据到目标接口的所有设备
                        for (int i = 0; i < SelectedEquipmentManager.Instance.SelectedEquipmentList.Count; i++)
                        {
                            AbstractEquipment equipment = SelectedEquipmentManager.Instance.SelectedEquipmentList[i];
                            // Each selected card is addressed by its own sender, output and index.
                            // This is the only write in the method that passes the deviceType
                            // argument. The first failure stops the loop and yields 网络异常.
                            bool IsSuccess = LCTMarsServerProxy.Instance.WriteData(request.DataThree,
                                request.ScanboardAddr, equipment.ControllerCustomName,
                                equipment.SenderIndex, (byte)equipment.OutputId, (ushort)equipment.Index,
                                request.Timeout + request.SleepTime, "", deviceType);
                            if (request.AfterTimeout > 0 & IsSuccess)
                                ThreadNewUtils.Delay(request.AfterTimeout, 20);

                            if (!IsSuccess)
                            {
                                result = PackageResult.网络异常;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Outside public mode the shared selection is ignored, so an empty or null
                    // listEquipment is the only target check.
                    if (listEquipment == null || listEquipment.Count == 0)
                    {
                        DeviceLog.LogResult(PackageResult.操作对象为空);
                        return PackageResult.操作对象为空;
                    }

                    if (isBroadcast)
                    {
                        // 下发数据到目标接口的所有设备
                        bool IsSuccess = LCTMarsServerProxy.Instance.WriteData(request.DataThree,
                              request.ScanboardAddr, listEquipment[0].ControllerCustomName, byte.MaxValue,
                              byte.MaxValue, ushort.MaxValue, request.Timeout + request.SleepTime, "", (byte)DeviceType.网口);

                        if (request.AfterTimeout > 0 & IsSuccess)
                            ThreadNewUtils.Delay(request.AfterTimeout, 20);

                        DeviceLog.LogResult(IsSuccess);
                        return IsSuccess ? PackageResult.成功 : PackageResult.网络异常;
                    }
                    else
                    {

                        // 下发数据到目标接口的所有设备
                        for (int j = 0; j < listEquipment?.Count; j++)
                        {
                            // Same per-card loop as the public path, but the device type is fixed
                            // to 网口 and the AfterTimeout delay runs after each successful write.
                            bool IsSuccess = LCTMarsServerProxy.Instance.WriteData(request.DataThree,
                                  request.ScanboardAddr, listEquipment[j].ControllerCustomName, listEquipment[j].SenderIndex,
                                  (byte)listEquipment[j].OutputId, (ushort)listEquipment[j].Index,
                                  request.Timeout + request.SleepTime, "", (byte)DeviceType.网口);
                            if (request.AfterTimeout > 0 & IsSuccess)
                                ThreadNewUtils.Delay(request.AfterTimeout, 20);

                            if (!IsSuccess)
                            {
                                result = PackageResult.网络异常;
                                break;
                            }
                        }
                    }
                }

                // Both loops end here. 成功 means every target accepted the write, because any
                // failure breaks out with 网络异常.
                DeviceLog.LogResult(result);
                return result;
            }
            else
            {
                DeviceLog.LogResult(PackageResult.参数错误);
                return PackageResult.参数错误;
            }
        }

        /// <summary>
        /// 发送串口组合发送
        /// </summary>
        /// <param name="package"></param>
        /// <returns></returns>
        public PackageResult SendPortMode(PackageRequestV3 package)
        {
            // Stays 成功 unless a write fails. If the selection is empty or null, neither branch
            // writes anything and 成功 is still returned.
            PackageResult result = PackageResult.成功;
            AbstractEquipment equipment;
            bool  IsSuccess;
            //下发选中的串口
            if (SelectedEquipmentManager.Instance.IsPortMode && SelectedEquipmentManager.Instance.SelectPorts.Count > 0)
            {
                // The port branch runs only when port mode is on and at least one port is
                // selected. It sends once per selected port, not once per card.
                foreach (var item in SelectedEquipmentManager.Instance.SelectPorts)
                {
                    // Each port is matched by comparing equipment OutputId with the port value.
                    // The first selected equipment on that output supplies controller name and
                    // sender index.
                    equipment = SelectedEquipmentManager.Instance.SelectedEquipmentList.FirstOrDefault(r => r.OutputId == item);
                    // The index argument is ushort.MaxValue, so one write covers the whole port
                    // instead of one card.
                    IsSuccess = LCTMarsServerProxy.Instance.WriteData(package.DataThree,
                                                             package.ScanboardAddr, equipment.ControllerCustomName, equipment.SenderIndex, (byte)equipment.OutputId,
                                                             ushort.MaxValue, package.Timeout + package.SleepTime, "", (byte)DeviceType.网口);
                    if (!IsSuccess)
                    {
                        result = PackageResult.网络异常;
                        break;
                    }
                }
            }
            else
            {
                // 下发数据到目标接口的所有设备
                for (int i = 0; i < SelectedEquipmentManager.Instance.SelectedEquipmentList?.Count; i++)
                {
                    equipment = SelectedEquipmentManager.Instance.SelectedEquipmentList[i];
                    // The fallback branch writes each selected card individually with its own
                    // index, stopping at the first failure.
                    IsSuccess = LCTMarsServerProxy.Instance.WriteData(package.DataThree,
                        package.ScanboardAddr, equipment.ControllerCustomName, equipment.SenderIndex, (byte)equipment.OutputId, (ushort)equipment.Index,
                        package.Timeout + package.SleepTime, "", (byte)DeviceType.网口);
                    if (!IsSuccess)
                    {
                        result = PackageResult.网络异常;
                        break;
                    }
                }
                
            }
            // The AfterTimeout delay runs once after all writes, even when a write failed. In
            // SendData the delay instead follows each write.
            if (package.AfterTimeout > 0)
                ThreadNewUtils.Delay(package.AfterTimeout, 20);


            return result;
        }

        /// <summary>
        /// 二进制转换为单帧
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        public List<IPackage> ChangeBinToPackages(byte[] array)
        {
            // The container has a 64-byte file header followed by back-to-back frames. Each frame
            // starts with its 4-byte little-endian total length and has a 32-byte frame header
            // before its payload.
            List<IPackage> list = new List<IPackage>();
            byte[] frame = null;
            byte[] frameData = null;
            int pos = 64;
            int len;

            // Input shorter than the file header yields an empty list rather than an exception.
            if (array == null || array.Length < 64)
            {
                return list;
            }

            // The CRC over everything after byte 64, seeded with 0x5555, must equal the
            // little-endian 16-bit value in header bytes 8 and 9. For example, bytes 0x34, 0x12
            // give 0x1234. A mismatch discards the whole file.
            if (BinPackageThird.CaculateCRC(array, 64, array.Length - 64, 0x5555) != (array[8] + (array[9] << 8)))
            {
                return list;
            }

            while (pos < array.Length)
            {
                // One to three trailing bytes cannot hold a length field. Parsing stops and
                // returns the frames read so far.
                if (array.Length - pos < 4)
                {
                    return list;
                }

                // Builds a little-endian length. If the top byte has bit 7 set, the shift gives a
                // negative int, which the check below also rejects.
                len = array[pos] + (array[pos + 1] << 8) + (array[pos + 2] << 16) + (array[pos + 3] << 24);

                // A length under 32 cannot hold the frame header, and one past the end of the
                // array is truncated. Either ends parsing, keeping earlier frames, so a bad frame
                // silently drops itself and every frame after it.
                if (len < 32 || len > array.Length - pos)
                {
                    return list;
                }

                frame = new byte[len];

                Array.Copy(array, pos, frame, 0, len);

                // The payload is everything after the 32-byte frame header. A frame of exactly 32
                // bytes gives an empty DataThree.
                frameData = new byte[frame.Length - 32];
                Array.Copy(frame, 32, frameData, 0, frameData.Length);
                pos += len;

                // Frame header fields are little-endian: ScanboardAddr in bytes 6–9, SleepTime in
                // 14–15, Timeout in 16–17 and AfterTimeout in 18–19.
                uint ScanboardAddr = (uint)(frame[6] + (frame[7] << 8) + (frame[8] << 16) + (frame[9] << 24));
                int SleepTime = frame[14] + (frame[15] << 8);
                int Timeout = frame[16] + (frame[17] << 8);
                int AfterTimeout = frame[18] + (frame[19] << 8);
                //设置是否延时后置标记
                if ((AfterTimeout & 0x80) != 0x80)
                {
                    // The value is kept whole only when bit 0x80 of the low byte is set, and it
                    // keeps that bit. Bytes 0x90, 0x01 give 0x0190 = 400, which is kept. Bytes
                    // 0x10, 0x01 give 272, which has no flag and becomes 0.
                    AfterTimeout = 0;
                }
                

                // Length mirrors the payload size. These frames carry no SpendTime until a send
                // method sets it.
                list.Add(new PackageRequestV3()
                {
                    ScanboardAddr = ScanboardAddr,
                    Length = frameData.Length,
                    DataThree = frameData,
                    SleepTime = SleepTime,
                    Timeout = Timeout,
                    AfterTimeout = AfterTimeout,
                });
            }
            return list;
        }

        /// <summary>
        /// 二进制转换为单帧
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        public List<IPackage> ChangeBinToPackagesPw(byte[] array)
        {
            // Uses the same container layout, CRC check and length rules as ChangeBinToPackages.
            // Only the AfterTimeout decoding differs.
            List<IPackage> list = new List<IPackage>();
            byte[] frame = null;
            byte[] frameData = null;
            int pos = 64;
            int len;

            if (array == null || array.Length < 64)
            {
                return list;
            }

            if (BinPackageThird.CaculateCRC(array, 64, array.Length - 64, 0x5555) != (array[8] + (array[9] << 8)))
            {
                return list;
            }

            while (pos < array.Length)
            {
                if (array.Length - pos < 4)
                {
                    return list;
                }

                len = array[pos] + (array[pos + 1] << 8) + (array[pos + 2] << 16) + (array[pos + 3] << 24);

                if (len < 32 || len > array.Length - pos)
                {
                    return list;
                }

                frame = new byte[len];

                Array.Copy(array, pos, frame, 0, len);

                frameData = new byte[frame.Length - 32];
                Array.Copy(frame, 32, frameData, 0, frameData.Length);
                pos += len;

                uint ScanboardAddr = (uint)(frame[6] + (frame[7] << 8) + (frame[8] << 16) + (frame[9] << 24));
                int SleepTime = frame[14] + (frame[15] << 8);
                int Timeout = frame[16] + (frame[17] << 8);
                int AfterTimeout =0;
                // Here the flag is bit 7 of the high byte, frame[19]. The delay is the remaining
                // 15 bits.
                if ((frame[19] & 0x80) == 0x80)
                {
                    // Example: frame[18] = 0xF4 and frame[19] = 0x81 set the flag and give (0x01
                    // << 8) | 0xF4 = 500. With frame[19] = 0x01 the flag is clear and the delay is
                    // 0.
                    AfterTimeout =((frame[19] & 0x7f)  << 8)| frame[18];
                }
                //设置是否延时后置标记
                else
                {
                    AfterTimeout = 0;
                }


                list.Add(new PackageRequestV3()
                {
                    ScanboardAddr = ScanboardAddr,
                    Length = frameData.Length,
                    DataThree = frameData,
                    SleepTime = SleepTime,
                    Timeout = Timeout,
                    AfterTimeout = AfterTimeout,
                });
            }
            return list;
        }

        /// <summary>
        /// 按单张卡下发二进制数据的首帧
        /// </summary>
        /// <param name="iPackage"></param>
        /// <param name="isPublicDevice"></param>
        /// <param name="listEquipment"></param>
        /// <param name="isBroadcast"></param>
        /// <param name="isPortBroadcast"></param>
        /// <param name="clientTimeout"></param>
        /// <returns></returns>
        public PackageResult SendDataByCard(IPackage iPackage, bool isPublicDevice = true,
            AbstractEquipment listEquipment = null, bool isBroadcast = false,bool isPortBroadcast = false, int clientTimeout = 30000)
        {
            // Parsing happens before the type check. A non-V3 package makes the null-conditional
            // pass null, which the parser turns into an empty list.
            List<IPackage> iPackages = ChangeBinToPackagesPw((iPackage as PackageRequestV3)?.DataThree);

            LogHelper.WriteLog(new MsgInfo()
            {
                Caption = "参数下发【Mars】",
                Content = JsonConvert.SerializeObject(iPackage),
                ErrLevel = ErrLevel.信息
            });

            if (iPackage is PackageRequestV3)
            {
                // Only the first parsed frame is sent, and any later frames are ignored. An empty
                // frame list gives null and 参数错误. SpendTime below is written to this parsed frame,
                // which is a separate object from iPackage.
                PackageRequestV3 request = (PackageRequestV3)iPackages.FirstOrDefault();
                if (request == null || request.DataThree == null || request.DataThree.Length == 0)
                {
                    return PackageResult.参数错误;
                }

                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                PackageResult result = PackageResult.成功;

                if (listEquipment == null)
                {
                    DeviceLog.LogResult(PackageResult.操作对象为空);
                    return PackageResult.操作对象为空;
                }
                else
                {
                    // Broadcast sends to the given equipment's controller with all-ones sender,
                    // output and index. After success, WaitTime applies the frame's SleepTime,
                    // polling and AfterTimeout before returning.
                    if (isBroadcast)
                    {
                        bool IsSuccess = LCTMarsServerProxy.Instance.WriteData(request.DataThree,
                            request.ScanboardAddr, listEquipment.ControllerCustomName, byte.MaxValue, byte.MaxValue, ushort.MaxValue, request.Timeout + request.SleepTime, "", 
                            (byte)DeviceType.网口);
                        if (IsSuccess)
                        {
                            WaitTime(request,listEquipment);
                        }

                        request.SpendTime = sw.ElapsedMilliseconds;
                        DeviceLog.LogResult(IsSuccess);
                        return IsSuccess ? PackageResult.成功 : PackageResult.网络异常;
                    }
                    else
                    {
                        // Port broadcast keeps the equipment's sender and output but passes
                        // ushort.MaxValue as the card index.
                        if (isPortBroadcast)
                        {
                            bool IsSuccess = LCTMarsServerProxy.Instance.WriteData(request.DataThree,
                                request.ScanboardAddr, listEquipment.ControllerCustomName, listEquipment.SenderIndex,
                                (byte)listEquipment.OutputId, ushort.MaxValue, request.Timeout + request.SleepTime, "",
                                (byte)DeviceType.网口);
                            if (IsSuccess)
                            {
                                WaitTime(request, listEquipment);
                            }
                            if (!IsSuccess)
                            {
                                result = PackageResult.网络异常;
                            }
                        }
                        else
                        {
                            // Default case: one write addressed to this exact card.
                            bool IsSuccess = LCTMarsServerProxy.Instance.WriteData(request.DataThree,
                           request.ScanboardAddr, listEquipment.ControllerCustomName, listEquipment.SenderIndex,
                           (byte)listEquipment.OutputId, (ushort)listEquipment.Index, request.Timeout + request.SleepTime, "",
                           (byte)DeviceType.网口);
                            if (IsSuccess)
                            {
                                WaitTime(request, listEquipment);
                            }
                            if (!IsSuccess)
                            {
                                result = PackageResult.网络异常;
                            }
                        }
                    }
                }
                request.SpendTime = sw.ElapsedMilliseconds;
                DeviceLog.LogResult(result);
                return result;
            }
            else
            {
                DeviceLog.LogResult(PackageResult.参数错误);
                return PackageResult.参数错误;
            }
        }

        /// <summary>
        /// Runs the frame's three timing stages in order: sleep for SleepTime, poll the scanner
        /// when Timeout is positive, then sleep for AfterTimeout. SleepTime is also added into the
        /// proxy timeout by the callers. This blocks the calling thread for the whole wait.
        /// </summary>
        private static void WaitTime(PackageRequestV3 package,AbstractEquipment  equipment)
        {
            if (package.SleepTime > 0)
                Thread.Sleep(package.SleepTime);

            // The first polling argument is Timeout / 100 + 1. For example, Timeout = 450 gives
            // 450 / 100 + 1 = 5. The +1 means any positive Timeout below 100 still gives one pass.
            if (package.Timeout > 0)
                PollingScannerLogic.Instance.CheckOneScannerState(package.Timeout / 100 + 1, 100, 100, equipment);

            if (package.AfterTimeout > 0)
                Thread.Sleep(package.AfterTimeout);
        }

        /// <summary>
        /// Uses the same three addressings as SendDataByCard, but sends iPackage itself without
        /// frame parsing. It has no SleepTime, polling or AfterTimeout waits, so it returns as soon
        /// as the write completes.
        /// </summary>
        public PackageResult SendDataByCastMode(IPackage iPackage, 
            AbstractEquipment listEquipment = null, bool isBroadcast = false,bool isPortBroadcast = false, int clientTimeout = 30000)
        {
       

            LogHelper.WriteLog(new MsgInfo()
            {
                Caption = "参数下发【Mars】",
                Content = JsonConvert.SerializeObject(iPackage),
                ErrLevel = ErrLevel.信息
            });

            if (iPackage is PackageRequestV3)
            {
                PackageRequestV3 request = (PackageRequestV3)iPackage;
                if (request.DataThree == null || request.DataThree.Length == 0)
                {
                    return PackageResult.参数错误;
                }

                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                PackageResult result = PackageResult.成功;

                if (listEquipment == null)
                {
                    DeviceLog.LogResult(PackageResult.操作对象为空);
                    return PackageResult.操作对象为空;
                }
                else
                {
                    // The broadcast branch returns at once with its own SpendTime and log. The
                    // other two branches share the code at the end.
                    if (isBroadcast)
                    {
                        bool IsSuccess = LCTMarsServerProxy.Instance.WriteData(request.DataThree,
                            request.ScanboardAddr, listEquipment.ControllerCustomName, byte.MaxValue, byte.MaxValue, ushort.MaxValue, request.Timeout + request.SleepTime, "", (byte)DeviceType.网口);

                        request.SpendTime = sw.ElapsedMilliseconds;
                        DeviceLog.LogResult(IsSuccess);
                        return IsSuccess ? PackageResult.成功 : PackageResult.网络异常;
                    }
                    else
                    {
                        if (isPortBroadcast)
                        {
                            bool IsSuccess = LCTMarsServerProxy.Instance.WriteData(request.DataThree,
                                request.ScanboardAddr, listEquipment.ControllerCustomName, listEquipment.SenderIndex,
                                (byte)listEquipment.OutputId, ushort.MaxValue, request.Timeout + request.SleepTime, "",
                                (byte)DeviceType.网口);
                            if (!IsSuccess)
                            {
                                result = PackageResult.网络异常;
                            }
                        }
                        else
                        {
                            bool IsSuccess = LCTMarsServerProxy.Instance.WriteData(request.DataThree,
                           request.ScanboardAddr, listEquipment.ControllerCustomName, listEquipment.SenderIndex,
                           (byte)listEquipment.OutputId, (ushort)listEquipment.Index, request.Timeout + request.SleepTime, "",
                           (byte)DeviceType.网口);
                            if (!IsSuccess)
                            {
                                result = PackageResult.网络异常;
                            }
                        }
                    }
                }
                // Measures only the single proxy write, since this method has no wait after
                // sending.
                request.SpendTime = sw.ElapsedMilliseconds;
                DeviceLog.LogResult(result);
                return result;
            }
            else
            {
                DeviceLog.LogResult(PackageResult.参数错误);
                return PackageResult.参数错误;
            }
        }
    }
}
