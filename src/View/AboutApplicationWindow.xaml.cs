/*
 * Shows the application version in its title label and hides itself on close, so the one instance
 * the main window holds can be shown again.
 */
using System;

using System.Windows;

namespace TiffConverter.View
{
    /// <summary>
    /// AboutApplicationWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class AboutApplicationWindow : Window
    {
        public AboutApplicationWindow()
        {
            InitializeComponent();

            TitleLabel.Content = "Tiff Converter: Ver." + Version.VersionInfo.Version;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            this.Visibility = Visibility.Collapsed;
        }
    }
}
