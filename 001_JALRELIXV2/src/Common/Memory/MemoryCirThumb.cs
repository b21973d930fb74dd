namespace JALRELIX.V2.Common.Memory
{
    /// <summary>
    /// 内存/显卡色盘游标，同 CirThumb
    /// </summary>
    public class MemoryCirThumb : CirThumb
    {
    }
}
