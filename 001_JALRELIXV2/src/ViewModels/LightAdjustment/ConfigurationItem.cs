/*
 * Holds one named configuration entry for binding, with a selection flag and a runtime value.
 * Value is marked JsonIgnore, so Json.NET serialization writes only Name and IsSelected.
 */
using Prism.Mvvm;
using Newtonsoft.Json;

namespace JALRELIX.V2.ViewModels.LightAdjustment
{
    public class ConfigurationItem : BindableBase
    {
        /// <summary>
        /// Each backing field is set through SetProperty, which raises PropertyChanged only when
        /// the value actually changes.
        /// </summary>
        private string _name;
        private bool _isSelected;
        private string _value;

        /// <summary>
        /// 配置项名称
        /// </summary>
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        /// <summary>
        /// 是否选中
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// 配置值（运行时使用，不序列化到JSON）
        /// </summary>
        [JsonIgnore]
        public string Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }
    }
}
