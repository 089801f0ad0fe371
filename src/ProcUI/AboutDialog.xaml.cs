/*
 * Shows a window with the running assembly's version and a text summary of the current license
 * state, read from the static properties of LemonSqueezyLicense. The constructor builds the XAML,
 * fixes the window's behavior, then fills in the version and license text in that order. Any
 * failure there is logged and rethrown, so the caller never receives a half-built dialog. The
 * licensing button opens LicenseRequestDialog as a child window and rebuilds the license text once
 * it closes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ProcUI.Licensing;

namespace ProcUI {
    /// <summary>
    /// About/License dialog for ProcUI
    /// Shows licensing information and allows license activation.
    /// </summary>
    public partial class AboutDialog : Window {
        public AboutDialog() {
            try {
                Proc_Data.Log.Debug("[AboutDialog] Constructor started");
                InitializeComponent();
                Proc_Data.Log.Debug("[AboutDialog] InitializeComponent completed");
                
                // Set window properties for proper display (same pattern as LicenseRequestDialog)
                this.ResizeMode = ResizeMode.NoResize;
                this.ShowInTaskbar = false;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                
                LoadVersionInfo();
                Proc_Data.Log.Debug("[AboutDialog] LoadVersionInfo completed");
                
                LoadLicenseInfo();
                Proc_Data.Log.Debug("[AboutDialog] LoadLicenseInfo completed");
                
                Proc_Data.Log.Debug("[AboutDialog] Constructor completed successfully");
            }
            catch (Exception ex) {
                Proc_Data.Log.Error($"[AboutDialog] CRITICAL INITIALIZATION ERROR: {ex.Message}\n{ex.StackTrace}", "AboutDialog");
                // A bare throw keeps the original stack trace; the caller decides whether to show
                // the dialog at all.
                throw; // Re-throw to let the caller know about the initialization failure
            }
        }

        private void LoadVersionInfo() {
            try {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                txtVersion.Text = $"Version {version}";
            }
            catch (Exception ex) {
                // This fixed text is used only when reading the assembly version throws.
                txtVersion.Text = "Version 2.0.0.35";
                Proc_Data.Log.Error($"[AboutDialog] Error loading version: {ex.Message}", "AboutDialog");
            }
        }

        private void LoadLicenseInfo() {
            try {
                // The first line always holds StatusMessage; the branches below append exactly one
                // type or explanation block.
                string statusText = $"License Status: {LemonSqueezyLicense.StatusMessage}\n";
                
                // Licensed states are checked in order: trial first, then any expiry date
                // (subscription), otherwise perpetual. A trial with DaysUsed 3 and
                // TotalLicenseDays 14 shows "Days Used: 3 / 14".
                if (LemonSqueezyLicense.IsLicensed) {
                    if (LemonSqueezyLicense.IsTrialLicense) {
                        statusText += $"Type: Trial License\n" +
                                    $"Days Used: {LemonSqueezyLicense.DaysUsed} / {LemonSqueezyLicense.TotalLicenseDays}\n" +
                                    $"Days Remaining: {LemonSqueezyLicense.DaysRemaining}";
                    }
                    else if (LemonSqueezyLicense.ExpiresAt.HasValue) {
                        statusText += "Type: Subscription License\n" +
                                    $"Days Remaining: {LemonSqueezyLicense.DaysRemaining}";
                    }
                    else {
                        statusText += "Type: Perpetual License";
                    }

                    // The product line is added only for licensed states, and only when the name
                    // is non-empty.
                    if (!string.IsNullOrEmpty(LemonSqueezyLicense.ProductName)) {
                        statusText += $"\nProduct: {LemonSqueezyLicense.ProductName}";
                    }
                }
                else {
                    // An unlicensed state with IsExpired false is treated as one that was never
                    // activated.
                    if (LemonSqueezyLicense.IsExpired) {
                        if (LemonSqueezyLicense.IsTrialLicense) {
                            statusText += $"Your trial has expired after {LemonSqueezyLicense.DaysUsed} / {LemonSqueezyLicense.TotalLicenseDays} days.";
                        }
                        else {
                            statusText += "Your license has expired.\n" +
                                        "Please renew your subscription or purchase a new license to continue.";
                        }
                    }
                    else {
                        statusText += "Please activate a license to use ProcUI.";
                    }
                }

                txtLicenseInfo.Text = statusText;
                Proc_Data.Log.Debug("[AboutDialog] License info loaded", "betwnmngr");
            }
            catch (Exception ex) {
                // On any failure the whole summary is replaced, so no partial text is left in the
                // box.
                txtLicenseInfo.Text = "License Status: Error loading license information\nError: " + ex.Message;
                Proc_Data.Log.Error($"[AboutDialog] Error loading license info: {ex.Message}", "betwnmngr");
            }
        }

        private void BtnLicensing_Click(object sender, RoutedEventArgs e) {
            try {
                var licenseDialog = new LicenseRequestDialog();
                // Setting Owner ties the child window to this dialog.
                licenseDialog.Owner = this;
                // ShowDialog blocks until the child closes, so the refresh that follows sees any
                // activation made there. It runs whether or not an activation happened.
                licenseDialog.ShowDialog();

                // Refresh license info after dialog closes
                LoadLicenseInfo();
            }
            catch (Exception ex) {
                Proc_Data.Log.Error($"[AboutDialog] Error opening license dialog: {ex.Message}", "betwnmngr");
                MessageBox.Show("Error opening license dialog: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        private void BtnClose_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }
    }
}
