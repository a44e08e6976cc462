/*
 * Runs one copy or move on a worker thread through CopyEngine and mirrors its progress in the
 * window. Start shows the window and then awaits the engine. Progress reports reach ShowProgress
 * on the UI thread, because Progress<T> captures the context it is created on in Start. _running
 * ties closing to cancelling: while it is set, a close is refused and becomes a cancel request.
 * Once the engine stops, Start closes the window itself, except after a success when the setting
 * keeps it open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GUI_App.Core.FileOperations;

namespace GUI_App
{
    /// <summary>
    /// Runs one copy or move and shows its progress, with Cancel.
    /// </summary>
    public partial class CopyProgressWindow : Window
    {
        private readonly IReadOnlyList<string> _sources;
        private readonly string _destination;
        private readonly bool _isCut;
        private readonly CopyOptions _options;
        /// <summary>
        /// Cancelled only from Window_Closing and never reset. The same token is passed to the
        /// engine.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new();
        /// <summary>
        /// Set only while the engine is being awaited; Window_Closing reads it to choose between
        /// cancelling and letting the close go through.
        /// </summary>
        private bool _running;

        public CopyProgressWindow(IReadOnlyList<string> sources, string destination, bool isCut, CopyOptions options)
        {
            InitializeComponent();

            _sources = sources;
            _destination = destination;
            _isCut = isCut;
            _options = options;

            // N0 adds group separators and no decimals. For example, 1 source gives "1 item", and
            // 1200 gives "1,200 items" under an English culture.
            var itemsText = sources.Count == 1 ? "1 item" : $"{sources.Count:N0} items";
            Title = isCut ? "Moving" : "Copying";
            // The trailing separator is trimmed first, because GetFileName of "C:\dst\" is empty,
            // while for "C:\dst" it is "dst".
            TitleTextBlock.Text = $"{Title} {itemsText} to '{Path.GetFileName(Path.TrimEndingDirectorySeparator(destination))}'";
        }

        /// <summary>Raised once the operation has finished without error or cancel.</summary>
        public event EventHandler? OperationCompleted;

        /// <summary>True once the operation has finished without error or cancel.</summary>
        public bool WasSuccessful { get; private set; }

        /// <summary>Shows the window and runs the operation.</summary>
        public async void Start()
        {
            Show();
            _running = true;
            var progress = new Progress<CopyProgress>(ShowProgress);
            try
            {
                await Task.Run(() => CopyEngine.Run(_sources, _destination, _isCut, _options, progress, _cancellation.Token));
                WasSuccessful = true;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // An error shows its message and leaves WasSuccessful false, so the code below
                // closes the window.
                ThemedMessageBox.Show(this, "The operation stopped:\n\n" + ex.Message, Title,
                    MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
            // Cleared before Close, otherwise Window_Closing would refuse that close and cancel
            // again.
            _running = false;

            if (WasSuccessful)
            {
                Progress.Value = Progress.Maximum;
                CurrentTextBlock.Text = "Done";
                CountTextBlock.Text = string.Empty;
                CancelButton.Content = "Close";
                OperationCompleted?.Invoke(this, EventArgs.Empty);
                // With the setting off, the window stays open showing "Done" and a Close button;
                // the user's later close passes straight through because _running is false.
                if (!AppSettings.CloseCopyDialogOnComplete)
                    return;
            }
            Close();
        }

        private void ShowProgress(CopyProgress progress)
        {
            // Max(1, …) keeps the bar's maximum positive when the total is 0, for example for an
            // empty folder.
            Progress.Maximum = Math.Max(1, progress.FilesTotal);
            Progress.Value = progress.FilesDone;
            CurrentTextBlock.Text = Path.GetFileName(progress.CurrentPath);
            CountTextBlock.Text = $"{progress.FilesDone:N0} of {progress.FilesTotal:N0} files";
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Closing while the operation runs cancels it; the window closes once it has stopped.
        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (!_running)
                return;

            // The button is disabled so the request is not repeated. Start's await returns only
            // once the engine stops, and Start then calls Close with _running false.
            e.Cancel = true;
            _cancellation.Cancel();
            CancelButton.IsEnabled = false;
            CurrentTextBlock.Text = "Cancelling...";
        }
    }
}
