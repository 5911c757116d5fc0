namespace SI.ControllerMode.Equipment
{
    /// <summary>
    /// 扫描卡
    /// </summary>
    public class ScannerEquipment : AbstractEquipment
    {
    }
}
