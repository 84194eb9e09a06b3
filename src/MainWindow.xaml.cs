/*
 * A drag-and-drop window that runs magick.exe over each dropped file, either to write a tiled
 * pyramid TIFF or a small PNG thumbnail beside it. At start it opens the log, builds the window,
 * restores settings, finds magick.exe and logs its version. Run and Create Thumbnail each start a
 * worker task that walks the item list in order, starts one process per item and blocks in
 * CountdownContent, which polls the process and pushes status rows back through the dispatcher by
 * replacing list entries. One CancellationTokenSource links the Cancel button to that polling, and
 * a hidden Run button marks a pass in progress, blocking Delete, a second pass and drops. Window
 * position, size and the magick.exe path are saved on close.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Threading.Tasks;
using System.IO;
using System.Collections.ObjectModel;

using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;

using System.Diagnostics;

using System.Threading;

namespace TiffConverter
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opened first in the constructor, before InitializeComponent, so every later step, the
        /// path checks included, can log.
        /// </summary>
        LogWriter logWriter;

        /// <summary>
        /// Used by UpdateImageMagickPath when the saved path has no file: a folder under this root
        /// whose name starts with the prefix gives &lt;root&gt;\&lt;folder&gt;\magick.exe.
        /// </summary>
        private const string InstallDirectoryTop = @"C:\Program Files";
        private const string ImageMagickDirectoryName = "ImageMagick-";
        private const string ImageMagickNotFoundError = "magick.exe is not found.";

        public MainWindow()
        {
            // Logging starts before the window is built, so a failure in the later start-up steps
            // still follows the Run entry in the log.
            logWriter = new LogWriter(DateTime.Now);
            logWriter.WriteLine("\n\n\nRun");
            logWriter.WriteLine("TiffConverter Version: " + Version.VersionInfo.Version);

            InitializeComponent();
            Initialize();

            // LoadSettings must follow Initialize, which sets the default path, so the saved path
            // replaces it; UpdateImageMagickPath then checks that path, and the version log uses
            // whichever one it keeps.
            LoadSettings();
            UpdateImageMagickPath();
            WriteImageMagickVersionLog();
        }
        /// <summary>
        /// The path lives in the option window, so an edit made there, typed or browsed, is what
        /// the next check and the next process use.
        /// </summary>
        private string ImageMagickPath {
            get => optionWindow.ImageMagickPath;
            set => optionWindow.ImageMagickPath = value;
        }

        /// <summary>
        /// Bound to the list only after the first drop; the worker loops read it by index, so its
        /// length must not change while a pass runs.
        /// </summary>
        private ObservableCollection<ConvertItem> convertItems;

        /// <summary>
        /// A new source is made at the start of each Run or thumbnail pass; CountdownContent polls
        /// it and CancelButton_Click cancels it when it exists.
        /// </summary>
        CancellationTokenSource runCancelToken;

         /// <summary>
         /// Created once with the main window and reused; their Closing handlers hide them in place
         /// of closing, so the same instances can be shown again.
         /// </summary>
         View.OptionWindow optionWindow = new View.OptionWindow();
         View.AboutApplicationWindow aboutApplicationWindow = new View.AboutApplicationWindow();


        private void Initialize()
        {
            this.Title = "Tiff Converter " + Version.VersionInfo.Version;

            // This default holds only until LoadSettings puts the saved path in its place.
            ImageMagickPath = Constant.DefaultImageMagickPath;

            optionWindow.Visibility = Visibility.Collapsed;
            aboutApplicationWindow.Visibility = Visibility.Collapsed;

            // Run stays disabled until a drop adds at least one existing file.
            this.RunButton.IsEnabled = false;
            this.CancelButton.Visibility = Visibility.Collapsed;
            convertItems = new ObservableCollection<ConvertItem>();
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Data that is not a file list gives null, replaced by an empty array; paths that
            // aren't existing files, such as folders, are skipped, and a file dropped twice gets
            // two rows.
            foreach (string file in (e.Data.GetData(DataFormats.FileDrop) as string[]) ?? new string[0]) {
                if (File.Exists(file)) {
                    convertItems.Add(new ConvertItem(file));
                }
            }
            // A drop of nothing usable on an empty list leaves Run disabled and the list unbound.
            if (convertItems.Count > 0) {
                ListItems.ItemsSource = convertItems;
                RunButton.IsEnabled = true;
            }
        }

        private async void RunButton_Click(object sender, RoutedEventArgs e)
        {
            // Checked with a message before the UI changes, so a missing magick.exe leaves the
            // window as it was.
            if (!CheckImageMagickExists(true)) {
                return;
            }

            // Hiding Run marks a pass as running: CreateThumbnail_Click and RemoveSelectedItem
            // test its visibility, and turning off drops keeps the list length fixed while the
            // worker indexes it.
            RunButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Visible;
            this.AllowDrop = false;

            runCancelToken = new CancellationTokenSource();

            // The loop runs on a pool thread so the window stays responsive; items go one at a
            // time in list order, each blocking in CountdownContent until its process ends. The
            // token stays cancelled for the rest of the loop, so each later item is also marked
            // Cancelled.
            await Task.Run(
                () =>
                {
                    for (int count = 0; count < convertItems.Count; count++) {
                        ConvertItem content = convertItems[count];
                        // The output goes beside the source, e.g. C:\scans\page1.png gives
                        // C:\scans\page1_conv.tif.
                        string outputFile = Path.Combine(
                            Path.GetDirectoryName(content.FilePath),
                            Path.GetFileNameWithoutExtension(content.FilePath) + "_conv.tif");

                        using (Process process = new Process()) {
                            InitializeImageMagickProcess(process);
                            // Paths are quoted so spaces survive; the ptif: prefix selects the
                            // pyramid TIFF writer, with 512x512 tiles and JPEG compression.
                            string argument = "\"" + content.FilePath + "\"" +
                                " -define tiff:tile-geometry=512x512 -compress jpeg" +
                                " \"ptif:" + outputFile + "\"";
                            process.StartInfo.Arguments = argument;
                            logWriter.WriteLine(argument);

                            using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                            using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false)) {
                                string output = "";
                                // These handlers run on other threads. Each line is kept with
                                // a newline.
                                process.OutputDataReceived += (
                                    (processSender, processEvent) => {
                                        if (processEvent.Data != null) {
                                            output += processEvent.Data + "\n";
                                        }
                                    });

                                string errorOutput = "";
                                process.ErrorDataReceived += (
                                    (processSender, processEvent) => {
                                        if (processEvent.Data != null) {
                                            errorOutput += processEvent.Data + "\n";
                                        }
                                    });

                                // Both reads must begin after Start; reading the two streams
                                // asynchronously keeps a full pipe from stalling the process while
                                // this thread polls.
                                process.Start();
                                process.BeginOutputReadLine();
                                process.BeginErrorReadLine();

                                // Set before polling, so the first row update already shows
                                // Converting.
                                content.Status = ConvertItem.ConvertStatus.Converting;
                                CountdownContent(content, count, process, ConvertItem.ConvertStatus.Converted);

                                logWriter.WriteLine("output: " + output);
                                logWriter.WriteLine("error output: " + errorOutput);
                            }
                        }
                    }
                });

            // After the await this runs on the UI thread again, so controls are set directly;
            // clearing the token makes Cancel do nothing until the next run.
            RunButton.Visibility = Visibility.Visible;
            CancelButton.Visibility = Visibility.Collapsed;
            this.AllowDrop = true;
            runCancelToken = null;
        }

        /// <summary>
        /// Blocks the calling worker thread. It polls once a second until the process exits or
        /// cancel is requested, and shows elapsed time, e.g. 75 seconds as 00:01:15. A non-zero
        /// exit code gives Error in place of the created status.
        /// </summary>
        private void CountdownContent(ConvertItem content, int contentIndex, Process process,
            ConvertItem.ConvertStatus createdStatus)
        {
            // Times only this item's process, from just after it started.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            while (true) {
                // Cancellation is tested first, so a request that arrives as the process finishes
                // still marks the item Cancelled.
                if (runCancelToken.IsCancellationRequested) {
                    content.Status = ConvertItem.ConvertStatus.Cancelled;
                    // A short job may have exited during the last wait, and Kill then throws.
                    if (!process.HasExited) {
                        process.Kill();
                    }
                    break;
                }
                if (process.HasExited) {
                    // A file the processor can't read exits with a non-zero code and no output.
                    content.Status = process.ExitCode == 0 ? createdStatus : ConvertItem.ConvertStatus.Error;
                    break;
                }
                // Elapsed time is written only while the process runs, so the last value shown
                // stays in the row after the loop ends.
                content.MessageText = stopwatch.Elapsed.ToString("hh\\:mm\\:ss");
                UpdateContentItem(contentIndex, content);
                // A process that finishes is noticed up to about a second late.
                Thread.Sleep(1000);
            }
            // One last push so the row shows the final status.
            UpdateContentItem(contentIndex, content);
            // The parameterless wait also waits for redirected output to drain, so the callers log
            // it whole.
            process.WaitForExit();
        }
        /// <summary>
        /// Dispatcher.Invoke runs the write on the UI thread and blocks the worker until it is
        /// done, since the bound collection belongs to that thread. The copy keeps the row apart
        /// from the item the worker goes on changing.
        /// </summary>
        private void UpdateContentItem(int index, ConvertItem content)
        {
            this.Dispatcher.Invoke(
                new Action(() =>
                {
                    convertItems[index] = new ConvertItem(content);
                })
            );
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing while no source exists, such as before the first pass.
            if (runCancelToken != null) {
                runCancelToken.Cancel();
            }
        }

        private void OptionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            optionWindow.Visibility = Visibility.Visible;
        }

        private async void CreateThumbnail_Click(object sender, RoutedEventArgs e)
        {
            // Ignored during a run or another thumbnail pass, while Run is hidden, because they share
            // the list and the cancel token.
            if (!RunButton.IsVisible || !CheckImageMagickExists(true)) {
                return;
            }

            // As in a run, hiding Run also stops Delete, and dropping is off while the worker loop
            // indexes the list.
            RunButton.Visibility = Visibility.Collapsed;
            this.AllowDrop = false;

            runCancelToken = new CancellationTokenSource();
            await Task.Run(
                () =>
                {
                    for (int count = 0; count < convertItems.Count; count++) {
                        ConvertItem content = convertItems[count];
                        // The thumbnail is made from the source file but named after its converted
                        // output, e.g. page1.png gives page1_conv.tif.png.
                        string thumbnailFile = Path.Combine(
                            Path.GetDirectoryName(content.FilePath),
                            Path.GetFileNameWithoutExtension(content.FilePath) + "_conv.tif.png");
                        CreateThumbnail(content, count, thumbnailFile);
                    }
                }
            );

            RunButton.Visibility = Visibility.Visible;
            this.AllowDrop = true;
        }

        /// <summary>
        /// Same process pattern as a Run item, but the image is fitted within 320x320 keeping its
        /// aspect ratio, and the extension of outputFile picks the format written.
        /// </summary>
        private void CreateThumbnail(ConvertItem content, int contentIndex, string outputFile)
        {
            using (Process process = new Process()) {
                InitializeImageMagickProcess(process);

                string argument = "\"" + content.FilePath + "\"" +
                    " -thumbnail 320x320" +
                    " \"" + outputFile + "\"";
                process.StartInfo.Arguments = argument;
                logWriter.WriteLine(argument);

                using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false)) {
                    string output = "";
                    process.OutputDataReceived += (
                        (processSender, processEvent) => {
                            if (processEvent.Data != null) {
                                output += processEvent.Data + "\n";
                            }
                        });

                    string errorOutput = "";
                    process.ErrorDataReceived += (
                        (processSender, processEvent) => {
                            if (processEvent.Data != null) {
                                errorOutput += processEvent.Data + "\n";
                            }
                        });

                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // Success becomes ThumbnailCreated in place of Converted.
                    content.Status = ConvertItem.ConvertStatus.ThumbnailCreating;
                    CountdownContent(content, contentIndex, process, ConvertItem.ConvertStatus.ThumbnailCreated);

                    logWriter.WriteLine("output: " + output);
                    logWriter.WriteLine("error output: " + errorOutput);
                }
            }
        }

        /// <summary>
        /// Settings are saved first; Shutdown ends the application directly, since the child
        /// windows cancel their own close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveSettings();
            optionWindow.Close();
            aboutApplicationWindow.Close();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// On first start the defaults apply: position 0,0 and size 800x450.
        /// </summary>
        private void LoadSettings()
        {
            Properties.Settings viewSettings = Properties.Settings.Default;
            Left = viewSettings.WindowLocation.X;
            Top = viewSettings.WindowLocation.Y;
            this.Width = viewSettings.WindowSize.Width;
            this.Height = viewSettings.WindowSize.Height;

            ImageMagickPath = viewSettings.ImageMagickPath;
        }
        private void SaveSettings()
        {
            Properties.Settings viewSettings = Properties.Settings.Default;
            // The int casts drop fractions, e.g. a Left of 100.6 is saved as 100.
            viewSettings.WindowLocation = new System.Drawing.Point((int)Left, (int)Top);
            viewSettings.WindowSize = new System.Drawing.Size((int)this.Width, (int)this.Height);

            viewSettings.ImageMagickPath = ImageMagickPath;

            viewSettings.Save();
        }

        /// <summary>
        /// Update the ImageMagickPath variable with the latest version confirmed in the installation folder.
        /// </summary>
        private void UpdateImageMagickPath()
        {
            // A saved path whose file exists is kept, even when a newer install is present.
            if (CheckImageMagickExists()) {
                return;
            }

            DirectoryInfo directory = new DirectoryInfo(InstallDirectoryTop);
            // Folders are tried newest-created first, so the most recently installed matching
            // folder wins.
            var subDirectories = directory.EnumerateDirectories().OrderByDescending(
                (DirectoryInfo d) => d.CreationTime
                ).Select((DirectoryInfo d) => d.Name).ToList();
            int length = ImageMagickDirectoryName.Length;
            foreach (string subDirectoryName in subDirectories) {
                // The name must be longer than the prefix, so a folder named just the prefix is
                // skipped; the comparison is case-sensitive.
                if (subDirectoryName.Length > length && subDirectoryName.Substring(0, length) == ImageMagickDirectoryName) {
                    // Whether magick.exe is in that folder is not checked here; the check at the
                    // end reports it.
                    string path = Path.Combine(InstallDirectoryTop, subDirectoryName, "magick.exe");
                    // update
                    ImageMagickPath = path;
                    SaveSettings();
                    MessageBox.Show("Updated the setting of magick.exe because it did not exist.");
                    break;
                }
            }
            // Shows the not-found message when no folder matched or the chosen one has no
            // magick.exe.
            CheckImageMagickExists(true);
        }

        /// <summary>
        /// Logs each path it checks; with showError it also tells the user, which the Run and
        /// thumbnail handlers use to explain why nothing starts.
        /// </summary>
        private bool CheckImageMagickExists(bool showError = false)
        {
            logWriter.WriteLine("CheckImageMagickExists: " + ImageMagickPath);
            if (!File.Exists(ImageMagickPath)) {
                if (showError) {
                    MessageBox.Show(ImageMagickNotFoundError);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Leaves StartInfo untouched and returns false when the file is missing. Redirecting the
        /// streams needs UseShellExecute off, and CreateNoWindow keeps a console from showing.
        /// </summary>
        private bool InitializeImageMagickProcess(Process process)
        {
            if (!CheckImageMagickExists()) {
                return false;
            }

            process.StartInfo.FileName = ImageMagickPath;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            return true;
        }

        /// <summary>
        /// Runs on the UI thread during start-up and waits for the process, so the window appears
        /// only after it exits; nothing is logged when magick.exe is missing.
        /// </summary>
        private void WriteImageMagickVersionLog()
        {
            using (Process process = new Process()) {
                if (!InitializeImageMagickProcess(process)) {
                    return;
                }

                process.StartInfo.Arguments = "--version";
                using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false)) {
                    string output = "";
                    process.OutputDataReceived += (
                        (processSender, processEvent) => {
                            if (processEvent.Data != null) {
                                output += processEvent.Data + "\n";
                            }
                        });
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();

                    logWriter.WriteLine(output);
                }
            }
        }

        private void AboutApplication_Click(object sender, RoutedEventArgs e)
        {
            aboutApplicationWindow.Visibility = Visibility.Visible;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Marking the key handled stops it from going on to other handlers.
            if (e.Key == Key.Delete) {
                RemoveSelectedItem();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ignored during a run or a thumbnail pass, while Run is hidden, because the worker loop
        /// indexes the list.
        /// </summary>
        private void RemoveSelectedItem()
        {
            if (!RunButton.IsVisible) {
                return;
            }
            // The selection is copied first, because each removal changes SelectedItems while it
            // is being walked.
            var selectedItems = new List<ConvertItem>();
            foreach (var selectedItem in ListItems.SelectedItems) {
                selectedItems.Add((ConvertItem)selectedItem);
            }
            foreach (var selectedItem in selectedItems) {
                // Removal is by reference, as ConvertItem keeps default equality, so of two rows
                // with the same path only the selected one goes.
                convertItems.Remove(selectedItem);
            }
        }
    }
}
