/*
 * Attaches three simulated scanning cards under one controller to LCTMarsServerProxy and makes
 * them the shared selection. It then sends one four-byte write through DataAccessorMars and reads
 * it back from each card, printing each result. The proxy and the selection are singletons, so
 * they are filled before the accessor is used.
 */
using Common.Params;
using ProtocalLibComomon;
using ProtocalLibComomon.Logic;
using SI.ControllerMode.Equipment;
using SI.MarsProxy.Mars;
using System;
using System.Collections.Generic;
using ThirdGenProtocol;
using ThirdGenProtocolLib.Common;

// Cards found by the Mars server (here its stand-in): one controller, two output ports.
List<AbstractEquipment> cards = new List<AbstractEquipment>
{
    new ScannerEquipment { ControllerCustomName = "Controller1", OutputId = 0, Index = 0 },
    new ScannerEquipment { ControllerCustomName = "Controller1", OutputId = 0, Index = 1 },
    new ScannerEquipment { ControllerCustomName = "Controller1", OutputId = 1, Index = 0 },
};
foreach (AbstractEquipment card in cards)
{
    // SenderIndex is not set above, so each card is attached with sender 0; the casts narrow the
    // int fields to the proxy's byte and ushort parameters.
    LCTMarsServerProxy.Instance.AttachCard(card.ControllerCustomName, card.SenderIndex, (byte)card.OutputId, (ushort)card.Index);
}

SelectedEquipmentManager.Instance.SelectedEquipmentList = cards;
ConstValue.Instance.IsCabinetTool = true;

IDataAccessor accessor = DataAccessorMars.Instance;
PackageRequestV3 frame = new PackageRequestV3 { ScanboardAddr = 0x2000, Length = 4, DataThree = new byte[] { 0x12, 0x34, 0x56, 0x78 } };
Console.WriteLine($"SendData: {accessor.SendData(frame)}");

foreach (AbstractEquipment card in cards)
{
    PackageReadResult result = accessor.ReadData(frame, false, card);
    // A null Data is replaced by an empty array because BitConverter.ToString throws on null.
    Console.WriteLine($"Card {card}: {result.State} {BitConverter.ToString(result.Data ?? new byte[0])}");
}
