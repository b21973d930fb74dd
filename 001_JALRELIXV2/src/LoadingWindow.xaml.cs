/*
 * Builds the window's XAML and sets the LoadingGif image from scan.gif under Images at the
 * application root.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace JALRELIX.V2
{
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();

            // 动态设置GIF
            LoadingGif.Source = new BitmapImage(new Uri("pack://application:,,,/Images/scan.gif"));
        }
    }
}
