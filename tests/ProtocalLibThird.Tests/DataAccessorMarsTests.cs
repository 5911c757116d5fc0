/*
 * Exercises DataAccessorMars against the simulated cards of LCTMarsServerProxy and checks card
 * memory directly through the proxy after each call. The proxy, selection and settings are
 * process-wide singletons, so parallel runs are turned off and the constructor, which xUnit runs
 * per test, resets them. Attached cards are never removed, so each test instance uses a new GUID
 * as its controller name and matches only its own cards. Frame and Bin build the bin images that
 * the parsing tests feed in.
 */
using Common.Params;
using ProtocalLibComomon;
using ProtocalLibComomon.Logic;
using SI.ControllerMode.Equipment;
using SI.MarsProxy.Mars;
using System;
using System.Collections.Generic;
using System.Linq;
using ThirdGenProtocol;
using ThirdGenProtocolLib.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProtocalLibThird.Tests
{
    public class DataAccessorMarsTests
    {
        private static readonly DataAccessorMars Accessor = DataAccessorMars.Instance;
        private static readonly byte[] Bytes = { 1, 2, 3 };
        private readonly string controller = Guid.NewGuid().ToString();

        public DataAccessorMarsTests()
        {
            SelectedEquipmentManager.Instance.SelectedEquipmentList = new List<AbstractEquipment>();
            SelectedEquipmentManager.Instance.SelectPorts = new List<int>();
            SelectedEquipmentManager.Instance.IsBroadcast = false;
            SelectedEquipmentManager.Instance.IsPortMode = false;
            ConstValue.Instance.IsCabinetTool = false;
        }

        /// <summary>
        /// Attaches with sender 0, which matches the returned equipment's default SenderIndex;
        /// select also adds the card to the shared selection.
        /// </summary>
        private ScannerEquipment Attach(int outputId, int index, bool select = false)
        {
            LCTMarsServerProxy.Instance.AttachCard(controller, 0, (byte)outputId, (ushort)index);
            ScannerEquipment card = new ScannerEquipment { ControllerCustomName = controller, OutputId = outputId, Index = index };
            if (select)
            {
                SelectedEquipmentManager.Instance.SelectedEquipmentList.Add(card);
            }
            return card;
        }

        /// <summary>
        /// Reads three bytes straight from the proxy, bypassing the accessor. Unwritten addresses
        /// read as 0, so an untouched card gives new byte[3]. The proxy takes the sender index
        /// last, after timeout and tag.
        /// </summary>
        private static byte[] Held(AbstractEquipment card, uint addr = 0x100)
        {
            LCTMarsServerProxy.Instance.ReadData(out byte[] data, addr, Bytes.Length, card.ControllerCustomName,
                (byte)card.OutputId, (ushort)card.Index, 0, "", card.SenderIndex);
            return data;
        }

        private static PackageRequestV3 Request()
        {
            return new PackageRequestV3 { ScanboardAddr = 0x100, Length = Bytes.Length, DataThree = Bytes };
        }

        /// <summary>
        /// Builds a 32-byte header followed by data, with the int total length at offset 0, the
        /// address at 6, the timeout at 16 and the after-delay at 18, all in machine byte order;
        /// other header bytes stay 0. Three data bytes make a 35-byte frame whose length field
        /// holds 35.
        /// </summary>
        private static byte[] Frame(uint addr, byte[] data, int timeout = 0, int after = 0)
        {
            byte[] frame = new byte[32 + data.Length];
            BitConverter.GetBytes(frame.Length).CopyTo(frame, 0);
            BitConverter.GetBytes(addr).CopyTo(frame, 6);
            BitConverter.GetBytes((ushort)timeout).CopyTo(frame, 16);
            BitConverter.GetBytes((ushort)after).CopyTo(frame, 18);
            data.CopyTo(frame, 32);
            return frame;
        }

        /// <summary>
        /// Puts a 64-byte zero header in front of the frames and stores 0x5555 plus the sum of all
        /// later bytes at bytes 8 and 9, low byte first. For example, a body sum of 0x100 gives
        /// 0x5655, so byte 8 is 0x55 and byte 9 is 0x56.
        /// </summary>
        private static byte[] Bin(params byte[][] frames)
        {
            byte[] bin = new byte[64].Concat(frames.SelectMany(f => f)).ToArray();
            int sum = 0x5555 + bin.Skip(64).Sum(b => b);
            bin[8] = (byte)sum;
            bin[9] = (byte)(sum >> 8);
            return bin;
        }

        [Fact]
        public void ReadData_ReadsTheFirstSelectedCard()
        {
            ScannerEquipment card = Attach(1, 0, true);
            // Preloads the card on sender 0, output 1, index 0; the trailing arguments are
            // timeout, tag and device type.
            LCTMarsServerProxy.Instance.WriteData(Bytes, 0x100, controller, 0, 1, 0, 0, "", 0);

            PackageReadResult result = Accessor.ReadData(Request());

            Assert.Equal(PackageResult.成功, result.State);
            Assert.Equal(Bytes, result.Data);
        }

        [Fact]
        public void SendData_BroadcastsToTheWholeController()
        {
            // Only the output-1 card is selected, so data reaching the output-2 card shows the
            // default SendData writes the whole controller.
            Attach(1, 0, true);
            ScannerEquipment other = Attach(2, 5);

            Assert.Equal(PackageResult.成功, Accessor.SendData(Request()));
            Assert.Equal(Bytes, Held(other));
        }

        [Fact]
        public void SendData_CardByCard_ReachesOnlyTheTargetedCards()
        {
            // With IsCabinetTool set, writes are expected per card: first the selection, then only
            // the listed card when isPublicDevice is false.
            ConstValue.Instance.IsCabinetTool = true;
            ScannerEquipment selected = Attach(1, 0, true);
            ScannerEquipment listed = Attach(1, 1);
            ScannerEquipment other = Attach(1, 2);

            Assert.Equal(PackageResult.成功, Accessor.SendData(Request()));
            Assert.Equal(PackageResult.成功, Accessor.SendData(Request(), false, new List<AbstractEquipment> { listed }));

            Assert.Equal(Bytes, Held(selected));
            Assert.Equal(Bytes, Held(listed));
            Assert.Equal(new byte[3], Held(other));
        }

        [Fact]
        public void SendDataNew_WritesEachSelectedCard()
        {
            ScannerEquipment selected = Attach(1, 0, true);
            ScannerEquipment other = Attach(1, 1);

            // With a non-default deviceType of 7, only the selected card is expected to change.
            Assert.Equal(PackageResult.成功, Accessor.SendDataNew(Request(), deviceType: 7));

            Assert.Equal(Bytes, Held(selected));
            Assert.Equal(new byte[3], Held(other));
        }

        [Fact]
        public void SendPortMode_WritesEveryCardOnTheSelectedPorts()
        {
            // Port mode selects by port, not by the list: the unselected port-2 card must change
            // while the selected port-3 card must not.
            Attach(2, 0, true);
            ScannerEquipment samePort = Attach(2, 1);
            ScannerEquipment otherPort = Attach(3, 0, true);
            SelectedEquipmentManager.Instance.IsPortMode = true;
            SelectedEquipmentManager.Instance.SelectPorts = new List<int> { 2 };

            Assert.Equal(PackageResult.成功, Accessor.SendPortMode(Request()));

            Assert.Equal(Bytes, Held(samePort));
            Assert.Equal(new byte[3], Held(otherPort));
        }

        [Fact]
        public void ChangeBinToPackages_SplitsFramesAndChecksTheChecksum()
        {
            // The 200-byte payload makes the first frame 232 bytes long, so reaching the second
            // frame depends on each frame's own length field.
            byte[] big = Enumerable.Repeat((byte)0xFF, 200).ToArray();
            byte[] bin = Bin(Frame(0x100, big, timeout: 300), Frame(0x200, Bytes));

            List<PackageRequestV3> list = Accessor.ChangeBinToPackages(bin).Cast<PackageRequestV3>().ToList();

            Assert.Equal(2, list.Count);
            Assert.Equal(big, list[0].DataThree);
            Assert.Equal(300, list[0].Timeout);
            Assert.Equal(0x200u, list[1].ScanboardAddr);
            Assert.Equal(Bytes.Length, list[1].Length);

            // Byte 100 is in the first payload, which starts at 64 + 32 = 96; changing it breaks
            // the checksum, so no packages are expected.
            bin[100]--;
            Assert.Empty(Accessor.ChangeBinToPackages(bin));
            // An image shorter than the 64-byte header also gives none.
            Assert.Empty(Accessor.ChangeBinToPackages(new byte[63]));
            byte[] shortFrame = Frame(0x100, Bytes);
            // The length drops from 35 to 31, below the 32-byte header. Bin sums after this edit,
            // so the checksum still matches, and only the valid first frame is expected.
            shortFrame[0] = 31;
            Assert.Single(Accessor.ChangeBinToPackages(Bin(Frame(0x100, Bytes), shortFrame)));
        }

        [Fact]
        public void ChangeBinToPackages_AndPw_ReadTheDelayAfterFlagDifferently()
        {
            // 0x85 leaves the top bit clear, while 0x8005 sets it with 5 below.
            // ChangeBinToPackages is expected to give 0x85 and 0, and ChangeBinToPackagesPw 0 and
            // 5.
            byte[] lowFlag = Bin(Frame(0, Bytes, after: 0x85));
            byte[] highFlag = Bin(Frame(0, Bytes, after: 0x8005));

            Assert.Equal(0x85, ((PackageRequestV3)Accessor.ChangeBinToPackages(lowFlag)[0]).AfterTimeout);
            Assert.Equal(0, ((PackageRequestV3)Accessor.ChangeBinToPackagesPw(lowFlag)[0]).AfterTimeout);
            Assert.Equal(0, ((PackageRequestV3)Accessor.ChangeBinToPackages(highFlag)[0]).AfterTimeout);
            Assert.Equal(5, ((PackageRequestV3)Accessor.ChangeBinToPackagesPw(highFlag)[0]).AfterTimeout);
        }

        [Fact]
        public void SendBinData_SendsEveryFrame()
        {
            ScannerEquipment card = Attach(1, 0, true);
            byte[] bin = Bin(Frame(0x100, Bytes), Frame(0x200, Bytes));

            // The whole image travels in DataThree; both frames should land on the selected card
            // at their own addresses.
            Assert.Equal(PackageResult.成功, Accessor.SendBinData(new PackageRequestV3 { DataThree = bin }));

            Assert.Equal(Bytes, Held(card, 0x100));
            Assert.Equal(Bytes, Held(card, 0x200));
        }

        [Fact]
        public void SendDataByCard_SendsTheFirstFrameToOneCardAndWaits()
        {
            ScannerEquipment card = Attach(1, 0);
            ScannerEquipment other = Attach(1, 1);
            // The card is unselected and isPublicDevice is false, so only the argument is
            // targeted; address 0x200 and the other card must stay zero.
            byte[] bin = Bin(Frame(0x100, Bytes, timeout: 100, after: 0x8001), Frame(0x200, Bytes));

            Assert.Equal(PackageResult.成功, Accessor.SendDataByCard(new PackageRequestV3 { DataThree = bin }, false, card));

            Assert.Equal(Bytes, Held(card));
            Assert.Equal(new byte[3], Held(card, 0x200));
            Assert.Equal(new byte[3], Held(other));
            // Four bytes are shorter than the 64-byte header.
            Assert.Equal(PackageResult.参数错误, Accessor.SendDataByCard(new PackageRequestV3 { DataThree = new byte[4] }, false, card));
        }

        [Fact]
        public void SendDataByCastMode_WritesTheCardItsPortOrItsController()
        {
            ScannerEquipment card = Attach(1, 0);
            ScannerEquipment samePort = Attach(1, 1);
            ScannerEquipment otherPort = Attach(2, 0);

            // isPortBroadcast reaches output 1 but not output 2; isBroadcast then reaches output 2
            // too.
            Assert.Equal(PackageResult.成功, Accessor.SendDataByCastMode(Request(), card, false, true));
            Assert.Equal(Bytes, Held(samePort));
            Assert.Equal(new byte[3], Held(otherPort));

            Assert.Equal(PackageResult.成功, Accessor.SendDataByCastMode(Request(), card, true));
            Assert.Equal(Bytes, Held(otherPort));
        }

        [Fact]
        public void ErrorAnswers()
        {
            PackageRequestV3 request = Request();
            // Nothing is attached at output 0, index 0 of this controller, so the proxy finds no
            // card.
            ScannerEquipment detached = new ScannerEquipment { ControllerCustomName = controller };
            IPackage notV3 = new OtherPackage();

            // An empty request gives 参数错误; an empty selection or null equipment gives 操作对象为空.
            Assert.Equal(PackageResult.参数错误, Accessor.ReadData(new PackageRequestV3(), false, detached).State);
            Assert.Equal(PackageResult.操作对象为空, Accessor.ReadData(request).State);
            Assert.Equal(PackageResult.操作对象为空, Accessor.SendData(request));
            Assert.Equal(PackageResult.操作对象为空, Accessor.SendDataNew(request, false));
            Assert.Equal(PackageResult.操作对象为空, Accessor.SendDataByCastMode(request));

            // A card the proxy cannot find gives 网络异常.
            Assert.Equal(PackageResult.网络异常, Accessor.ReadData(request, false, detached).State);
            Assert.Equal(PackageResult.网络异常, Accessor.SendDataByCastMode(request, detached));
            Assert.Equal(PackageResult.网络异常, Accessor.SendBinData(new PackageRequestV3 { DataThree = Bin(Frame(0, Bytes)) }, false,
                new List<AbstractEquipment> { detached }));

            // A package that is not a PackageRequestV3 gives 参数错误.
            Assert.Equal(PackageResult.参数错误, Accessor.ReadData(notV3).State);
            Assert.Equal(PackageResult.参数错误, Accessor.SendData(notV3));
            Assert.Equal(PackageResult.参数错误, Accessor.SendDataByCard(notV3, false, detached));
        }

        private class OtherPackage : IPackage
        {
        }
    }
}
