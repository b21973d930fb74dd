/*
 * Holds one process-wide flag that marks whether an update is in progress, and raises change
 * notifications so bound UI can react. StartUpdate and EndUpdate set the flag. Each real change
 * notifies both IsUpdating and the derived CanSwitchModules, which is always its negation.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace JALRELIX.V2.Services
{
    /// <summary>
    /// 更新状态服务 - 单例模式
    /// </summary>
    public class UpdateStateService : INotifyPropertyChanged
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Shared object created on first access to Instance; the unlocked null test skips locking
        /// after that, and the locked retest prevents two threads from each creating one.
        /// </summary>
        private static UpdateStateService _instance;
        private bool _isUpdating;

        /// <summary>
        /// 获取单例实例
        /// </summary>
        public static UpdateStateService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new UpdateStateService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// 是否正在更新中
        /// </summary>
        public bool IsUpdating
        {
            get => _isUpdating;
            set
            {
                // Only real changes raise events, so calling StartUpdate twice notifies once;
                // CanSwitchModules has no setter, so its notification is raised here whenever its
                // source changes.
                if (_isUpdating != value)
                {
                    _isUpdating = value;
                    OnPropertyChanged(nameof(IsUpdating));
                    OnPropertyChanged(nameof(CanSwitchModules));
                }
            }
        }

        /// <summary>
        /// 是否可以切换模块（更新中不能切换）
        /// </summary>
        public bool CanSwitchModules => !_isUpdating;

        /// <summary>
        /// 开始更新
        /// </summary>
        public void StartUpdate()
        {
            IsUpdating = true;
        }

        /// <summary>
        /// 结束更新
        /// </summary>
        public void EndUpdate()
        {
            IsUpdating = false;
        }

        /// <summary>
        /// 属性变化事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 触发属性变化事件
        /// </summary>
        /// <param name="propertyName">属性名</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Handlers run synchronously on whichever thread set IsUpdating.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
