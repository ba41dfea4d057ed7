/*
 * Shows the state of one download and passes pause, resume and cancel on to MainPage.Current.
 * Download state lives in static fields, so each new page instance restores the last known values
 * in LoadData when it is built. Whatever drives the download invokes the static OnProgressChanged
 * and OnDownloadFinished delegates. Each page adds its handlers in the constructor and removes
 * them in OnNavigatedFrom, so a page the user has left stops receiving updates.
 */
using System;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace MetroStoreUWP
{
    public sealed partial class DownloadManagerPage : Page
    {
        /// <summary>
        /// Static fields outlive the page instance, so a page built later reads the values an
        /// earlier one, or other code, left behind.
        /// </summary>
        public static bool IsDownloading = false;

        public static StorageFile LastFile;
        
        public static string LastFileName;
        public static double LastProgress;
        public static string LastStatus;

        /// <summary>
        /// Multicast delegates shared by every page instance; invoking them runs every handler
        /// currently subscribed, in the order they were added.
        /// </summary>
        public static Action<double, string> OnProgressChanged;
        public static Action<StorageFile> OnDownloadFinished;
        public static string CurrentFileName;

        /// <summary>
        /// The lambda is kept in a field because only this same delegate instance can later be
        /// removed from OnProgressChanged.
        /// </summary>
        Action<double, string> progressHandler;

        public DownloadManagerPage()
        {
            InitializeComponent();

            OpenFileBtn.IsEnabled = LastFile != null && !IsDownloading;
            OnProgressChanged += UpdateUI;
            OnDownloadFinished += DownloadFinished;
            
            CancelBtn.Visibility = Visibility.Collapsed;

            PauseBtn.Visibility = MainPage.IsPaused ? Visibility.Collapsed : Visibility.Visible;
            ResumeBtn.Visibility = MainPage.IsPaused ? Visibility.Visible : Visibility.Collapsed;
            FileNameText.Text = string.IsNullOrEmpty(LastFileName) ? "No file" : LastFileName;

            // LoadData replaces the file name set just above, taking it from CurrentFileName
            // rather than LastFileName.
            LoadData();

            progressHandler = async (progress, status) =>
            {
                // Off the UI thread the same handler is queued on this page's dispatcher.
                if (!Dispatcher.HasThreadAccess)
                {
                    await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => progressHandler(progress, status));
                    return;
                }

                DownloadProgress.Value = progress;
            
                CancelBtn.Visibility = IsDownloading ? Visibility.Visible : Visibility.Collapsed;
                
                if (MainPage.IsPaused)
                {
                    PauseBtn.Visibility = Visibility.Collapsed;
                    ResumeBtn.Visibility = Visibility.Visible;
                }
                else
                {
                    PauseBtn.Visibility = Visibility.Visible;
                    ResumeBtn.Visibility = Visibility.Collapsed;
                }
                
                // A status such as "Downloading|2 MB/s" puts "Downloading" in StatusText and
                // "Speed: 2 MB/s" in SpeedText; pieces after a second '|' are ignored, and a
                // status without '|' leaves SpeedText unchanged.
                if (status.Contains("|"))
                {
                    var s = status.Split('|');
                    StatusText.Text = s[0];
                    SpeedText.Text = "Speed: " + s[1];
                }
                else
                {
                    StatusText.Text = status;
                }
                
                FileNameText.Text = string.IsNullOrEmpty(LastFileName) ? "No file" : LastFileName;
            };
            OnProgressChanged += progressHandler;
        }
        
        void LoadData()
        {
            DownloadProgress.Value = LastProgress;
            StatusText.Text = LastStatus ?? "No active download";
            
            FileNameText.Text = string.IsNullOrEmpty(CurrentFileName) ? "No file" : CurrentFileName;

            CancelBtn.Visibility = IsDownloading ? Visibility.Visible : Visibility.Collapsed;
            
            // Paused shows only Resume, an active download shows only Pause, and with neither
            // state both buttons are hidden.
            if (MainPage.IsPaused)
            {
                PauseBtn.Visibility = Visibility.Collapsed;
                ResumeBtn.Visibility = Visibility.Visible;
            }
            else if (IsDownloading)
            {
                PauseBtn.Visibility = Visibility.Visible;
                ResumeBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                PauseBtn.Visibility = Visibility.Collapsed;
                ResumeBtn.Visibility = Visibility.Collapsed;
            }
        }

        void Back_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when the frame has no history, for example if this page was the first
            // one shown.
            if (Frame.CanGoBack)
                Frame.GoBack();
        }
        protected override void OnNavigatedFrom(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            // Removes all three handlers; otherwise the static delegates would keep calling into
            // this page after it is left.
            OnProgressChanged -= UpdateUI;
            OnProgressChanged -= progressHandler;
            OnDownloadFinished -= DownloadFinished;
            base.OnNavigatedFrom(e);
        }

        async void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            // LastFile is set only by DownloadFinished, so before any finished download the click
            // does nothing.
            if (LastFile != null) await Launcher.LaunchFileAsync(LastFile);
        }
        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional call makes these buttons do nothing when MainPage.Current is
            // null.
            MainPage.Current?.CancelDownload();
        }
        
        void Pause_Click(object sender, RoutedEventArgs e)
        {
            MainPage.Current?.PauseDownload();
        }

        void Resume_Click(object sender, RoutedEventArgs e)
        {
            MainPage.Current?.ResumeDownload();
        }
        async void UpdateUI(double progress, string status)
        {
            // Progress may be reported from a non-UI thread, so the control updates are queued on
            // this page's dispatcher.
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                () =>
                {
                    DownloadProgress.Value = progress;
                    FileNameText.Text = string.IsNullOrEmpty(CurrentFileName) ? "No file" : CurrentFileName;
                    StatusText.Text = status;
                    CancelBtn.Visibility = Visibility.Visible;
                    // Any new progress report disables opening the file until the next download
                    // finishes.
                    OpenFileBtn.IsEnabled = false;
                });
        }

        async void DownloadFinished(StorageFile file)
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                () =>
                {
                    FileNameText.Text = string.IsNullOrEmpty(CurrentFileName) ? "No file" : CurrentFileName;
                    StatusText.Text = "Download finished ✅";
                    DownloadProgress.Value = DownloadProgress.Maximum;
                    
                    LastFile = file;
                    OpenFileBtn.IsEnabled = true;
                    CancelBtn.Visibility = Visibility.Collapsed;
                });
        }
    }
}
