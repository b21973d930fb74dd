/*
 * A visitor that refreshes every hardware item. VisitComputer walks the top-level hardware, and
 * VisitHardware updates each item then recurses into its sub-hardware. One VisitComputer call
 * therefore covers the whole tree, and sensors and parameters are ignored.
 */
using LibreHardwareMonitor.Hardware;

namespace JALRELIX.V2.Views
{
    /// <summary>
    /// 遍历所有硬件并刷新其传感器读数
    /// </summary>
    public class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (IHardware subHardware in hardware.SubHardware)
            {
                subHardware.Accept(this);
            }
        }

        public void VisitSensor(ISensor sensor)
        {
        }

        public void VisitParameter(IParameter parameter)
        {
        }
    }
}
