/*
 * Probes a range of Modbus slave addresses over the serial link already open in the main window
 * and shows a live status row per address. The scan button checks the five inputs, fills one
 * ScanResultItem per address, creates a fresh cancellation source and hands the work to RunScan on
 * a thread-pool thread. RunScan tries a 0x03 read and, only after a timeout, a 0x04 read. It posts
 * each result and the progress back through the dispatcher. Cancel, Close and window closing all
 * cancel the shared token, and _isScanning is cleared on the UI thread by whichever completion
 * path RunScan takes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using InsulationResistanceOnlineMonitor.Communication;
using InsulationResistanceOnlineMonitor.ViewModels;

namespace InsulationResistanceOnlineMonitor
{
    /// <summary>Address scan row: Address and StatusText both support data binding updates.</summary>
    public class ScanResultItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing value for Address, 0 until the setter runs; the scan window always assigns it in
        /// an object initializer.
        /// </summary>
        private byte _address;
        /// <summary>
        /// Cached decimal text filled by the Address setter; null until then, which AddressText
        /// covers by formatting the raw byte.
        /// </summary>
        private string? _addressText;
        /// <summary>
        /// Pending matches neither status prefix, so a freshly created row shows gray.
        /// </summary>
        private string _statusText = "Pending";
        private Brush _statusBrush = Brushes.Transparent;

        public byte Address
        {
            get => _address;
            set
            {
                // Because the field starts at 0, assigning 0 raises nothing and leaves the cached
                // text null.
                if (_address == value) return;
                _address = value;
                // Invariant culture keeps the digits unlocalized, so 17 becomes "17".
                _addressText = value.ToString(CultureInfo.InvariantCulture);
                OnPropertyChanged(nameof(Address));
                // AddressText is computed, so its change is raised by hand together with Address.
                OnPropertyChanged(nameof(AddressText));
            }
        }

        /// <summary>Decimal address string.</summary>
        public string AddressText => _addressText ?? _address.ToString(CultureInfo.InvariantCulture);

        /// <summary>Status detail, updated with data binding after each probe.</summary>
        public string StatusText
        {
            get => _statusText;
            set
            {
                // SetProperty raises StatusText itself and returns true only on a real change, so
                // the brush notification is sent only then.
                if (SetProperty(ref _statusText, value))
                {
                    // The color is derived from the status text.
                    OnPropertyChanged(nameof(StatusBrush));
                }
            }
        }

        /// <summary>Green for online, red for offline or error, gray otherwise (keyed to the status prefix).</summary>
        public Brush StatusBrush
        {
            get
            {
                // Only the prefix decides the color: "Online (0x04 response)" is SeaGreen,
                // "Offline (timeout)" and "Comm Error: ..." are Firebrick, "Pending" is Gray.
                if (_statusText != null && _statusText.StartsWith("Online"))
                    return Brushes.SeaGreen;
                if (_statusText != null && (_statusText.StartsWith("Offline") || _statusText.StartsWith("Comm Error")))
                    return Brushes.Firebrick;
                return Brushes.Gray;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Returns false and raises nothing when the new value equals the old one under the type's
        /// default comparer; the compiler fills propertyName with the calling property's name.
        /// </summary>
        private bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        /// <summary>
        /// Used for derived properties that have no backing field of their own to compare.
        /// </summary>
        protected void OnPropertyChanged(string? propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Address scan window: probes each address in the given range one at a time with a common Modbus read
    /// (address 0x0000) over the serial connection already opened in the main window.
    /// </summary>
    public partial class AddressScanWindow : Window
    {
        private readonly MainViewModel _viewModel;
        /// <summary>
        /// Serial Modbus service owned by the main view model; this window only checks IsOpen and
        /// reads through it, and never opens or closes it.
        /// </summary>
        private readonly ModbusRtuService _service;
        /// <summary>
        /// Application dispatcher captured at construction so the background scan can marshal its
        /// UI updates.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// One source per scan; it is replaced on each start and disposed when the window closes.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Blocks a second start; set on the UI thread at start and cleared only by the completion
        /// callbacks that RunScan posts.
        /// </summary>
        private bool _isScanning;
        /// <summary>
        /// Rows are created on the UI thread before the scan starts, then read by index from the
        /// background thread.
        /// </summary>
        private ObservableCollection<ScanResultItem> _results;

        /// <summary>Scan result list.</summary>
        public ObservableCollection<ScanResultItem> Results
        {
            get => _results;
            // The setter also rebinds the grid directly, so replacing the collection updates the
            // view without a change notification.
            private set { _results = value; ResultGrid.ItemsSource = _results; }
        }

        /// <summary>Start address text (1–255).</summary>
        public string StartAddressText { get => _startAddressText; set => _startAddressText = value; }

        /// <summary>End address text (1–255).</summary>
        public string EndAddressText { get => _endAddressText; set => _endAddressText = value; }

        /// <summary>Scan timeout text (100–10000 ms).</summary>
        public string TimeoutMsText { get => _timeoutMsText; set => _timeoutMsText = value; }

        /// <summary>Scan interval text (0–60000 ms).</summary>
        public string IntervalMsText { get => _intervalMsText; set => _intervalMsText = value; }

        // Bound text source values.
        private string _startAddressText = "1";
        private string _endAddressText = "30";
        /// <summary>
        /// Defaults give 500 ms per read and 50 ms between addresses, so an address where both
        /// reads time out costs about 1050 ms.
        /// </summary>
        private string _timeoutMsText = "500";
        private string _intervalMsText = "50";

        /// <summary>
        /// Takes the connection from the main view model; DataContext is the window itself so the
        /// four text properties bind.
        /// </summary>
        public AddressScanWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _service = viewModel.Service;
            _dispatcher = Application.Current.Dispatcher;
            // Set after InitializeComponent because the Results setter touches ResultGrid, which
            // exists only once the XAML is loaded.
            Results = new ObservableCollection<ScanResultItem>();
            DataContext = this;
            ScanButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
        }

        #region Event Handlers

        /// <summary>Start the scan.</summary>
        private void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a scan is still running.
            if (_isScanning) return;

            // Addresses accept decimal or 0x-prefixed hex in the range 1–255; the first bad field
            // gets focus and the scan does not start.
            if (!TryParseAddress(StartAddressText, out var startAddr))
            {
                MessageBox.Show("Invalid start address; please enter 1~255", "Invalid Parameter", MessageBoxButton.OK, MessageBoxImage.Warning);
                StartAddrBox.Focus();
                return;
            }
            if (!TryParseAddress(EndAddressText, out var endAddr))
            {
                MessageBox.Show("Invalid end address; please enter 1~255", "Invalid Parameter", MessageBoxButton.OK, MessageBoxImage.Warning);
                EndAddrBox.Focus();
                return;
            }
            if (startAddr > endAddr)
            {
                MessageBox.Show("Start address cannot be greater than end address", "Invalid Parameter", MessageBoxButton.OK, MessageBoxImage.Warning);
                StartAddrBox.Focus();
                return;
            }
            // Trim tolerates surrounding spaces, so " 800 " passes while "50" fails the 100 ms
            // floor.
            if (!int.TryParse(TimeoutMsText.Trim(), out var timeoutMs) || timeoutMs < 100 || timeoutMs > 10000)
            {
                MessageBox.Show("Invalid scan timeout; please enter 100~10000 (ms)", "Invalid Parameter", MessageBoxButton.OK, MessageBoxImage.Warning);
                TimeoutBox.Focus();
                return;
            }
            if (!int.TryParse(IntervalMsText.Trim(), out var intervalMs) || intervalMs < 0 || intervalMs > 60000)
            {
                MessageBox.Show("Invalid scan interval; please enter 0~60000 (ms)", "Invalid Parameter", MessageBoxButton.OK, MessageBoxImage.Warning);
                IntervalBox.Focus();
                return;
            }
            // The port state is checked only after every input is valid.
            if (!_service.IsOpen)
            {
                MessageBox.Show("Please open the port in the main window first", "Scan Condition Not Met", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Inclusive count: addresses 1 to 30 give 30 rows.
            var total = endAddr - startAddr + 1;
            Results.Clear();
            // Rows are created in address order so RunScan can map the n-th probed address to
            // Results[n].
            for (int a = startAddr; a <= endAddr; a++)
            {
                Results.Add(new ScanResultItem { Address = (byte)a });
            }

            // The previous scan has ended, so its token source is released before the new one.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            _isScanning = true;

            ScanButton.IsEnabled = false;
            CancelButton.IsEnabled = true;
            ProgressBar.Value = 0;
            // The maximum equals the row count, so the bar is full after the last address.
            ProgressBar.Maximum = total;
            ProgressText.Text = string.Format(CultureInfo.InvariantCulture, "Scanning {0} / {1}", 0, total);

            // The task is discarded; RunScan catches its own exceptions and reports completion
            // through the dispatcher instead of through the task.
            _ = Task.Run(() => RunScan(startAddr, endAddr, timeoutMs, intervalMs, total, _cts.Token));
        }

        /// <summary>Cancel the in-progress scan.</summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only signals the token. RunScan notices it at its next check: at the top of
            // the loop, in a read that is given the token, or during the interval wait.
            if (_cts != null && _isScanning)
            {
                _cts.Cancel();
                // Queued on the dispatcher rather than set directly.
                _dispatcher.BeginInvoke(new Action(() => ProgressText.Text = "Cancelling..."));
            }
        }

        /// <summary>Close the window.</summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Signals cancellation before closing; OnClosing then cancels again and disposes the
            // source.
            if (_cts != null && _isScanning) _cts.Cancel();
            Close();
        }

        #endregion

        #region Private Methods

        /// <summary>Perform the scan on a background thread, updating the UI via data binding.</summary>
        private void RunScan(byte startAddr, byte endAddr, int timeoutMs, int intervalMs, int total, CancellationToken ct)
        {
            // Counts finished addresses; it is also the index into _results and the progress
            // reported on cancellation.
            var done = 0;
            try
            {
                for (int address = startAddr; address <= endAddr; address++)
                {
                    // Checked before each address, so a cancel that arrives between probes stops
                    // the scan before the next read.
                    ct.ThrowIfCancellationRequested();

                    var item = _results[done]; // _results items correspond one-to-one with addresses

                    // Together online and detail give three outcomes: online with text, error text
                    // with online false, or both unset, which means the 0x03 read timed out.
                    var online = false;
                    string? detail = null;

                    // First, try a common Modbus read (address 0x0000). A timeout leaves the address undecided;
                    // any response — even an exception response — counts as "an online device replied".
                    try
                    {
                        // Reads one holding register at 0x0000 with this scan's per-read timeout,
                        // passing the scan token along.
                        _service.ReadHoldingRegisters((byte)address, 0x0000, 1, ct, timeoutMs);
                        online = true;
                        detail = "Online";
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (ModbusException mex)
                    {
                        // Modbus exceptions (e.g. illegal address/function) also mean a device responded
                        online = true;
                        detail = string.Format(CultureInfo.InvariantCulture, "Online (slave response: {0})", mex.Message);
                    }
                    catch (ModbusCrcException)
                    {
                        // CRC mismatch means a device did actually respond
                        online = true;
                        detail = "Online (CRC error, but responded)";
                    }
                    catch (OperationCanceledException)
                    {
                        throw; // cancelled: bubble up to the outer handler
                    }
                    catch (Exception ex)
                    {
                        // Unexpected communication error: clearly distinguished from timeout/offline
                        detail = string.Format(CultureInfo.InvariantCulture, "Comm Error: {0}", ex.Message);
                    }

                    // 0x03 read timed out: retry once with the 0x04 read-input-registers function.
                    if (!online && detail is null)
                    {
                        // Only reached when the first read timed out; a Comm Error from 0x03 sets
                        // detail and skips this second try.
                        try
                        {
                            _service.ReadInputRegisters((byte)address, 0x0000, 1, ct, timeoutMs);
                            online = true;
                            detail = "Online (0x04 response)";
                        }
                        catch (TimeoutException)
                        {
                            // Only a timeout on both functions marks the address offline.
                            detail = "Offline (timeout)";
                        }
                        catch (ModbusException mex)
                        {
                            // Exception response counts as a response too
                            online = true;
                            detail = string.Format(CultureInfo.InvariantCulture, "Online (0x04 exception response: {0})", mex.Message);
                        }
                        catch (ModbusCrcException)
                        {
                            // CRC error counts as the 0x04 read having had a response
                            online = true;
                            detail = "Online (0x04 CRC error, but responded)";
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            detail = string.Format(CultureInfo.InvariantCulture, "Comm Error: {0}", ex.Message);
                        }
                    }

                    // Update the UI on the main thread (StatusText/Address are bound, so this refreshes automatically)
                    var idx = done;
                    // The counter advances before the callback is built, so the queued closure
                    // uses the copies below and never reads the shared counter later.
                    done++;
                    // Values are copied per iteration so each queued lambda sees only this
                    // address's results.
                    var uiItem = item;
                    var uiDetail = detail;
                    var uiDone = idx + 1;
                    var uiTotal = total;
                    // Posted at Normal priority, above the Background priority of the final
                    // message, so queued row updates run before the completion text.
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        uiItem.StatusText = uiDetail;
                        ProgressBar.Value = uiDone;
                        ProgressText.Text = string.Format(CultureInfo.InvariantCulture, "Scanning {0} / {1}", uiDone, uiTotal);
                    }), DispatcherPriority.Normal);

                    // Idle between addresses
                    if (done < total && intervalMs > 0)
                    {
                        // WaitOne returns true only when the token is cancelled during the pause,
                        // so a cancel cuts the wait short; the pause is skipped after the last
                        // address.
                        if (ct.WaitHandle.WaitOne(intervalMs))
                        {
                            ct.ThrowIfCancellationRequested();
                        }
                    }
                }

                // Runs after the loop has probed every address in the range.
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    var found = 0;
                    foreach (var res in _results)
                    {
                        // Counts every row whose text starts with Online, which covers all
                        // responded variants; for example, 3 plain replies plus 1 CRC-error reply
                        // give found 4.
                        if (res.StatusText.StartsWith("Online")) found++;
                    }
                    ProgressText.Text = string.Format(CultureInfo.InvariantCulture, "Done: found {0} / {1} online devices", found, total);
                    ScanButton.IsEnabled = true;
                    CancelButton.IsEnabled = false;
                    // The flag is reset on the UI thread together with the buttons, so a new scan
                    // can start only after this callback has run.
                    _isScanning = false;
                }), DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
                // done holds the addresses finished before the cancel, so cancelling during the
                // 6th of 30 reports 5/30.
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    ProgressText.Text = string.Format(CultureInfo.InvariantCulture, "Cancelled (progress {0}/{1})", done, total);
                    ScanButton.IsEnabled = true;
                    CancelButton.IsEnabled = false;
                    _isScanning = false;
                }), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // Any other failure that escapes the loop ends the scan with its message; rows not
                // yet probed stay Pending.
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    ProgressText.Text = "Scan error: " + ex.Message;
                    ScanButton.IsEnabled = true;
                    CancelButton.IsEnabled = false;
                    _isScanning = false;
                }), DispatcherPriority.Background);
            }
        }

        /// <summary>Parse the address text, allowing an optional 0x/0X prefix for hexadecimal.</summary>
        private static bool TryParseAddress(string text, out byte result)
        {
            result = 0;
            // Null, empty or blank text fails.
            if (string.IsNullOrWhiteSpace(text)) return false;

            var t = text.Trim();

            // Hex path: "0x1F" parses the digits after the prefix to 31.
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || t.StartsWith("0X", StringComparison.Ordinal))
            {
                if (!int.TryParse(t.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h))
                    return false;
                // The same range applies to both bases, so "0x00" and "0x100" fail.
                if (h < 1 || h > 255) return false;
                result = (byte)h;
                return true;
            }

            // NumberStyles.Integer allows a leading sign, so "-5" parses here but then fails the
            // range check.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
            {
                return false;
            }
            if (v < 1 || v > 255) return false;
            result = (byte)v;
            return true;
        }

        #endregion

        #region Window Events

        /// <summary>Cancel any running scan when the window closes.</summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Only an active scan is cancelled. Its source is then disposed and the field cleared.
            if (_cts != null && _isScanning)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
            base.OnClosing(e);
        }

        #endregion
    }
}
