/*
 * Plain data holders for an ENE lighting device and a single lighting effect. The device's mode
 * name is not stored; it is computed on each read from ActiveEffectId through
 * EneLedService.MapEffectIdToModeName.
 */
using System;
using System.Collections.Generic;

namespace JALRELIX.V2.Services.LightAdjustment
{
    /// <summary>
    /// ENE灯光设备信息
    /// </summary>
    public class EneDeviceInfo
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public int LedCount { get; set; }
        public List<EneLedEffect> Effects { get; set; } = new List<EneLedEffect>();
        public uint ActiveEffectId { get; set; }
        /// <summary>
        /// Recomputed on every get, so setting ActiveEffectId changes this name without any further
        /// update.
        /// </summary>
        public string ActiveModeName 
        { 
            get { return EneLedService.MapEffectIdToModeName(ActiveEffectId); } 
        }
    }

    /// <summary>
    /// 光效信息
    /// </summary>
    public class EneDeviceEffect
    {
        public string Name { get; set; }
        public uint EffectId { get; set; }
        public bool SupportsSpeed { get; set; }
        public bool SupportsDirection { get; set; }
        public bool SupportsCustomColor { get; set; }
    }
}
