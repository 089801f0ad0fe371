using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ProcUI.Licensing;

namespace ProcUI {
    /// <summary>
    /// Activation dialog for LemonSqueezy licenses.
    /// Allows users to enter and activate their license key.
    /// </summary>
    public partial class ActivationDialog : Window {
        /// <summary>
        /// Gets whether the activation was successful
        /// </summary>
        public bool ActivationSucceeded { get; private set; } = false;

        public ActivationDialog() {
            InitializeComponent();
            LoadHardwareId();
        }

        /// <summary>
        /// Load and display the hardware ID
        /// </summary>
        private void LoadHardwareId() {
            try {
                var hardwareId = LemonSqueezyLicense.GenerateHardwareId();
                txtHardwareId.Text = hardwareId;
            }
            catch (Exception ex) {
                ShowStatus($"[ERROR] ActivationDialog: Error generating Hardware ID: {ex.Message}", isError: true);
                txtHardwareId.Text = "Unable to generate Hardware ID";
            }
        }

        /// <summary>
        /// Handle activate button click
        /// </summary>
        private void BtnActivate_Click(object sender, RoutedEventArgs e) {
            // Validate input
            string licenseKey = txtLicenseKey.Text.Trim();
            if (string.IsNullOrEmpty(licenseKey)) {
                ShowStatus("*LICENSE KEY REQUIRED.", isError: true);
                txtLicenseKey.Focus();
                return;
            }

            // Keys shorter than 30 characters are rejected before any network call. This also
            // keeps the later Substring(0, 8) from throwing.
            if (licenseKey.Length < 30) {
                ShowStatus("*LICENSE KEY APPEARS INCOMPLETE.", isError: true);
                txtLicenseKey.Focus();
                return;
            }

            // Disable button during activation
            btnActivate.IsEnabled = false;
            btnActivate.Content = "Activating...";
            ShowStatus("Connecting to server...", isError: false);

            try {
                // Get optional email
                string email = txtEmail.Text.Trim();
                // An empty e-mail is passed as null so ActivateLicense receives "none given"
                // rather than an empty string.
                if (string.IsNullOrEmpty(email)) {
                    email = null;
                }

                // Show debug info before calling ActivateLicense
                System.Windows.MessageBox.Show($"[DEBUG] ActivationDialog: About to call ActivateLicense with Key: {licenseKey.Substring(0, 8)}...");

                // Attempt activation
                bool result = LemonSqueezyLicense.ActivateLicense(licenseKey, email);

                // Show the actual result
                System.Windows.MessageBox.Show($"[DEBUG] ActivationDialog:  ActivateLicense returned: {result}  StatusMessage: {LemonSqueezyLicense.StatusMessage}");

                // ActivationSucceeded is set straight away, while DialogResult is set only when
                // the timer fires 1.5 s later, so the success message stays visible before the
                // dialog closes.
                if (result) {
                    ShowStatus($"License activated successfully!\n\nProceeding with authentication...", isError: false);
                    ActivationSucceeded = true;

                    // Close after brief delay to show success message
                    System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
                    timer.Interval = TimeSpan.FromSeconds(1.5);
                    // The timer is stopped first so the tick runs only once; setting DialogResult
                    // on a modal window also ends ShowDialog.
                    timer.Tick += (s, args) => {
                        timer.Stop();
                        this.DialogResult = true;
                        this.Close();
                    };
                    timer.Start();
                }
                else {
                    ShowStatus($"Activation failed.\n\n{LemonSqueezyLicense.StatusMessage}", isError: true);
                    btnActivate.IsEnabled = true;
                    btnActivate.Content = "Activate License";
                }
            }
            catch (Exception ex) {
                ShowStatus($"ERROR during activation: {ex.Message}", isError: true);
                btnActivate.IsEnabled = true;
                btnActivate.Content = "Activate License";
            }
        }

        /// <summary>
        /// Handle cancel button click
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) {
            // Cancel clears the flag and returns false from ShowDialog.
            ActivationSucceeded = false;
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Show status message in the status box
        /// </summary>
        /// <param name="message">Message to display</param>
        /// <param name="isError">True for error styling, false for success</param>
        private void ShowStatus(string message, bool isError) {
            txtStatus.Text = message;
            statusBorder.Visibility = Visibility.Visible;

            if (isError) {
                // Red/error styling
                statusBorder.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xF0, 0xF0));
                statusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x64, 0x64));
            }
            else {
                // Green/success styling
                statusBorder.Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xFF, 0xF0));
                statusBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0x64, 0xC8, 0x64));
            }
        }
    }
}
