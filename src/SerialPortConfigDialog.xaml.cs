/*
 * Modal serial-port settings dialog that binds straight to the main view model and reports OK or
 * Cancel through DialogResult.
 */
using System.Windows;
using InsulationResistanceOnlineMonitor.ViewModels;

namespace InsulationResistanceOnlineMonitor
{
    public partial class SerialPortConfigDialog : Window
    {
        private readonly MainViewModel _viewModel;

        public SerialPortConfigDialog(MainViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog opened with ShowDialog and returns this value
            // to the caller.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
