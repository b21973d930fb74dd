/*
 * A plain data holder for one disk: its name, a whole-number usage percentage, and the space
 * figures as strings.
 */
namespace JALRELIX.V2.Views
{
    /// <summary>
    /// 磁盘信息（名称、使用率与容量）
    /// </summary>
    public class DiskInfo
    {
        public string Name { get; set; }
        public int Percentage { get; set; }
        public string TotalSpace { get; set; }
        public string UsedSpace { get; set; }
        public string FreeSpace { get; set; }
    }
}
