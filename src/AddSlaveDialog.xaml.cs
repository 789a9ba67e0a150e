/*
 * Dialog that asks for a first slave address, how many consecutive addresses to add and which
 * device profile they share. The constructor fills the profile list and the default inputs. The OK
 * handler checks every input in turn, and only after all checks pass does it set StartAddress,
 * Count and SelectedProfile and set DialogResult to true. Callers should therefore read those
 * properties only after a true result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using InsulationResistanceOnlineMonitor.ViewModels;

namespace InsulationResistanceOnlineMonitor
{
    public partial class AddSlaveDialog : Window
    {
        // Result
        public byte StartAddress { get; private set; }
        public int Count { get; private set; }
        public DeviceProfile SelectedProfile { get; private set; }

        public AddSlaveDialog(IEnumerable<DeviceProfile> profiles, byte defaultStartAddress)
        {
            InitializeComponent();
            // A null profile sequence gives an empty list, which leaves nothing selected; the OK
            // handler then rejects the input with its "select a device type" warning.
            var list = profiles != null ? profiles.ToList() : new List<DeviceProfile>();
            ProfileComboBox.ItemsSource = list;
            if (list.Count > 0)
            {
                // Preselects the first profile so that a user who accepts the defaults still
                // passes the profile check.
                ProfileComboBox.SelectedIndex = 0;
            }
            // Invariant culture writes the default as plain decimal digits, which TryParseAddress
            // reads back without trouble.
            StartAddressTextBox.Text = defaultStartAddress.ToString(CultureInfo.InvariantCulture);
            CountTextBox.Text = "1";
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            byte start;
            // Checks run in this order: address, count, combined range, profile. The first failure
            // shows a warning, focuses the input at fault and returns, so the result properties
            // keep their previous values.
            if (!TryParseAddress(StartAddressTextBox.Text, out start))
            {
                MessageBox.Show(this, "Start slave address must be an integer between 1~255 (supports decimal and 0x hex).",
                    "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                StartAddressTextBox.Focus();
                StartAddressTextBox.SelectAll();
                return;
            }

            int count;
            if (!int.TryParse(CountTextBox.Text.Trim(), out count) || count < 1 || count > 255)
            {
                MessageBox.Show(this, "Count must be an integer between 1~255.",
                    "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                CountTextBox.Focus();
                CountTextBox.SelectAll();
                return;
            }

            // Keeps the last address of the block within a byte. Start 250 with count 6 ends at
            // 255 and passes; with count 7 it would end at 256 and is rejected. The sum is int
            // arithmetic, so it cannot wrap around.
            if (start + count - 1 > 255)
            {
                MessageBox.Show(this, string.Format("Start address {0} + count {1} exceeds slave address limit 255.", start, count),
                    "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                CountTextBox.Focus();
                CountTextBox.SelectAll();
                return;
            }

            var profile = ProfileComboBox.SelectedItem as DeviceProfile;
            if (profile == null)
            {
                MessageBox.Show(this, "Please select a device type first.", "Invalid Input",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                ProfileComboBox.Focus();
                return;
            }

            StartAddress = start;
            Count = count;
            SelectedProfile = profile;
            // Assigning DialogResult closes the window, and ShowDialog returns this value to the
            // caller.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private static bool TryParseAddress(string text, out byte result)
        {
            result = 0;
            // Accepts decimal, or hex after a case-insensitive 0x prefix, both parsed with
            // invariant culture, and then only 1 to 255. For example "0x1F" gives 31, "0" and
            // "256" fail, and a bare "0x" fails because its hex part is empty.
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            int v;
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(t.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return false;
            }
            else if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
            {
                return false;
            }
            if (v < 1 || v > 255) return false;
            result = (byte)v;
            return true;
        }
    }
}
