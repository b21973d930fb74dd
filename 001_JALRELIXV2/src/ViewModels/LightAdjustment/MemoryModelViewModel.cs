using CommunityToolkit.Mvvm.ComponentModel;

namespace JALRELIX.V2.ViewModels.LightAdjustment;

/// <summary>
/// 内存模型视图模型类
/// </summary>
internal class MemoryModelViewModel : ObservableObject {}
