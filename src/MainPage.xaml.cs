/*
 * Hosts a WebView that browses a catalog site and turns navigations that look like file links into
 * background downloads. Download progress and status are published through static members of
 * DownloadManagerPage. StartDownload asks for a save location and stores the operation in
 * currentDownload, then HandleDownloadAsync creates cts and runs the transfer. PauseDownload and
 * ResumeDownload act only once currentDownload is set, and CancelDownload acts through cts; other
 * pages reach them through the static Current instance. A small bridge also injects a script on
 * each page load and reads back two localStorage values that the script fills.
 */
using System;
using System.IO;
using System.Threading;
using System.Linq;
using Windows.Storage;
using Windows.System;
using Windows.Networking.BackgroundTransfer;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;
using Windows.UI.ViewManagement;
using Windows.UI;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using Windows.UI.Core;
using System.Collections.Generic;
using System.Net.Http;
namespace MetroStoreUWP
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Shared with other code as a static flag; while true, UpdateProgress drops progress
        /// callbacks so the "Paused" status shown by the manager page is not overwritten.
        /// </summary>
        public static bool IsPaused = false;

        /// <summary>
        /// Set at the end of the constructor so other pages can call PauseDownload, ResumeDownload
        /// and CancelDownload on the live instance.
        /// </summary>
        public static MainPage Current;
        
        /// <summary>
        /// The file picked in StartDownload; HandleDownloadAsync hands it to the manager page and
        /// OpenFileBtn_Click launches it.
        /// </summary>
        StorageFile lastDownloadedFile;
        /// <summary>
        /// Only one operation is tracked; each new download replaces it, so pause and resume always
        /// target the latest one.
        /// </summary>
        private DownloadOperation currentDownload;
        private CancellationTokenSource cts;
        /// <summary>
        /// Byte count and time of the previous progress callback, used to compute speed as the
        /// difference since that call.
        /// </summary>
        private ulong lastBytesReceived = 0;
        private DateTime lastTime = DateTime.Now;

        public MainPage()
        {
            this.InitializeComponent();
            webView.Settings.IsJavaScriptEnabled = true;
            webView.Settings.IsIndexedDBEnabled = true;

            EnterFullScreen();

            this.NavigationCacheMode = NavigationCacheMode.Required;

            // Hardware or system back goes through MainPage_BackRequested, which prefers WebView
            // history over page history.
            SystemNavigationManager.GetForCurrentView().BackRequested += MainPage_BackRequested;

            // Every navigation is checked for download links before it loads; two completion
            // handlers run on each load, one of them removing itself after the first.
            webView.NavigationStarting += WebView_NavigationStarting_All;
            webView.NavigationCompleted += FirstLoadCompleted;
            webView.NavigationCompleted += WebView_NavigationCompleted_Loading;

            Current = this;
        }

        private void EnterFullScreen()
        {
            // Re-requested whenever the visible bounds change, so leaving full screen through the
            // system is undone on the next bounds change.
            ApplicationView.GetForCurrentView().TryEnterFullScreenMode();
            ApplicationView.GetForCurrentView().VisibleBoundsChanged += (s, e) =>
            {
                ApplicationView.GetForCurrentView().TryEnterFullScreenMode();
            };
        }

        /// <summary>
        /// Unsubscribes itself so the startup loading screen is hidden only on the first completed
        /// navigation, while the per-load overlay keeps working.
        /// </summary>
        private void FirstLoadCompleted(WebView sender, WebViewNavigationCompletedEventArgs args)
        {
            loadingScreen.Visibility = Visibility.Collapsed;
            webView.NavigationCompleted -= FirstLoadCompleted;
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the WebView first keeps a pending load from running while another page is
            // shown.
            webView.Stop();
            this.Frame.Navigate(typeof(AboutPage), null, new SuppressNavigationTransitionInfo());
        }

        private void MainPage_BackRequested(object sender, BackRequestedEventArgs e)
        {
            // Back steps through the WebView's history first and falls back to the Frame; if
            // neither can go back, Handled stays false and the system default applies.
            if (webView.CanGoBack)
            {
                webView.GoBack();
                e.Handled = true;
            }
            else if (this.Frame.CanGoBack)
            {
                this.Frame.GoBack();
                e.Handled = true;
            }
        }

        private void CloseDownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            downloadPanel.Visibility = Visibility.Collapsed;
        }

        private void UpdateProgress(DownloadOperation download)
        {
            // Skips all work while paused, so speed is not recomputed and the paused status text
            // is not replaced.
            if (MainPage.IsPaused) return;

            double percent = 0;

            if (download.Progress.TotalBytesToReceive > 0)
            {
                // Integer arithmetic on ulong gives a whole percent, e.g. 512 of 2048 bytes is
                // 51200/2048 = 25; with an unknown total of 0 the percent stays 0.
                percent = download.Progress.BytesReceived * 100 /
                           download.Progress.TotalBytesToReceive;
            }

            ulong currentBytes = download.Progress.BytesReceived;
            DateTime now = DateTime.Now;

            double seconds = (now - lastTime).TotalSeconds;
            double speed = 0;

            // The >= check keeps the unsigned subtraction from wrapping when the count is lower
            // than the last one seen, such as at the start of a new download; speed is then 0.
            if (seconds > 0 && currentBytes >= lastBytesReceived)
            {
                speed = (currentBytes - lastBytesReceived) / seconds;
            }

            lastBytesReceived = currentBytes;
            lastTime = now;

            string speedText;
            // Above 1,048,576 B/s the speed is shown in MB, e.g. 3,145,728 bytes over 2 s gives
            // 1,572,864 B/s, shown as "1.50 MB/s"; 512,000 B/s is shown as "500.00 KB/s".
            if (speed > 1024 * 1024)
                speedText = $"{speed / (1024 * 1024):0.00} MB/s";
            else
                speedText = $"{speed / 1024:0.00} KB/s";


            // LastProgress is stored as well as sent, so a manager page opened later can show the
            // last value.
            DownloadManagerPage.LastProgress = percent;
            DownloadManagerPage.OnProgressChanged?.Invoke(
                percent,
                $"Downloading... {percent:0}% | {speedText}");
        }

        // ================== FAB MENU ==================
        private void FabMenuBtn_Click(object sender, RoutedEventArgs e)
        {
            if (fabMenu.Visibility == Visibility.Collapsed)
            {
                fabMenu.Visibility = Visibility.Visible;

                // Animasi masuk dari kanan ke layar
                DoubleAnimation slideIn = new DoubleAnimation
                {
                    From = 300,  // Mulai dari kanan layar
                    To = 0,      // Ke posisi asli
                    Duration = new Duration(TimeSpan.FromMilliseconds(300))
                };

                // The animation slides fabMenuTransform's X from 300 to 0 in 300 ms; hiding the
                // menu has no animation.
                Storyboard sb = new Storyboard();
                sb.Children.Add(slideIn);
                Storyboard.SetTarget(slideIn, fabMenuTransform);
                Storyboard.SetTargetProperty(slideIn, "X");
                sb.Begin();
            }
            else
            {
                fabMenu.Visibility = Visibility.Collapsed;
            }
        }

        private void ToggleApps_Click(object sender, RoutedEventArgs e)
        {
            appsSubMenu.Visibility = appsSubMenu.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ToggleGames_Click(object sender, RoutedEventArgs e)
        {
            gamesSubMenu.Visibility = gamesSubMenu.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Category_Click(object sender, RoutedEventArgs e)
        {
            webView.Stop();
            var btn = sender as Button;
            // The button's visible caption becomes the label segment of the category search URL,
            // so captions must match the site's labels.
            string category = btn.Content.ToString();
            string url = $"https://apps-catalog.example/search/label/{category}";
            webView.Navigate(new Uri(url));
        }

        private void FabMenu_Background_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Only taps whose source is the background element itself close the menu; taps on
            // buttons inside it bubble up with a different source.
            if (e.OriginalSource == sender)  // tap di luar menu
                fabMenu.Visibility = Visibility.Collapsed;
        }

        private void DownloadManager_Click(object sender, RoutedEventArgs e)
        {
            webView.Stop();
            this.Frame.Navigate(typeof(DownloadManagerPage));
        }

        // Pause
        public void PauseDownload()
        {
            try
            {
                if (currentDownload != null)
                {
                    // Errors from Pause are swallowed and leave the status unchanged; with no
                    // current operation nothing happens.
                    currentDownload.Pause();
                    IsPaused = true;

                    DownloadManagerPage.IsDownloading = false;
                    DownloadManagerPage.LastStatus = "Paused ⏸";

                    DownloadManagerPage.OnProgressChanged?.Invoke(
                        DownloadManagerPage.LastProgress,
                        "Paused ⏸");
                }
            }
            catch { }
        }
        //Cancel
        public void CancelDownload()
        {
            try
            {
                if (cts != null)
                {
                    // Cancelling the token makes the awaited AsTask in HandleDownloadAsync throw
                    // OperationCanceledException, which StartDownload catches without changing
                    // state.
                    cts.Cancel();
                }

                IsPaused = false;

                DownloadManagerPage.IsDownloading = false;
                DownloadManagerPage.LastStatus = "Download cancelled ❌";
                DownloadManagerPage.LastProgress = 0;

                // reset biar halaman yang buka jadi kosong
                DownloadManagerPage.CurrentFileName = null;
                DownloadManagerPage.LastFileName = null;
                DownloadManagerPage.LastFile = null;

                DownloadManagerPage.OnProgressChanged?.Invoke(
                    0,
                    "No active download");


                cancelDownloadBtn.Visibility = Visibility.Collapsed;
                openFileBtn.Visibility = Visibility.Collapsed;
            }
            catch { }
        }
        //Resume
        public void ResumeDownload()
        {
            try
            {
                if (currentDownload != null)
                {
                    // The shown progress is reused, so the bar does not jump until the next
                    // callback; IsPaused is cleared so those callbacks update it again.
                    currentDownload.Resume();

                    IsPaused = false;

                    DownloadManagerPage.IsDownloading = true;
                    DownloadManagerPage.LastStatus = "Resuming... ▶️";

                    DownloadManagerPage.OnProgressChanged?.Invoke(
                        DownloadManagerPage.LastProgress,
                        "Resuming...");
                }
            }
            catch { }
        }

        private void Home_Tapped(object sender, TappedRoutedEventArgs e)
        {
            webView.Navigate(new Uri("https://apps-catalog.example/"));
        }

        private void Apps_Tapped(object sender, TappedRoutedEventArgs e)
        {
            webView.Navigate(new Uri("https://apps-catalog.example/search/label/Apps"));
        }

        private void Games_Tapped(object sender, TappedRoutedEventArgs e)
        {
            webView.Navigate(new Uri("https://apps-catalog.example/search/label/Games"));
        }

        private void System_Tapped(object sender, TappedRoutedEventArgs e)
        {
            webView.Navigate(new Uri("https://apps-catalog.example/search/label/System"));
        }

        // INTERCEPT SEMUA LINK ZIP/APPX/XAP
        private async void WebView_NavigationStarting_All(WebView sender, WebViewNavigationStartingEventArgs args)
        {
            // Matching is done on the full URL string and is case-sensitive: it ends with one of
            // the archive or package extensions, or contains "download" anywhere.
            string url = args.Uri.ToString();

            // NOTE (INI CARANYA NGEFIX LINK GOOGLE DRIVE):
            if (url.EndsWith(".appx") || url.EndsWith(".appxbundle") || url.EndsWith(".xap") || url.EndsWith(".zip") || url.EndsWith(".rar") || url.EndsWith(".7z") || url.Contains("download"))
            {
                // Cancelling stops the WebView from loading the link; the download runs through
                // BackgroundDownloader instead, and the overlay is hidden since no page load
                // follows.
                args.Cancel = true;
                loadingOverlay.Visibility = Visibility.Collapsed;
                await StartDownload(url);
                
            }
            else
            {
                // For ordinary pages the overlay stays up until
                // WebView_NavigationCompleted_Loading hides it.
                loadingOverlay.Visibility = Visibility.Visible;
            }
        }

        // DOWNLOAD + PILIH PATH + SIMPAN PATH TERAKHIR
        private async Task StartDownload(string url)
        {
            // ✅ RESET STATUS PAUSE
            MainPage.IsPaused = false;

            // AKTIFKAN STATUS DOWNLOAD
            DownloadManagerPage.IsDownloading = true;
            // Status is set before the picker opens, so the manager page shows a download as
            // starting even while the user is still choosing a path.
            DownloadManagerPage.LastStatus = "Starting download...";

            try
            {
                downloadPanel.Visibility = Visibility.Collapsed;
                downloadStatus.Text = "Choose save location...";
                loadingOverlay.Visibility = Visibility.Collapsed;

                cancelDownloadBtn.Visibility = Visibility.Visible;
                openFileBtn.Visibility = Visibility.Collapsed;

                FileSavePicker savePicker = new FileSavePicker();
                savePicker.SuggestedStartLocation = PickerLocationId.Downloads;

                // The name comes from the URL path only, without the query; a path ending in "/"
                // gives an empty name and an empty extension.
                string fileName = Path.GetFileName(new Uri(url).AbsolutePath);

                DownloadManagerPage.CurrentFileName = fileName;
                DownloadManagerPage.LastFileName = fileName;

                DownloadManagerPage.OnProgressChanged?.Invoke(
                    0,
                    "Starting download...");


                // ToLower makes the extension check case-insensitive here, although the link
                // matching in WebView_NavigationStarting_All is case-sensitive.
                string ext = Path.GetExtension(fileName).ToLower();

                savePicker.SuggestedFileName = fileName;

                savePicker.FileTypeChoices.Clear();

                if (ext == ".xap")
                {
                    savePicker.FileTypeChoices.Add("XAP File", new List<string>() { ".xap" });
                }
                else if (ext == ".appx")
                {
                    savePicker.FileTypeChoices.Add("APPX File", new List<string>() { ".appx" });
                }
                else if (ext == ".appxbundle")
                {
                    savePicker.FileTypeChoices.Add("APPXBUNDLE File", new List<string>() { ".appxbundle" });
                }
                else if (ext == ".rar")
                {
                    savePicker.FileTypeChoices.Add("RAR File", new List<string>() { ".rar" });
                }
                else if (ext == ".7z")
                {
                    savePicker.FileTypeChoices.Add("7Z File", new List<string>() { ".7z" });
                }
                else if (ext == ".zip")
                {
                    savePicker.FileTypeChoices.Add("ZIP File", new List<string>() { ".zip" });
                }
                else
                {
                    // Unknown extensions get a single "All Files" choice with that extension; an
                    // empty extension is replaced by "." so the choice list is never empty.
                    savePicker.FileTypeChoices.Add("All Files", new List<string>() { ext == "" ? "." : ext });
                }

                // A null result means the user closed the picker; the state set above is rolled
                // back and no operation is created.
                StorageFile file = await savePicker.PickSaveFileAsync();
                // ❌ CANCEL TANPA MASUK FOLDER
                if (file == null)
                {
                    downloadStatus.Text = "Download cancelled";
                    DownloadManagerPage.IsDownloading = false;
                    DownloadManagerPage.LastStatus = "Download cancelled";
                    DownloadManagerPage.LastProgress = 0;
                    DownloadManagerPage.CurrentFileName = null;
                    DownloadManagerPage.LastFileName = null;
                    cancelDownloadBtn.Visibility = Visibility.Collapsed;
                    return;
                }
                lastDownloadedFile = file;


                Uri uri = new Uri(url);
                BackgroundDownloader downloader = new BackgroundDownloader();
                // CreateDownload only prepares the operation; the transfer begins in
                // HandleDownloadAsync, and currentDownload is set first so pause and resume work
                // from that point on.
                currentDownload = downloader.CreateDownload(uri, file);

                await HandleDownloadAsync(currentDownload);
            }
            catch (OperationCanceledException)
            {
                // CancelDownload has already reset the state.
            }
            catch
            {
                // Any other failure, from the picker, from URI parsing or from the transfer,
                // leaves the last progress in place and reports "Download failed".
                downloadStatus.Text = "Download failed";
                cancelDownloadBtn.Visibility = Visibility.Visible;
                DownloadManagerPage.IsDownloading = false;
                DownloadManagerPage.LastStatus = "Download failed";

                DownloadManagerPage.OnProgressChanged?.Invoke(
                    DownloadManagerPage.LastProgress,
                    "Download failed");
            }
        }

        private async Task HandleDownloadAsync(DownloadOperation download)
        {
            // Progress<T> captures the UI context at construction, so UpdateProgress runs on the
            // UI thread and can touch page state.
            var progress = new Progress<DownloadOperation>(UpdateProgress);

            // A fresh token source for each download means CancelDownload affects only the
            // transfer now running.
            cts = new CancellationTokenSource();

            // Completes only when the transfer ends; cancellation or a failed transfer throws into
            // StartDownload's catch blocks, so the lines below run only on success.
            await download.StartAsync().AsTask(cts.Token, progress);

            // 🔥 kirim event ke halaman manager
            DownloadManagerPage.OnDownloadFinished?.Invoke(lastDownloadedFile);
            // Stored as well as sent through the event, so a manager page opened afterwards can
            // still reach the finished file.
            DownloadManagerPage.LastFile = lastDownloadedFile;

            // ✅ STATUS SELESAI
            DownloadManagerPage.IsDownloading = false;
            DownloadManagerPage.LastStatus = "Download finished ✅";
            DownloadManagerPage.LastProgress = 100;

            cancelDownloadBtn.Visibility = Visibility.Collapsed;
            openFileBtn.Visibility = Visibility.Visible;
        }

        // GANTI BUKA FILE
        private async void OpenFileBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the file with its default handler; nothing happens before any download has
            // finished.
            if (lastDownloadedFile != null)
                await Launcher.LaunchFileAsync(lastDownloadedFile);
        }

        private async void WebView_NavigationCompleted_Loading(WebView sender, WebViewNavigationCompletedEventArgs args)
        {
            // 🔥 delay biar $(document).ready ke-run dulu
            loadingOverlay.Visibility = Visibility.Collapsed;

            // The stored comment is read before the click listener is injected, so values saved on
            // an earlier page are collected on the next completed navigation.
            await Task.Delay(2000);
            await SendCommentToFirebase();

            try
            {
                // Injected on every completed navigation because each load starts a fresh
                // document; the listener stores the name and comment fields in localStorage when
                // the element with id sendBtn is clicked.
                await webView.InvokeScriptAsync("eval", new[]{@"
        document.addEventListener('click', function(e) {
            if (e.target && e.target.id === 'sendBtn') {

                var name = document.getElementById('name').value;
                var text = document.getElementById('comment').value;

                if (!name || !text) {
                    alert('Fill name and comment!');
                    return;
                }

                // 🔥 SIMPAN KE LOCAL STORAGE DULU (bridge ke UWP)
                localStorage.setItem('comment_name', name);
                localStorage.setItem('comment_text', text);

                alert('READY TO SEND');
            }
        });
        "});
            }
            catch { }
        }

        private async Task SendCommentToFirebase()
        {
            try
            {
                // Each value is read through a separate eval; a missing key or script error ends
                // in the empty catch, so nothing is thrown to the caller.
                string name = await webView.InvokeScriptAsync("eval", new[] { "localStorage.getItem('comment_name');" });

                string text = await webView.InvokeScriptAsync("eval", new[] { "localStorage.getItem('comment_text');" });

                // The values are only written to debug output; nothing is sent or cleared here.
                System.Diagnostics.Debug.WriteLine(name);
                System.Diagnostics.Debug.WriteLine(text);
            }
            catch { }
        }
    }
}
