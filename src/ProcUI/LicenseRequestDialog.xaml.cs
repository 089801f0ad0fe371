/*
 * Shows this machine's hardware ID and a text summary of the current license state, and lets the
 * user start activation or open the purchase page. The constructor fills in the ID once and then
 * builds the status text from static properties of LemonSqueezyLicense. Activation runs
 * ActivationDialog modally. On success it rebuilds the status, reports success and closes this
 * window with DialogResult true. Each handler catches exceptions and logs or shows the message
 * rather than letting them escape.
 */
using System;

using System.Windows;

using Proc_Data;

using ProcUI.Licensing;



namespace ProcUI

{

	public partial class LicenseRequestDialog: Window

	{

		/// <summary>
		/// InitializeComponent has to run first so that txtMachineId and txtLicenseStatus exist
		/// before the two helpers write to them.
		/// </summary>
		public LicenseRequestDialog()

		{

			InitializeComponent();

			InitializeDialog();

			UpdateLicenseStatus();

		}



		private void InitializeDialog()

		{

			try

			{

				// Get Hardware ID

				String machineId = LemonSqueezyLicense.GenerateHardwareId();

				txtMachineId.Text = machineId;

				

				Log.Debug(message: "LicenseRequestDialog: Machine ID: " + machineId, source: "licensing");

			}

			catch (Exception ex)

			{

				// On failure the ID box shows the exception text, so the user still has something
				// to report.
				txtMachineId.Text = "Error: " + ex.Message;

				Log.Error(message: "LicenseRequestDialog: Exception getting machine ID: " + ex.Message, source: "licensing");

			}

		}



		private void UpdateLicenseStatus()

		{

			try

			{

				// Display detailed status

				String statusText = "Status: " + LemonSqueezyLicense.StatusMessage + "\n";



				// The branches are checked in order: licensed, then expired, then neither. Inside
				// the licensed branch, trial is tested before ExpiresAt, so a trial with an expiry
				// date is still reported as a trial, and a license with no expiry date counts as
				// lifetime.
				if (LemonSqueezyLicense.IsLicensed)

				{

					if (LemonSqueezyLicense.IsTrialLicense)

					{

						statusText += "Trial Account\n";

						statusText += "Days Used: " + LemonSqueezyLicense.DaysUsed + " of " + LemonSqueezyLicense.TotalLicenseDays + "\n";

						// A warning follows when DaysRemaining is 3 or less; for example, 3 adds
						// it and 4 does not.
						statusText += "Days Remaining: " + LemonSqueezyLicense.DaysRemaining + "\n";

						// Add warning if running low on trial period

						if (LemonSqueezyLicense.DaysRemaining <= 3)

						{

							statusText += "\n⚠️ WARNING: Your trial expires soon! Please activate a license to continue using FENLELIO FIELD NETWORKS.";

						}

					}

					else if (LemonSqueezyLicense.ExpiresAt.HasValue)

					{

						statusText += "Subscription License\n";

						statusText += "Days Remaining: " + LemonSqueezyLicense.DaysRemaining + "\n";

					}

					else

					{

						statusText += "Expires: Never (Lifetime License)\n";

					}



					// The product line appears only for licensed states, and only when ProductName
					// is non-empty.
					if (!String.IsNullOrEmpty(value: LemonSqueezyLicense.ProductName))

					{

						statusText += "Product: " + LemonSqueezyLicense.ProductName + "\n";

					}

				}

				else if (LemonSqueezyLicense.IsExpired)

				{

					if (LemonSqueezyLicense.IsTrialLicense)

					{

						statusText += "\n❌ Your trial has expired.\n";

						statusText += "Days Used: " + LemonSqueezyLicense.DaysUsed + " of " + LemonSqueezyLicense.TotalLicenseDays + "\n";

					}

					else

					{

						statusText += "\n❌ Your license has expired.\n";

					}



					statusText += "\nTo continue using FENLELIO FIELD NETWORKS, please activate a valid license.";

				}

				else

				{

					statusText += "\n❌ No valid license activated.\n";

					statusText += "\nFENLELIO FIELD NETWORKS requires a valid license to activate.";

					statusText += "\nIf you have a license key, please click 'Activate License'.";

				}



				txtLicenseStatus.Text = statusText;

				Log.Debug(message: "LicenseRequestDialog: License status updated", source: "licensing");

			}

			catch (Exception ex)

			{

				txtLicenseStatus.Text = "Error checking license: " + ex.Message;

				Log.Error(message: "LicenseRequestDialog: Exception updating status: " + ex.Message, source: "licensing");

			}

		}



		private void BtnActivate_Click(Object sender, RoutedEventArgs e)

		{

			try

			{

				ActivationDialog dlgActivation = new ActivationDialog();

				dlgActivation.Owner = this;

				// ShowDialog blocks until the activation window closes; setting Owner ties that
				// window to this one.
				Boolean? result = dlgActivation.ShowDialog();



				// Both a true result and ActivationSucceeded are required. Cancelling or a failed
				// attempt leaves this dialog open with its status unchanged.
				if (result == true && dlgActivation.ActivationSucceeded)

				{

					// Re-check license status

					UpdateLicenseStatus();



					MessageBox.Show(

					                messageBoxText: "License activated successfully!",

					                caption: "Success",

					                button: MessageBoxButton.OK,

					                icon: MessageBoxImage.Information);



					// DialogResult true tells whoever opened this dialog with ShowDialog that
					// activation succeeded.
					DialogResult = true;

					this.Close();

				}

			}

			catch (Exception ex)

			{

				Log.Error(message: "LicenseRequestDialog: Exception during activation: " + ex.Message, source: "licensing");

				MessageBox.Show(

				                messageBoxText: "Error: " + ex.Message,

				                caption: "Error",

				                button: MessageBoxButton.OK,

				                icon: MessageBoxImage.Error);

			}

		}



		private void BtnPurchase_Click(Object sender, RoutedEventArgs e)

		{

			try

			{

				// UseShellExecute true lets the system open the address with its default handler
				// instead of treating it as an executable.
				System.Diagnostics.Process.Start(startInfo: new System.Diagnostics.ProcessStartInfo

				{

					FileName = "https://store.example/checkout/buy/YOUR_PRODUCT_ID",

					UseShellExecute = true

				});

				Log.Info(message: "LicenseRequestDialog: Opened purchase page", source: "licensing");

			}

			catch (Exception ex)

			{

				Log.Error(message: "LicenseRequestDialog: Exception opening purchase page: " + ex.Message, source: "licensing");

				// The fallback shows the same address so the user can open it by hand.
				MessageBox.Show(

				                messageBoxText: "Please visit:\nhttps://store.example/checkout/buy/YOUR_PRODUCT_ID",

				                caption: "Purchase FENLELIO FIELD NETWORKS",

				                button: MessageBoxButton.OK,

				                icon: MessageBoxImage.Warning);

			}

		}



		/// <summary>
		/// Closing here leaves DialogResult unset, so ShowDialog returns false to the caller.
		/// </summary>
		private void BtnClose_Click(Object sender, RoutedEventArgs e) => Close();

	}
}
