/*
 * Holds the magick.exe path for the main window and keeps it in step with a text box, set by
 * typing or by picking an .exe in a file dialog; closing only hides the window.
 */
using System;
using System.Windows;

using Microsoft.Win32;
using System.IO;

namespace TiffConverter.View
{
    /// <summary>
    /// OptionWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class OptionWindow : Window
    {
        private string imageMagickPath;

        public OptionWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            this.Visibility = Visibility.Collapsed;
        }

        public string ImageMagickPath
        {
            get { return imageMagickPath; }
            set
            {
                imageMagickPath = value;
                // Setting the box raises TextChanged, which writes the same text back; an
                // unchanged value raises no further event, so the loop stops there.
                ImageMagickPathTextBox.Text = value;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            // An empty or malformed path in the box leaves the dialog's own start folder.
            try {
                dialog.InitialDirectory = Path.GetDirectoryName(ImageMagickPath);
            } catch (ArgumentException) {
            }
            dialog.Filter = "exe file(.exe)|*.exe";
            if (dialog.ShowDialog() == true) {
                // Choosing a file replaces the path; cancelling leaves it as it was.
                ImageMagickPath = dialog.FileName;
            }
        }

        private void ImageMagickPathTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Each keystroke updates the path, so the main window uses whatever is typed so far.
            ImageMagickPath = ImageMagickPathTextBox.Text;
        }
    }
}
