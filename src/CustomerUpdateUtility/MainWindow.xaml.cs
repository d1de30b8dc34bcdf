/*
 * Drives a one-button device update over AtlasSerial. The click runs PutIntoBootloaderMode on a
 * worker task, and the serial object then reports back through events. ReadyToProgram starts
 * UpdateDevice on another task, while the other events only update the window. Every UI change
 * goes through OnDispatcher because these handlers can run off the UI thread. The button comes
 * back on Disconnected or when bootloader entry throws, and closing the window disconnects.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace CustomerUpdateUtility
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private AtlasSerial atlasSerial;

        public MainWindow()
        {
            InitializeComponent();

            atlasSerial = new AtlasSerial();
            atlasSerial.Connected += (sender, e) => ShowStatus("Connected on " + atlasSerial.PortName);
            atlasSerial.Disconnected += (sender, e) => OnDispatcher(() =>
            {
                StatusText.Text = "Disconnected";
                UpdateButton.IsEnabled = true;
            });
            atlasSerial.ReadyToProgram += AtlasSerial_ReadyToProgram;
            atlasSerial.WriteProgress += (sender, e) => OnDispatcher(() =>
            {
                // Maximum is set before Value so the bar does not clamp the new count to an older,
                // smaller maximum.
                WriteProgressBar.Maximum = e.BytesTotal;
                WriteProgressBar.Value = e.BytesWritten;
            });
            atlasSerial.WriteSuccess += (sender, e) => ShowStatus("Update succeeded");
            atlasSerial.WriteFailure += (sender, e) => ShowStatus(atlasSerial.LastError);
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Stays disabled until Disconnected or a failed bootloader entry, so a click cannot
            // start another attempt while this one waits on the device.
            UpdateButton.IsEnabled = false;
            StatusText.Text = "Waiting for the device...";
            Task.Run(() =>
            {
                try
                {
                    atlasSerial.PutIntoBootloaderMode();
                }
                catch (Exception ex)
                {
                    OnDispatcher(() =>
                    {
                        StatusText.Text = ex.Message;
                        UpdateButton.IsEnabled = true;
                    });
                }
            });
        }

        private void AtlasSerial_ReadyToProgram(object sender, EventArgs e)
        {
            // Raised on the serial port's thread, which must stay free to read the write result
            Task.Run(() =>
            {
                ShowDevice();
                if (!atlasSerial.UpdateDevice())
                    ShowStatus(atlasSerial.LastError);
                // Shown again because UpdateDevice sets TargetFirmwareVersion, which adds the
                // Update to line.
                ShowDevice();
            });
        }

        private void ShowDevice()
        {
            Alti2Device device = atlasSerial.connectedDevice;
            string text = device.DeviceName + " " + device.SerialNumber + "\nSoftware " + device.SoftwareVersion;
            if (atlasSerial.TargetFirmwareVersion != null)
                text += "\nUpdate to " + atlasSerial.TargetFirmwareVersion;
            OnDispatcher(() => DeviceText.Text = text);
        }

        private void ShowStatus(string text)
        {
            OnDispatcher(() => StatusText.Text = text);
        }

        private void OnDispatcher(Action action)
        {
            // BeginInvoke queues the action and returns at once, so the calling serial or worker
            // thread does not wait on the UI.
            Dispatcher.BeginInvoke(action);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            atlasSerial.Disconnect();
        }
    }
}
