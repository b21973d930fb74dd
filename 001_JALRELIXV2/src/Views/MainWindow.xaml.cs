/*
 * Main window code-behind whose only logic is the close handler. That handler reads the settings
 * file afresh on every close attempt, so a changed IsClose takes effect without a restart.
 */
using System.ComponentModel;
using System.Windows;
using JALRELIX.V2.Config;

namespace JALRELIX.V2.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 关闭选项开启时（系统设置页保存的 IsClose = 1）关闭窗口只隐藏到托盘，程序继续运行；否则关闭即退出
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (SystemSettingConfig.Load("systemSetting_config.json").IsClose == 1)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }
    }
}
