/*
 * Mirrors the view model's LogLines collection into the LogBox rich text document, with one
 * coloured paragraph per entry kept in collection order. Adds append paragraphs, removals drop
 * paragraphs from the start of the document, and a reset clears it. Scrolling to the newest line
 * is batched through the dispatcher. The window also opens the modal dialogs with itself as Owner,
 * turns the view model's add-slave request into a dialog, and calls Shutdown on the view model
 * when it closes.
 */
using InsulationResistanceOnlineMonitor.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace InsulationResistanceOnlineMonitor
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;
        private bool _scrollPending;

        /// <summary>
        /// Each brush is resolved once, when the type is first initialized. An application resource
        /// with the given key wins; otherwise a frozen brush is built from the RGB fallback. A
        /// later change to the resource does not reach these fields.
        /// </summary>
        private static readonly Brush TimestampBrush = GetLogBrush("LogTimestampBrush", 0x7F, 0xA8, 0xCC);
        private static readonly Brush TxBrush = GetLogBrush("LogTxBrush", 0x00, 0xE6, 0x76);
        private static readonly Brush RxBrush = GetLogBrush("LogRxBrush", 0x00, 0xD4, 0xFF);
        private static readonly Brush ErrBrush = GetLogBrush("LogErrBrush", 0xFF, 0x4D, 0x6A);
        private static readonly Brush SysBrush = GetLogBrush("LogSysBrush", 0xCE, 0x93, 0xD8);
        private static readonly Brush DefaultBrush = GetLogBrush("LogDefaultBrush", 0xE0, 0xF0, 0xFF);

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new MainViewModel();
            DataContext = _viewModel;
            // The handler is subscribed first, and then the existing entries are replayed, so the
            // document starts in step with the collection.
            _viewModel.LogLines.CollectionChanged += LogLines_CollectionChanged;
            foreach (var entry in _viewModel.LogLines)
            {
                AppendLogEntry(entry);
            }
            ScheduleScrollToEnd();
            // The view model only raises a request. The dialog, with its Owner, is created here in
            // the window.
            _viewModel.AddSlaveDialogRequested += OnAddSlaveDialogRequested;
            Closing += MainWindow_Closing;
        }

        private void LogLines_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (e.NewItems != null)
                    {
                        foreach (LogEntry entry in e.NewItems)
                        {
                            AppendLogEntry(entry);
                        }
                    }
                    ScheduleScrollToEnd();
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Blocks are removed from the front. This keeps the document in step only
                    // while removed entries are the oldest ones. When OldItems is missing, one
                    // removal is assumed.
                    RemoveFirstBlocks(e.OldItems == null ? 1 : e.OldItems.Count);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // Only the paragraphs are cleared. Entries still in the collection are not
                    // re-added.
                    LogBox.Document.Blocks.Clear();
                    break;
            }
        }

        private void AppendLogEntry(LogEntry entry)
        {
            Brush directionBrush = GetDirectionBrush(entry.Direction);
            var paragraph = new Paragraph
            {
                Margin = new Thickness(0),
                LineHeight = 16
            };
            // The timestamp renders like "[09:05:03.042] ". It is followed by the direction tag in
            // bold and the message, both in the direction's colour.
            paragraph.Inlines.Add(new Run($"[{entry.Timestamp:HH:mm:ss.fff}] ") { Foreground = TimestampBrush });
            paragraph.Inlines.Add(new Run($"[{entry.Direction}] ")
            {
                Foreground = directionBrush,
                FontWeight = FontWeights.Bold
            });
            // A null message shows as empty text.
            paragraph.Inlines.Add(new Run(entry.Message ?? "") { Foreground = directionBrush });
            LogBox.Document.Blocks.Add(paragraph);
        }

        private void RemoveFirstBlocks(int count)
        {
            for (int index = 0; index < count; index++)
            {
                Block block = LogBox.Document.Blocks.FirstBlock;
                if (block == null)
                {
                    break;
                }
                LogBox.Document.Blocks.Remove(block);
            }
        }

        private void ScheduleScrollToEnd()
        {
            // Coalesces a burst of adds into one scroll. Any further request is ignored while a
            // scroll is still queued.
            if (_scrollPending)
            {
                return;
            }
            _scrollPending = true;
            // Background priority runs the scroll after layout has taken in the new paragraphs, so
            // ScrollToEnd reaches the real end.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before scrolling, so adds made after this point can queue
                // another scroll.
                _scrollPending = false;
                // The template is applied first so that FindName can locate the content
                // ScrollViewer. If none is found, nothing scrolls.
                LogBox.ApplyTemplate();
                var host = LogBox.Template.FindName("PART_ContentHost", LogBox) as ScrollViewer;
                host?.ScrollToEnd();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// The match is exact and case-sensitive. Any other tag, including null, gets DefaultBrush.
        /// </summary>
        private static Brush GetDirectionBrush(string direction)
        {
            switch (direction)
            {
                case "TX":
                    return TxBrush;
                case "RX":
                    return RxBrush;
                case "ERR":
                    return ErrBrush;
                case "SYS":
                    return SysBrush;
                default:
                    return DefaultBrush;
            }
        }

        private static Brush GetLogBrush(string key, byte r, byte g, byte b)
        {
            return (System.Windows.Application.Current?.TryFindResource(key) as Brush)
                ?? MakeBrush(r, g, b);
        }

        private static Brush MakeBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // A frozen brush cannot be changed, so one instance can be shared by every run.
            brush.Freeze();
            return brush;
        }

        // —— 响应窗口关闭，通知 ViewModel 关闭 ——
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            _viewModel.Shutdown();
        }

        // —— 打开参数表管理弹窗（仅在此处进行 Owner 级别的绑定，避免在 ViewModel 中直接操作 UI） ——
        private void OpenProfileEditor_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ProfileEditorWindow(_viewModel)
            {
                Owner = this
            };
            dlg.ShowDialog();
        }

        // —— 打开串口配置弹窗（同上，Owner 指向 MainWindow） ——
        private void OpenSerialPortConfig_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SerialPortConfigDialog(_viewModel)
            {
                Owner = this
            };
            dlg.ShowDialog();
        }

        // —— 打开地址扫描弹窗（同上） ——
        private void OpenAddressScan_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new AddressScanWindow(_viewModel)
            {
                Owner = this
            };
            dlg.ShowDialog();
        }

        // —— 响应添加请求：弹出参数配置 + 起始地址 + 个数三合一对话框，确认后批量创建单元格
        private void OnAddSlaveDialogRequested()
        {
            // Zero is used as the marker that no address is free.
            byte firstUnused = _viewModel.GetFirstUnusedSlaveAddress();
            if (firstUnused == 0)
            {
                MessageBox.Show(this, "All slave addresses 1~255 are occupied; cannot add new slave.", "Cannot Add",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new AddSlaveDialog(_viewModel.Profiles, firstUnused)
            {
                Owner = this
            };
            // Poll targets are created only when the dialog is confirmed. Its address, count and
            // profile are passed through unchanged.
            if (dlg.ShowDialog() == true)
            {
                _viewModel.AddPollTargets(dlg.StartAddress, dlg.Count, dlg.SelectedProfile);
            }
        }
        private void OpenHistoryRecords_Click(object sender, RoutedEventArgs e)
        {
            // The target comes from the clicked button's DataContext. When it is not a PollTarget,
            // both defaults are null.
            var target = (sender as Button)?.DataContext as PollTarget;
            string defaultSlave = target?.SlaveText;
            string defaultProfile = target?.Profile?.ProfileName;
            var dlg = new HistoryRecordsWindow(_viewModel, defaultSlave, defaultProfile)
            {
                Owner = this
            };
            dlg.ShowDialog();
        }
    }
}
