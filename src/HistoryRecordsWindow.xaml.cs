/*
 * A WPF window for browsing stored history records of one device type at a time, with date,
 * slave-address and device-type filters, paging, CSV export, clearing and a database-size warning.
 * When the window has loaded, it builds name/id maps from the view model's profiles, fills the
 * device-type list, applies any initial filters passed to the constructor and runs a first query.
 * Each page load reads the filters, asks the history store for one page of flat rows and pivots
 * them into one row per timestamp and slave. It then refreshes the page buttons and storage
 * status. _currentPage, _pageSize and _totalGroups are shared by the query, the page buttons and
 * the page label, and the profile maps must be current before filters are read, because the chosen
 * type name is resolved to an id through _nameToId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using InsulationResistanceOnlineMonitor.ViewModels;
using Microsoft.Win32;

namespace InsulationResistanceOnlineMonitor
{
    public partial class HistoryRecordsWindow : Window
    {
        /// <summary>
        /// Supplies the profiles, the history store and the log used throughout the window.
        /// </summary>
        private readonly MainViewModel _vm;

        /// <summary>
        /// Names of the two fixed leading columns of the pivot table; GetColumnName keeps register
        /// columns from taking these names.
        /// </summary>
        private const string ColTime = "Time";
        private const string ColSlave = "Slave";

        /// <summary>
        /// Total count reported by the last successful query, shown as record groups; TotalPages
        /// derives from it, and it is reset to 0 whenever a query shows an empty result, which
        /// disables all page buttons.
        /// </summary>
        private long _totalGroups;

        // Storage thresholds: 1 GB (yellow), 2 GB (orange), 5 GB (red).
        private const long WarnYellowBytes = 1073741824L;
        private const long WarnOrangeBytes = 2147483648L;
        private const long WarnRedBytes = 5368709120L;

        /// <summary>
        /// Set the first time the red threshold is reached, so the danger message box appears at
        /// most once per window instance while the banner keeps updating.
        /// </summary>
        private bool _dangerPopupShown;

        /// <summary>
        /// Optional filters applied once after loading; null or empty means the filter is left as
        /// it is.
        /// </summary>
        private readonly string _initialSlave;
        private readonly string _initialDeviceTypeName;

        /// <summary>
        /// Kept in step by RebuildProfileMaps; the reverse map turns the name shown in the type
        /// combo back into the id the history store filters on.
        /// </summary>
        private readonly Dictionary<string, string> _idToName = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _nameToId = new Dictionary<string, string>();

        /// <summary>
        /// One-based page index into the filtered results; reset to 1 by every new query and by a
        /// page-size change.
        /// </summary>
        private int _currentPage = 1;
        private int _pageSize = 100;

        private HistoryStore History
        {
            get { return _vm.History; }
        }

        /// <summary>
        /// Opens with no preset slave or device type, so the first query uses the first listed
        /// type.
        /// </summary>
        public HistoryRecordsWindow(MainViewModel vm) : this(vm, null, null)
        {
        }

        public HistoryRecordsWindow(MainViewModel vm, string initialSlave, string initialDeviceTypeName)
        {
            _vm = vm;
            _initialSlave = initialSlave;
            _initialDeviceTypeName = initialDeviceTypeName;
            InitializeComponent();
            // The order matters: the maps must exist before ReadFilters resolves a type name, and
            // the combo needs its list before ApplyInitialFilters can select a type in it.
            Loaded += (s, e) =>
            {
                RebuildProfileMaps();
                RefreshDeviceTypes();
                ApplyInitialFilters();
                ExecuteQuery();
            };
        }

        /// <summary>
        /// A preset device type is selected only if that name is in the combo's list; an unknown
        /// name is ignored and the default selection stays.
        /// </summary>
        private void ApplyInitialFilters()
        {
            if (!string.IsNullOrEmpty(_initialDeviceTypeName))
            {
                // RefreshDeviceTypes assigns a List<string>, so this cast succeeds once the list
                // has been filled.
                var names = DeviceTypeCombo.ItemsSource as List<string>;
                if (names != null && names.Contains(_initialDeviceTypeName))
                {
                    DeviceTypeCombo.SelectedItem = _initialDeviceTypeName;
                }
            }
            if (!string.IsNullOrEmpty(_initialSlave))
            {
                SlaveAddressBox.Text = _initialSlave;
            }
        }

        /// <summary>
        /// Profiles lacking either an id or a name are skipped; if two profiles share a name, the
        /// later one wins in _nameToId, so that name resolves to the last profile's id.
        /// </summary>
        private void RebuildProfileMaps()
        {
            _idToName.Clear();
            _nameToId.Clear();
            foreach (DeviceProfile profile in _vm.Profiles)
            {
                if (!string.IsNullOrEmpty(profile.ProfileId) && !string.IsNullOrEmpty(profile.ProfileName))
                {
                    _idToName[profile.ProfileId] = profile.ProfileName;
                    _nameToId[profile.ProfileName] = profile.ProfileId;
                }
            }
        }

        /// <summary>
        /// Collects every filter in one place so that querying, exporting and clearing all use the
        /// same reading of the controls.
        /// </summary>
        private void ReadFilters(out DateTime? start, out DateTime? end, out byte? slave, out string deviceTypeId)
        {
            start = StartDatePicker.SelectedDate.HasValue
                ? StartDatePicker.SelectedDate.Value.Date
                : (DateTime?)null;

            // The end date is inclusive: up to the last millisecond of that day.
            end = EndDatePicker.SelectedDate.HasValue
                ? EndDatePicker.SelectedDate.Value.Date.AddDays(1).AddMilliseconds(-1)
                : (DateTime?)null;

            // The slave filter stays null, meaning no slave filter, when the box is blank or the
            // text is not a whole number from 0 to 255; for example "300" or "abc" silently
            // queries all slaves.
            slave = null;
            string slaveText = (SlaveAddressBox.Text ?? "").Trim();
            byte parsedSlave;
            if (!string.IsNullOrEmpty(slaveText) && byte.TryParse(slaveText, out parsedSlave))
            {
                slave = parsedSlave;
            }

            // A typed name counts only if no list item is selected; a name that matches no profile
            // gives a null id, which the callers treat as no device type.
            string typeName = DeviceTypeCombo.SelectedItem as string ?? (DeviceTypeCombo.Text ?? "").Trim();
            deviceTypeId = !string.IsNullOrEmpty(typeName) && _nameToId.ContainsKey(typeName) ? _nameToId[typeName] : null;
        }

        private void QueryButton_Click(object sender, RoutedEventArgs e)
        {
            ExecuteQuery();
        }

        /// <summary>
        /// Skipped before the window has loaded, because the Loaded handler runs its own first
        /// query after the maps and list are ready.
        /// </summary>
        private void DeviceTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                ExecuteQuery();
            }
        }

        /// <summary>
        /// Returns null when no profile has this id, and every caller then returns an empty result.
        /// </summary>
        private DeviceProfile FindProfile(string deviceTypeId)
        {
            return _vm.Profiles.FirstOrDefault(p => p.ProfileId == deviceTypeId);
        }

        private static string GetColumnName(RegisterDefinition reg)
        {
            // Example: a register at address 0x1A with no display name becomes column "0x001A", and
            // so does one named like the fixed Time or Slave column, which the table already has.
            // Registers that share a display name share one column, and the record read last fills
            // it.
            return string.IsNullOrEmpty(reg.DisplayName) || reg.DisplayName == ColTime || reg.DisplayName == ColSlave
                ? "0x" + reg.Address.ToString("X4") : reg.DisplayName;
        }

        /// <summary>
        /// Builds the key that history rows carry to identify a register, e.g. function code 3 at
        /// address 0x1A gives "03:001A"; it contains no '|', which BuildPivotTable relies on when
        /// splitting its combined keys.
        /// </summary>
        private static string GetRegisterKey(RegisterDefinition reg)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}:{1:X4}", reg.FunctionCode, reg.Address);
        }

        /// <summary>
        /// A bit field with no display name contributes "", so its value can still be matched if
        /// the stored row also has an empty register name.
        /// </summary>
        private static List<string> GetBitFieldNames(RegisterDefinition reg)
        {
            var names = new List<string>();
            if (reg.BitFields != null)
            {
                foreach (BitFieldDefinition bit in reg.BitFields)
                {
                    names.Add(bit.DisplayName ?? "");
                }
            }
            return names;
        }

        /// <summary>
        /// Lists the pivot's register columns in profile order, with each name kept only once,
        /// since registers may map to the same column name; an unknown or empty type gives no
        /// columns, which LoadPage reports as having no history-saving registers.
        /// </summary>
        private List<string> GetSaveHistoryColumnNames(string deviceTypeId)
        {
            var columns = new List<string>();
            if (string.IsNullOrEmpty(deviceTypeId))
            {
                return columns;
            }
            DeviceProfile profile = FindProfile(deviceTypeId);
            if (profile == null || profile.Registers == null)
            {
                return columns;
            }
            foreach (RegisterDefinition reg in profile.Registers)
            {
                if (reg != null && reg.SaveHistory)
                {
                    string name = GetColumnName(reg);
                    if (!columns.Contains(name))
                    {
                        columns.Add(name);
                    }
                }
            }
            return columns;
        }

        /// <summary>
        /// Maps register keys to their column and bit-field details for pivoting; a later register
        /// with the same key replaces an earlier one.
        /// </summary>
        private Dictionary<string, BitFieldColInfo> BuildRegisterKeyMap(string deviceTypeId)
        {
            var map = new Dictionary<string, BitFieldColInfo>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(deviceTypeId))
            {
                return map;
            }
            DeviceProfile profile = FindProfile(deviceTypeId);
            if (profile == null || profile.Registers == null)
            {
                return map;
            }
            foreach (RegisterDefinition reg in profile.Registers)
            {
                if (reg != null && reg.SaveHistory)
                {
                    bool isBitField = reg.ValueMode == ValueMode.BitField;
                    map[GetRegisterKey(reg)] = new BitFieldColInfo
                    {
                        ColumnName = GetColumnName(reg),
                        IsBitField = isBitField,
                        BitFieldNames = isBitField ? GetBitFieldNames(reg) : new List<string>()
                    };
                }
            }
            return map;
        }

        /// <summary>
        /// Unlike the key map, this keeps one entry per history-saving register in profile order,
        /// duplicates included, and is passed to the store for CSV export.
        /// </summary>
        private List<PivotColumnInfo> BuildPivotColumns(string deviceTypeId)
        {
            var columns = new List<PivotColumnInfo>();
            if (string.IsNullOrEmpty(deviceTypeId))
            {
                return columns;
            }
            DeviceProfile profile = FindProfile(deviceTypeId);
            if (profile == null || profile.Registers == null)
            {
                return columns;
            }
            foreach (RegisterDefinition reg in profile.Registers)
            {
                if (reg != null && reg.SaveHistory)
                {
                    bool isBitField = reg.ValueMode == ValueMode.BitField;
                    columns.Add(new PivotColumnInfo
                    {
                        RegisterKey = GetRegisterKey(reg),
                        ColumnName = GetColumnName(reg),
                        IsBitField = isBitField,
                        BitFieldNames = isBitField ? GetBitFieldNames(reg) : new List<string>()
                    });
                }
            }
            return columns;
        }

        /// <summary>
        /// Turns flat history rows into one row per (timestamp, slave) with a column per
        /// history-saving register. Bit-field registers are joined into one space-separated cell.
        /// </summary>
        private DataTable BuildPivotTable(List<HistoryRecordRow> rows, string deviceTypeId)
        {
            // The column list and the key map are both built from the same profile filter, so
            // every column in the key map also exists in the table.
            List<string> columnNames = GetSaveHistoryColumnNames(deviceTypeId);
            Dictionary<string, BitFieldColInfo> keyMap = BuildRegisterKeyMap(deviceTypeId);

            var table = new DataTable();
            table.Columns.Add(ColTime, typeof(string));
            table.Columns.Add(ColSlave, typeof(string));
            foreach (string name in columnNames)
            {
                table.Columns.Add(name, typeof(string));
            }

            // Rows are created on first sight of a group but added to the table only at the end,
            // in first-seen order, after bit-field cells have been assembled.
            var rowOrder = new List<string>();
            var rowsByGroup = new Dictionary<string, DataRow>();
            var bitValues = new Dictionary<string, Dictionary<string, string>>();

            foreach (HistoryRecordRow record in rows)
            {
                // Records with identical timestamp text and slave text share one row; each
                // register value then fills its own column of that row.
                string groupKey = record.TimestampText + "|" + record.SlaveAddressText;
                DataRow row;
                if (!rowsByGroup.TryGetValue(groupKey, out row))
                {
                    row = table.NewRow();
                    row[ColTime] = record.TimestampText;
                    row[ColSlave] = record.SlaveAddressText;
                    rowsByGroup[groupKey] = row;
                    rowOrder.Add(groupKey);
                }

                BitFieldColInfo info;
                // Records whose key is unknown to the profile fall back to matching a column by
                // register name; values matching neither are dropped.
                if (!string.IsNullOrEmpty(record.RegisterKey) && keyMap.TryGetValue(record.RegisterKey, out info))
                {
                    if (info.IsBitField)
                    {
                        // Bit values are gathered per row and register first, keyed by bit name,
                        // because the bits arrive as separate records and must be joined in
                        // profile order.
                        string bitKey = groupKey + "|" + record.RegisterKey;
                        Dictionary<string, string> values;
                        if (!bitValues.TryGetValue(bitKey, out values))
                        {
                            values = new Dictionary<string, string>();
                            bitValues[bitKey] = values;
                        }
                        // A repeated bit name for the same row and register keeps the last value
                        // read.
                        values[record.RegisterName ?? ""] = record.DisplayValue ?? "";
                    }
                    else if (!string.IsNullOrEmpty(info.ColumnName) && table.Columns.Contains(info.ColumnName))
                    {
                        // Value and unit are concatenated without a space, e.g. "12.5" and "V"
                        // give "12.5V"; a null value leaves the cell as an empty string.
                        row[info.ColumnName] = record.DisplayValue != null ? record.DisplayValue + record.Unit : "";
                    }
                }
                else if (!string.IsNullOrEmpty(record.RegisterName) && table.Columns.Contains(record.RegisterName))
                {
                    // The fallback cell is written the same way as a keyed cell.
                    row[record.RegisterName] = record.DisplayValue != null ? record.DisplayValue + record.Unit : "";
                }
            }

            // Second pass: each gathered bit set becomes one cell of its row.
            foreach (KeyValuePair<string, Dictionary<string, string>> entry in bitValues)
            {
                // Splitting at the last '|' recovers both parts, since the register key never
                // contains '|' while the group key always does; e.g. "T|5|03:001A" gives group
                // "T|5" and register "03:001A".
                int split = entry.Key.LastIndexOf('|');
                string groupKey = entry.Key.Substring(0, split);
                string registerKey = entry.Key.Substring(split + 1);
                BitFieldColInfo info;
                DataRow row;
                if (keyMap.TryGetValue(registerKey, out info) && rowsByGroup.TryGetValue(groupKey, out row))
                {
                    var text = new StringBuilder();
                    // Bits are written in the profile's bit order, separated by single spaces;
                    // stored bits whose names are not in the profile are left out, and missing
                    // ones are skipped without a gap.
                    foreach (string bitName in info.BitFieldNames)
                    {
                        string value;
                        if (entry.Value.TryGetValue(bitName, out value) && value != null)
                        {
                            if (text.Length > 0)
                            {
                                text.Append(" ");
                            }
                            text.Append(value);
                        }
                    }
                    if (!string.IsNullOrEmpty(info.ColumnName) && table.Columns.Contains(info.ColumnName))
                    {
                        row[info.ColumnName] = text.ToString();
                    }
                }
            }

            // Each group is added exactly once, so the page shows one row per timestamp and slave.
            foreach (string groupKey in rowOrder)
            {
                table.Rows.Add(rowsByGroup[groupKey]);
            }
            return table;
        }

        /// <summary>
        /// Any new filter or explicit query starts again from the first page.
        /// </summary>
        private void ExecuteQuery()
        {
            _currentPage = 1;
            LoadPage();
        }

        /// <summary>
        /// Clears the grid, then refreshes the page label and storage status; the message is set
        /// last so UpdateStatusBar cannot overwrite it.
        /// </summary>
        private void ShowEmptyResult(string message)
        {
            RecordsGrid.ItemsSource = null;
            UpdatePaginationUI();
            UpdateStatusBar();
            StatusText.Text = message;
        }

        /// <summary>
        /// Loads the page in _currentPage using the current filters; paging buttons change
        /// _currentPage first and then call this.
        /// </summary>
        private void LoadPage()
        {
            try
            {
                DateTime? start, end;
                byte? slave;
                string deviceTypeId;
                ReadFilters(out start, out end, out slave, out deviceTypeId);

                // With no resolvable device type or no history columns there is nothing to pivot,
                // so the store is not queried.
                if (string.IsNullOrEmpty(deviceTypeId))
                {
                    _totalGroups = 0;
                    ShowEmptyResult("Please create a device type in Type Manager first");
                    return;
                }

                List<string> columnNames = GetSaveHistoryColumnNames(deviceTypeId);
                if (columnNames.Count == 0)
                {
                    _totalGroups = 0;
                    ShowEmptyResult("Current device type has no history-saving registers selected");
                    return;
                }

                long total;
                // The store returns the rows for one page and, through total, the full count used
                // for paging.
                List<HistoryRecordRow> rows = History.GetFlatRowsByFilterPaged(start, end, slave, deviceTypeId, _currentPage, _pageSize, out total);
                _totalGroups = total;
                if (total == 0)
                {
                    ShowEmptyResult("No history records found matching the criteria");
                    return;
                }

                // Ceiling division: e.g. 250 at a page size of 100 gives (250 + 99) / 100 = 3
                // pages; the clamp below keeps the page label and buttons within 1 to that count.
                long totalPages = (total + _pageSize - 1) / _pageSize;
                if (_currentPage < 1)
                {
                    _currentPage = 1;
                }
                if (_currentPage > totalPages)
                {
                    _currentPage = (int)totalPages;
                }

                // The pivot table is rebuilt for each page from that page's flat rows alone.
                DataTable table = BuildPivotTable(rows, deviceTypeId);
                RecordsGrid.ItemsSource = table.DefaultView;
                UpdatePaginationUI();
                UpdateStatusBar();
                StatusText.Text = string.Format("{0} record groups (device type: {1}, {2} history columns)",
                    total,
                    _idToName.ContainsKey(deviceTypeId) ? _idToName[deviceTypeId] : deviceTypeId,
                    columnNames.Count);
            }
            catch (Exception ex)
            {
                // On failure the grid keeps whatever it showed before; only the status line and
                // the log report the error.
                StatusText.Text = "Query failed: " + ex.Message;
                _vm.Log("ERR", "History query failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on every page load and empty result, so the size colour, banner and popup track the
        /// database as it grows.
        /// </summary>
        private void UpdateStatusBar()
        {
            long sizeBytes = History.GetDatabaseSizeBytes();
            // Shown in binary megabytes, e.g. 1610612736 bytes gives "1536.0 MB", which is past
            // the yellow threshold.
            double sizeMb = sizeBytes / 1048576.0;
            StorageInfoText.Text = string.Format("History DB: {0:F1} MB used", sizeMb);

            Brush foreground;
            if (sizeBytes >= WarnRedBytes)
            {
                foreground = Brushes.Red;
            }
            else if (sizeBytes >= WarnOrangeBytes)
            {
                foreground = Brushes.Orange;
            }
            else if (sizeBytes >= WarnYellowBytes)
            {
                foreground = Brushes.DarkGoldenrod;
            }
            else
            {
                foreground = (Brush)FindResource("TextSecondaryBrush");
            }
            StorageInfoText.Foreground = foreground;

            // The yellow level only recolours the size text; the banner appears from the orange
            // level on, with separate colours and wording at the red level.
            if (sizeBytes >= WarnOrangeBytes)
            {
                bool danger = sizeBytes >= WarnRedBytes;
                double sizeGb = sizeBytes / 1073741824.0;
                WarningBanner.Background = danger
                    ? new SolidColorBrush(Color.FromRgb(248, 215, 218))
                    : new SolidColorBrush(Color.FromRgb(255, 229, 204));
                WarningBanner.BorderBrush = danger
                    ? new SolidColorBrush(Color.FromRgb(245, 198, 203))
                    : new SolidColorBrush(Color.FromRgb(255, 204, 153));
                WarningText.Foreground = danger ? Brushes.DarkRed : Brushes.DarkOrange;
                WarningText.Text = string.Format(danger
                    ? "History database reached {0:F1} GB; too large! Please clean up history to avoid disk space shortage."
                    : "History database reached {0:F1} GB; please clean up in time to avoid disk space shortage.",
                    sizeGb);
                WarningBanner.Visibility = Visibility.Visible;

                // Reaching red therefore pops up at most once, while the banner text is refreshed
                // on each call.
                if (danger && !_dangerPopupShown)
                {
                    _dangerPopupShown = true;
                    MessageBox.Show(this,
                        string.Format("History database reached {0:F1} GB, exceeding {1:F0} GB danger threshold.\nThe system will not auto-clean data; please manually clear history to avoid disk space shortage.", sizeGb, 5.0),
                        "Storage Danger Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);
                }
            }
            else
            {
                WarningBanner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Hides the banner only until the next UpdateStatusBar call, which shows it again if the
        /// size is still over the orange threshold.
        /// </summary>
        private void WarningDismissButton_Click(object sender, RoutedEventArgs e)
        {
            WarningBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Same ceiling division as LoadPage, e.g. 101 groups at 100 per page gives 2 pages; 0
        /// means no results.
        /// </summary>
        private int TotalPages
        {
            get
            {
                if (_totalGroups <= 0)
                {
                    return 0;
                }
                return (int)((_totalGroups + _pageSize - 1) / _pageSize);
            }
        }

        /// <summary>
        /// With zero pages the label can read "Page 1 / 0" and all four buttons are disabled;
        /// otherwise First/Prev need a page before the current one and Next/Last a page after it.
        /// </summary>
        private void UpdatePaginationUI()
        {
            int totalPages = TotalPages;
            PageInfoText.Text = string.Format("Page {0} / {1}", _currentPage, totalPages);
            bool hasPages = totalPages > 0;
            FirstPageButton.IsEnabled = hasPages && _currentPage > 1;
            PrevPageButton.IsEnabled = hasPages && _currentPage > 1;
            NextPageButton.IsEnabled = hasPages && _currentPage < totalPages;
            LastPageButton.IsEnabled = hasPages && _currentPage < totalPages;
        }

        private void FirstPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage != 1)
            {
                _currentPage = 1;
                LoadPage();
            }
        }

        private void PrevPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage > 1)
            {
                _currentPage--;
                LoadPage();
            }
        }

        private void NextPageButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage < TotalPages)
            {
                _currentPage++;
                LoadPage();
            }
        }

        private void LastPageButton_Click(object sender, RoutedEventArgs e)
        {
            int totalPages = TotalPages;
            if (totalPages > 0 && _currentPage != totalPages)
            {
                _currentPage = totalPages;
                LoadPage();
            }
        }

        /// <summary>
        /// Input below 1 or not a whole number is rejected; a number past the end is clamped, e.g.
        /// 7 with 3 pages goes to page 3.
        /// </summary>
        private void JumpButton_Click(object sender, RoutedEventArgs e)
        {
            int page;
            if (!int.TryParse((JumpPageBox.Text ?? "").Trim(), out page) || page < 1)
            {
                StatusText.Text = "Please enter a valid page number";
                return;
            }
            int totalPages = TotalPages;
            if (totalPages == 0)
            {
                StatusText.Text = "No data";
                return;
            }
            if (page > totalPages)
            {
                page = totalPages;
            }
            if (page != _currentPage)
            {
                _currentPage = page;
                LoadPage();
            }
            // The box is cleared after any accepted input, even when the page did not change.
            JumpPageBox.Text = "";
        }

        /// <summary>
        /// Reads the size from the selected item's text; a missing, non-numeric or non-positive
        /// entry falls back to 100.
        /// </summary>
        private void PageSizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int size = 100;
            var item = PageSizeCombo.SelectedItem as ComboBoxItem;
            if (item != null)
            {
                int parsed;
                if (int.TryParse(item.Content == null ? "" : item.Content.ToString(), out parsed) && parsed > 0)
                {
                    size = parsed;
                }
            }
            if (size != _pageSize)
            {
                _pageSize = size;
                _currentPage = 1;
                // Before loading, the new size is only stored, and the first query in the Loaded
                // handler uses it.
                if (IsLoaded)
                {
                    LoadPage();
                }
            }
        }

        /// <summary>
        /// Exports with the same filters as the grid but without page arguments, and with the
        /// profile's full list of history columns.
        /// </summary>
        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            DateTime? start, end;
            byte? slave;
            string deviceTypeId;
            ReadFilters(out start, out end, out slave, out deviceTypeId);
            if (string.IsNullOrEmpty(deviceTypeId))
            {
                StatusText.Text = "No device type; cannot export";
                return;
            }

            // The default file name carries the current local time, formatted year to second.
            var dialog = new SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                FileName = string.Format("history_{0:yyyyMMdd_HHmmss}.csv", DateTime.Now),
                Title = "Export History"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                List<PivotColumnInfo> columns = BuildPivotColumns(deviceTypeId);
                History.ExportCsvPivot(dialog.FileName, start, end, slave, deviceTypeId, columns);
                StatusText.Text = "Exported: " + dialog.FileName;
                _vm.Log("SYS", "History exported: " + dialog.FileName);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Export failed: " + ex.Message;
                _vm.Log("ERR", "Export history failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears all history or only the records matching the current filters, after confirmation;
        /// the view is then re-queried from page 1.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            DateTime? start, end;
            byte? slave;
            string deviceTypeId;
            ReadFilters(out start, out end, out slave, out deviceTypeId);

            // A selected device type counts as a filter, so the three-button prompt appears
            // whenever any type is chosen, which is the usual case after loading.
            bool hasFilter = start.HasValue || end.HasValue || slave.HasValue || !string.IsNullOrEmpty(deviceTypeId);
            string message = hasFilter
                ? "Filters are currently set.\nSelect Yes to clear all history;\nSelect No to clear only filtered records;\nSelect Cancel to do nothing."
                : "Are you sure you want to clear all history? This cannot be undone.";
            MessageBoxButton buttons = hasFilter ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo;
            MessageBoxResult result = MessageBox.Show(message, "Clear History", buttons, MessageBoxImage.Exclamation);
            // Without filters only Yes proceeds, and clears everything; with filters Yes clears
            // everything and No clears only the matching records.
            if (result == MessageBoxResult.Cancel || (!hasFilter && result == MessageBoxResult.No))
            {
                return;
            }

            try
            {
                if (result == MessageBoxResult.Yes)
                {
                    History.Clear();
                    StatusText.Text = "All history cleared";
                    _vm.Log("SYS", "History cleared (all)");
                }
                else
                {
                    History.Clear(start, end, slave, deviceTypeId);
                    StatusText.Text = "Filtered history cleared";
                    _vm.Log("SYS", "History cleared (by filter)");
                }
                // Profiles may have changed, so the name/id maps and the type list are rebuilt, and
                // the re-query returns to page 1.
                RebuildProfileMaps();
                RefreshDeviceTypes();
                ExecuteQuery();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Clear failed: " + ex.Message;
                _vm.Log("ERR", "Clear history failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists each non-empty profile name once, in profile order, and selects the first only
        /// when nothing is selected yet.
        /// </summary>
        private void RefreshDeviceTypes()
        {
            var names = new List<string>();
            foreach (DeviceProfile profile in _vm.Profiles)
            {
                if (!string.IsNullOrEmpty(profile.ProfileName) && !names.Contains(profile.ProfileName))
                {
                    names.Add(profile.ProfileName);
                }
            }
            DeviceTypeCombo.ItemsSource = names;
            if (names.Count > 0 && DeviceTypeCombo.SelectedIndex < 0)
            {
                DeviceTypeCombo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Per-register details used while pivoting: the target column and, for bit fields, the bit
        /// names in profile order that decide the order of values within the joined cell.
        /// </summary>
        private class BitFieldColInfo
        {
            public string ColumnName;
            public bool IsBitField;
            public List<string> BitFieldNames;
        }
    }
}
