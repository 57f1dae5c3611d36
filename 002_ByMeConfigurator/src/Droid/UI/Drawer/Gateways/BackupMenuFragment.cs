/*
 * Manages a gateway's configuration backup: it copies the backup from the device into local
 * storage, exports that file to a document the user picks, deletes it, uploads it to the cloud and
 * downloads cloud copies back. When the view is bound, it connects to the gateway, refreshes the
 * local and cloud status labels, and enables buttons based on the result. Actions that need
 * confirmation or a file location start another activity with a request code; the answer comes
 * back through OnActivityResult, which sends it to the matching worker method. Each backup,
 * cloud-upload and cloud-download action checks and disables its own button under a shared lock,
 * so repeated taps are ignored until the button is enabled again. Every local operation reads the
 * first filename in the gateway's backup folder, and saving empties that folder first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AndroidX.Core.Content;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.UI.Common;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model.Events;

using Button = Android.Widget.Button;

namespace ByMeConfigurator.Droid.UI.Drawer.Gateways
{
	/// <summary>
	/// Backup screen for a single gateway; the gateway is identified by the device UID passed to
	/// NewInstance.
	/// </summary>
	public class BackupMenuFragment : BasePersistentGatewayConnectFragment
	{
		Button backupButton;
		Button backupToCloudButton;
		Button backupFromCloudButton;
		Button backupToFileButton;
		Button deleteBackupButton;
		Button closeOverlayButton;
		LinearLayout progressView;
		LinearLayout debugLL;
		FrameLayout errorOverlay;
		TextView errorMessageTV;
		TextView localBackupInfoTV;
		TextView cloudBackupInfoTV;

		/// <summary>
		/// These request codes tell OnActivityResult which started activity is returning; they only
		/// need to be distinct from each other.
		/// </summary>
		const int Request_Code_Confirm_Get_Backup = 24;
		const int Request_Code_Output_File_Chooser = 2424;
		const int Request_Code_Confirm_Delete_Backup = 244;

		/// <summary>
		/// Makes the "is the button enabled, then disable it" check atomic, so a second tap during
		/// a pending operation returns early instead of starting a duplicate.
		/// </summary>
		private object padlock = new object();

		/// <summary>
		/// Counts down taps on debugLL: eight taps take it from 8 to 0, the ninth tap opens the
		/// debug fragment, and the count resets to 8.
		/// </summary>
		private int numberOfTapsLeftToShowDebugMenu = 8;

		/// <summary>
		/// Stores the UID in the Arguments bundle under ArgumentDeviceUID; DebugLL_Click later
		/// reads it back from there for the debug fragment.
		/// </summary>
		public static BackupMenuFragment NewInstance(string deviceUID)
		{
			var f = new BackupMenuFragment();
			var b = new Bundle();
			b.PutString(ArgumentDeviceUID, deviceUID);
			f.Arguments = b;
			return f;
		}

		protected override int GetLayoutResourceId()
		{
			return Resource.Layout.FragmentGatewayBackupMenu;
		}

		protected override string GetTitle()
		{
			return Activity.GetString(Resource.String.gateway_backup_menu_title);
		}

		protected override BaseByMeGateway RetrieveDevice(string deviceUID)
		{
			// Looks the gateway up in the application-wide repository, scoped to the currently
			// authenticated user.
			ByMeApplication app = (ByMeApplication)Context.ApplicationContext;
			return app.GatewayRepository.GetGateway(AuthenticationManager.User, deviceUID);
		}

		/// <summary>
		/// Subscribes the same seven handlers that DetachEventHandlers removes; keep the two lists
		/// matched so no handler is subscribed twice.
		/// </summary>
		protected override void AttachEventHandlers()
		{
			backupButton.Click += BackupButton_Click;
			backupToFileButton.Click += BackupToFileButton_Click;
			deleteBackupButton.Click += DeleteBackupButton_Click;
			backupToCloudButton.Click += BackupToCloudButton_Click;
			backupFromCloudButton.Click += BackupFromCloudButton_Click;
			closeOverlayButton.Click += CloseOverlayButton_Click;
			debugLL.Click += DebugLL_Click;
		}

		protected override void DetachEventHandlers()
		{
			backupButton.Click -= BackupButton_Click;
			backupToFileButton.Click -= BackupToFileButton_Click;
			deleteBackupButton.Click -= DeleteBackupButton_Click;
			backupToCloudButton.Click -= BackupToCloudButton_Click;
			backupFromCloudButton.Click -= BackupFromCloudButton_Click;
			closeOverlayButton.Click -= CloseOverlayButton_Click;
			debugLL.Click -= DebugLL_Click;
		}

		protected override void BindSubviews(View view)
		{
			base.BindSubviews(view);

			progressView = view.FindViewById<LinearLayout>(Resource.Id.progresView);
			errorOverlay = view.FindViewById<FrameLayout>(Resource.Id.errorOverlay);
			debugLL = view.FindViewById<LinearLayout>(Resource.Id.debugLL);
			backupButton = view.FindViewById<Button>(Resource.Id.backupButton);
			backupToCloudButton = view.FindViewById<Button>(Resource.Id.saveBackupOnCloudButton);
			backupFromCloudButton = view.FindViewById<Button>(Resource.Id.downloadBackupFromCloudButton);
			backupToFileButton = view.FindViewById<Button>(Resource.Id.exportBackupToFile);
			deleteBackupButton = view.FindViewById<Button>(Resource.Id.deleteBackupButton);
			closeOverlayButton = view.FindViewById<Button>(Resource.Id.closeOverlayButton);
			errorMessageTV = view.FindViewById<TextView>(Resource.Id.errorMessageTV);
			localBackupInfoTV = view.FindViewById<TextView>(Resource.Id.localBackupInfoTV);
			cloudBackupInfoTV = view.FindViewById<TextView>(Resource.Id.cloudBackupInfoTV);

			// Both cloud buttons start disabled in offline mode; UpdateLocalBackupUIStatus later
			// also requires a local file before it enables the upload button.
			backupToCloudButton.Enabled = !VCloudDataService.Instance.OfflineMode;
			backupFromCloudButton.Enabled = !VCloudDataService.Instance.OfflineMode;

			// ConnectAsync yields a tuple: Item1 is the success flag and Item2 is the response
			// carrying ErrorCode. The continuation runs on the UI synchronization context because
			// it changes views directly.
			ConnectAsync()
				.ContinueWith(async r =>
				{
					await UpdateLocalBackupUIStatus();
					await UpdateCloudBackupUIStatus();

					if (r.Result.Item1)
					{
						backupButton.Enabled = true;
					}
					else
					{
						backupButton.Enabled = false;
						// A permission-denied code gets its own message; any other failure,
						// including a null response, gets the generic connection error. The
						// overlay is shown in both cases.
						if (r.Result.Item2 != null && r.Result.Item2.ErrorCode == BaseIpConnectorResponse.ReturnCodeErrorPermissionDenied)
						{
							errorMessageTV.Text = Activity.GetString(Resource.String.gateway_connection_error_user_not_registered);
						}
						else
						{
							errorMessageTV.Text = Activity.GetString(Resource.String.gateway_connection_error);
						}
						errorOverlay.Visibility = ViewStates.Visible;
					}

					// Hides the spinner only after both status refreshes have been awaited.
					progressView.Visibility = ViewStates.Invisible;
				}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		public override async void OnActivityResult(int requestCode, int resultCode, Intent data)
		{
			// The base is called first, and then the request code selects the action; the spinner
			// is shown for all of them and hidden in finally, even if the action throws.
			base.OnActivityResult(requestCode, resultCode, data);

			try
			{
				progressView.Visibility = ViewStates.Visible;

				if (requestCode == Request_Code_Confirm_Get_Backup)
				{
					if (resultCode == (int)Android.App.Result.Ok)
					{
						await SaveBackupFromDevice();
					}

					// BackupButton_Click disabled the button before opening the confirmation, so
					// it is re-enabled here whether the user confirmed or cancelled.
					backupButton.Enabled = true;
				}
				else if (requestCode == Request_Code_Output_File_Chooser && resultCode == (int)Android.App.Result.Ok)
				{
					// data.Data is the URI of the document the user created in the picker opened
					// by ChooseOutputFileIntent.
					await ExportFile(data.Data);
				}
				else if (requestCode == Request_Code_Confirm_Delete_Backup && resultCode == (int)Android.App.Result.Ok)
				{
					await DeleteBackupFile();
				}
			}
			catch (Exception e)
			{
				var message = LogException("Backup Download Exception", e);
				ShowMessageActivity(GetString(Resource.String.error_alert_title).ToUpperInvariant(), message);
			}
			finally
			{
				progressView.Visibility = ViewStates.Invisible;
			}
		}

		/// <summary>
		/// Any file in the gateway's backup path counts as an available local backup. View changes
		/// are posted to the views' queues, so this method can be awaited from non-UI continuations
		/// such as the one in BindSubviews.
		/// </summary>
		async Task UpdateLocalBackupUIStatus()
		{
			var path = GatewayBackup.GetPath(Device);
			IEnumerable<string> localBackupFilenames = await FileRepository.Instance.GetFilenamesAsync(path);
			var localBackupAvailable = localBackupFilenames != null && localBackupFilenames.Any();

			deleteBackupButton.Post(() =>
			{
				deleteBackupButton.Enabled = localBackupAvailable;
				backupToFileButton.Enabled = localBackupAvailable;
				backupToCloudButton.Enabled = localBackupAvailable && !VCloudDataService.Instance.OfflineMode;
				deleteBackupButton.Enabled = localBackupAvailable;
			});

			localBackupInfoTV.Post(async () =>
			{
				if (localBackupAvailable)
				{
					// The label uses the first filename returned; it is parsed into GatewayBackup
					// to get its creation date and author text.
					GatewayBackup gb = new GatewayBackup(localBackupFilenames.First());
					localBackupInfoTV.Text = GetString(Resource.String.helper_last_backup_date_time).ToUpperInvariant() + " " + gb.CreationDateAndTimeString(GetString(Resource.String.common_by).ToUpperInvariant());
				}
				else //old (removable) backups cycle over all gateway folders and shows the newest one. This to retain backwards compatiblity with already existing backups.
				{
					// The fallback runs only when the gateway has no DeviceIndex. It scans
					// PlantUID/DeviceModelName recursively, skips empty names, and shows the first
					// entry after sorting by GatewayBackup's own ordering.
					if (string.IsNullOrWhiteSpace(((ByMeGateway)Device).DeviceInfo.AdditionalInfo.Specific.DeviceIndex))
					{
						List<string> deviceFilenames = await ByMeConfigurator.Common.FileRepository.GetFilenamesRecursively(Path.Combine(Device.PlantUID, Device.DeviceModelName));

						List<GatewayBackup> deviceBackups = new List<GatewayBackup>();

						foreach (var deviceFilename in deviceFilenames)
						{
							if (!string.IsNullOrEmpty(deviceFilename))
							{
								deviceBackups.Add(new GatewayBackup(deviceFilename));
							}
						}

						deviceBackups.Sort();
						// Overwrites the flag so the checks below reflect what the recursive scan
						// found.
						localBackupAvailable = deviceBackups.Any();
						if (localBackupAvailable)
						{
							GatewayBackup gb = deviceBackups.First();
							localBackupInfoTV.Text = GetString(Resource.String.helper_last_backup_date_time).ToUpperInvariant() + " " + gb.CreationDateAndTimeString(GetString(Resource.String.common_by).ToUpperInvariant());
						}
					}
				}

				// Covers three cases: no local file, a fallback scan that found nothing, and a
				// gateway that has a DeviceIndex but no file in its path.
				if (!localBackupAvailable)
				{
					localBackupInfoTV.Text = GetString(Resource.String.help_no_backup_found).ToUpperInvariant();
				}

				// The accent color marks that a backup exists; the deactivated color marks that
				// none was found.
				localBackupInfoTV.SetTextColor(localBackupAvailable ? new Color(ContextCompat.GetColor(Activity,Resource.Color.accent)) : new Color(ContextCompat.GetColor(Activity, Resource.Color.deactivated)));
			});

			// Recursive debug print. Mainly for debugging purpose.
			printDeviceBackupFilesAndFoldersRecursively(Device.DeviceUID);
		}

		/// <summary>
		/// Works in two steps: it gets the custom IDs stored for this plant and model, then
		/// requests the header for each ID in parallel, and builds a GatewayBackup from every
		/// non-blank filename that comes back.
		/// </summary>
		async Task UpdateCloudBackupUIStatus()
		{
			progressView.Visibility = ViewStates.Visible;

			try
			{
				var cloudBackupAvailable = false;

				// We get first all the IDs that we have available
				var ids = await VCloudDataService.Instance.GetCustomIds(Device.PlantUID, Device.DeviceModelName);

				// And then head the backups with these IDs
				if (ids.Count() > 0)
				{
					var backups = new List<GatewayBackup>();

					// The async lambda in Select starts every header request at once; WhenAll
					// waits for all of them, and any failure goes to the catch below.
					var heading = ids.Select(async id =>
					{
						var fileName = await VCloudDataService.Instance.HeadBackup(Device.PlantUID, Device.DeviceModelName, id);

						if (!string.IsNullOrWhiteSpace(fileName))
						{
							backups.Add(new GatewayBackup(fileName));
						}
					});
					await Task.WhenAll(heading);

					cloudBackupAvailable = backups != null && backups.Any();

					if (cloudBackupAvailable)
					{
						GatewayBackup backup = null;
						backups.Sort();

						// With a known DeviceIndex, only a backup whose DeviceIndex matches
						// ignoring case is shown; for example, device "AB12" matches a backup with
						// "ab12". With no DeviceIndex, the first backup after sorting is shown.
						if (!string.IsNullOrWhiteSpace(((ByMeGateway)Device).DeviceInfo.AdditionalInfo.Specific.DeviceIndex))
						{
							var deviceIndex = ((ByMeGateway)Device).DeviceInfo.AdditionalInfo.Specific.DeviceIndex.ToLowerInvariant();
							backup = backups.Find(b => b.DeviceIndex.ToLowerInvariant() == deviceIndex);
						}
						else
						{
							backup = backups.First();
						}

						if (backup != null)
						{
							cloudBackupInfoTV.Text = GetString(Resource.String.helper_last_backup_date_time).ToUpperInvariant() + " " + backup.CreationDateAndTimeString(GetString(Resource.String.common_by).ToUpperInvariant());
						}
						else
						{
							// Cloud backups exist but none match this device, so the label falls
							// through to "no backup found".
							cloudBackupAvailable = false;
						}
					}
				}

				if (!cloudBackupAvailable)
				{
					cloudBackupInfoTV.Text = GetString(Resource.String.help_no_backup_found).ToUpperInvariant();
				}

				cloudBackupInfoTV.SetTextColor(cloudBackupAvailable ? new Color(ContextCompat.GetColor(Activity, Resource.Color.accent)) : new Color(ContextCompat.GetColor(Activity, Resource.Color.deactivated)));
			}
			catch (Exception e)
			{
				LogException("Exception trying to head backup: ", e);
				// The default message reports no internet; a DataServiceException that should be
				// treated as a failure, or an OfflineModeException, shows the web-service failure
				// text instead.
				var message = GetString(Resource.String.error_no_internet);
				if (e is DataServiceException)
				{
					DataServiceException ex = e as DataServiceException;
					if (ex.ShouldBeTreatedAsFailure() || ex is OfflineModeException)
					{
						message = GetString(Resource.String.error_webservice_failure);
					}
				}
				cloudBackupInfoTV.Text = message.ToUpperInvariant();
				cloudBackupInfoTV.SetTextColor(new Color(ContextCompat.GetColor(Activity, Resource.Color.deactivated)));
			}
			finally
			{
				// This sets Gone, whereas the other paths set Invisible; either way the spinner is
				// hidden.
				progressView.Visibility = ViewStates.Gone;
			}
		}

		void BackupButton_Click(object sender, EventArgs e)
		{
			// Without a DeviceIndex, only an informational alert is shown, and the button state is
			// left unchanged.
			if (string.IsNullOrWhiteSpace(((ByMeGateway)Device).DeviceInfo.AdditionalInfo.Specific.DeviceIndex))
			{
				ByMeAlertDialog dialog = new ByMeAlertDialog(Activity, false);
				dialog.SetMessage(GetString(Resource.String.gateway_backup_not_available));
				dialog.SetNeutralButton(GetString(Resource.String.common_ok), (s, a) => { });
				dialog.Show();
			}
			else
			{
				lock (padlock)
				{
					if (!backupButton.Enabled)
					{
						return;
					}

					backupButton.Enabled = false;
				}

				// show confirmation message
				var i = new Intent(Activity, typeof(ByMeConfigurator.Droid.UI.Drawer.Other.ConfirmActivity));
				i.PutExtra(ByMeConfigurator.Droid.UI.Drawer.Other.ConfirmActivity.ExtraTitle, Activity.GetString(Resource.String.backup_request_dialog_title));
				i.PutExtra(ByMeConfigurator.Droid.UI.Drawer.Other.ConfirmActivity.ExtraText, Activity.GetString(Resource.String.backup_request_dialog_text));
				// The backup itself is fetched only after OnActivityResult receives Ok for this
				// request code.
				StartActivityForResult(i, Request_Code_Confirm_Get_Backup);
			}
		}

		private async Task SaveBackupFromDevice()
		{
			try
			{
				// Gets the gateway again from the repository to obtain its DeviceModelName for the
				// request.
				var gateway = RetrieveDevice(Device.DeviceUID);

				(string fileName, byte[] backup) = await GatewayDataService.Instance(ByMeApplication.GetInstance(Activity))
															.GetBackup(gateway.DeviceModelName, RootApiAddress, AuthToken);

				// A null or empty payload is reported as "no data", and the existing local backup
				// is kept.
				if (backup == null || backup.Length == 0)
				{
					ShowMessageActivity(GetString(Resource.String.error_alert_title).ToUpperInvariant(), Activity.GetString(Resource.String.error_generic_no_data));
				}
				else
				{
					// Empties the backup folder before saving, so the folder holds only the new
					// file; the export, delete and upload paths all read the first filename in it.
					await FileRepository.Instance.DeleteFilesAsync(GatewayBackup.GetPath(Device));
					await FileRepository.Instance.SaveAsync(GatewayBackup.GetPath(Device), fileName, backup, false);

					await UpdateLocalBackupUIStatus();
				}
			}
			catch (Exception e)
			{
				var message = LogException("Backup Download Exception", e);

				ShowMessageActivity(GetString(Resource.String.error_alert_title).ToUpperInvariant(), message);
			}
			finally
			{
				// Posted to the button's queue so the re-enable happens on the UI thread; this
				// runs on success, on error, and on empty data alike.
				backupButton.Post(() =>
				{
					backupButton.Enabled = true;
				});
			}
		}

		private void BackupToFileButton_Click(object sender, EventArgs e)
		{
			ExportBackupToFile();
		}

		/// <summary>
		/// Looks up the first local backup filename and proposes it as the export name; if no file
		/// exists, nothing happens.
		/// </summary>
		private async void ExportBackupToFile()
		{
			IEnumerable<string> filenames = await FileRepository.Instance.GetFilenamesAsync(GatewayBackup.GetPath(Device));
			string filename = filenames.FirstOrDefault();

			if (filename != null)
			{
				ChooseOutputFileIntent(filename);
			}
		}

		private void ChooseOutputFileIntent(string defaultFilename)
		{
			// ACTION_CREATE_DOCUMENT asks the user where to create a new gzip document. The extras
			// ask the picker to show advanced options and file sizes, and a chooser wraps the
			// intent.
			Intent i = new Intent(Intent.ActionCreateDocument);
			i.PutExtra("android.content.extra.SHOW_ADVANCED", true);
			i.PutExtra("android.content.extra.FANCY", true);
			i.PutExtra("android.content.extra.SHOW_FILESIZE", true);
			i.PutExtra(Intent.ExtraTitle, defaultFilename);
			i.SetType("application/gzip");
			i.AddCategory(Intent.CategoryOpenable);

			try
			{
				StartActivityForResult(Intent.CreateChooser(i, Activity.GetString(Resource.String.send_with)), Request_Code_Output_File_Chooser);
			}
			catch (Exception ex)
			{
				// If the picker cannot be started, the failure is only logged and the user sees no
				// message.
				PCLLogger.Error("Error trying to open intent, exception:", doLogInFileOnly: false);
				PCLLogger.Error(ex, doLogInFileOnly: false);
			}
		}

		private async Task ExportFile(Android.Net.Uri destinationUri)
		{
			// Opens the destination first, then copies the first local backup file into it; the
			// success message appears after both streams are disposed.
			using (var os = Activity.ContentResolver.OpenOutputStream(destinationUri))
			{
				IEnumerable<string> filenames = await FileRepository.Instance.GetFilenamesAsync(GatewayBackup.GetPath(Device));
				string filename = filenames.FirstOrDefault();

				if (filename != null)
				{
					using (var backupFile = await FileRepository.Instance.OpenFile(filename, PCLStorage.FileAccess.ReadAndWrite, GatewayBackup.GetPath(Device)))
					{
						await backupFile.CopyToAsync(os);
					}
				}
			}
			ShowMessageActivity(GetString(Resource.String.information_alert_title), Activity.GetString(Resource.String.save_successful));
		}

		private async void DeleteBackupButton_Click(object sender, EventArgs e)
		{
			// The spinner covers only the listing and the building of the confirmation text; the
			// deletion itself happens later in DeleteBackupFile.
			progressView.Visibility = ViewStates.Visible;
			try
			{
				IEnumerable<string> filenames = await FileRepository.Instance.GetFilenamesAsync(GatewayBackup.GetPath(Device));

				if (!filenames.Any())
				{
					return;
				}

				// Parses the first filename so the user can check the plant, model, device UID,
				// device index and creation date/time before confirming.
				GatewayBackup gb = new GatewayBackup(filenames.First());

				var confirmStringBuilder = new StringBuilder();
				confirmStringBuilder.AppendLine(GetString(Resource.String.backup_delete_request_dialog_text));
				confirmStringBuilder.AppendLine("PUID: " + gb.PlantUID);
				confirmStringBuilder.AppendLine(GetString(Resource.String.dashboard_model).ToUpperInvariant() + ": " + gb.Model);
				confirmStringBuilder.AppendLine("DUID: " + gb.DeviceUID);
				confirmStringBuilder.AppendLine("DEVICE INDEX: " + gb.DeviceIndex);
				confirmStringBuilder.AppendLine(GetString(Resource.String.common_date).ToUpperInvariant() + ": " + gb.CreationDateString());
				confirmStringBuilder.AppendLine(GetString(Resource.String.common_hour).ToUpperInvariant() + ": " + gb.CreationTimeString() + " ?");

				var i = new Intent(Activity, typeof(ByMeConfigurator.Droid.UI.Drawer.Other.ConfirmActivity));
				i.PutExtra(ByMeConfigurator.Droid.UI.Drawer.Other.ConfirmActivity.ExtraTitle, Activity.GetString(Resource.String.backup_delete_request_dialog_title));
				i.PutExtra(ByMeConfigurator.Droid.UI.Drawer.Other.ConfirmActivity.ExtraText, confirmStringBuilder.ToString());
				StartActivityForResult(i, Request_Code_Confirm_Delete_Backup);
			}
			catch (Exception ex)
			{
				var message = LogException("Backup Delete Exception", ex);
				ShowMessageActivity(GetString(Resource.String.error_alert_title).ToUpperInvariant(), message);
			}
			finally
			{
				progressView.Visibility = ViewStates.Invisible;
			}
		}

		private async Task DeleteBackupFile()
		{
			// Lists the files again after confirmation and returns without changes if the folder
			// is empty.
			IEnumerable<string> filenames = await FileRepository.Instance.GetFilenamesAsync(GatewayBackup.GetPath(Device));

			if (!filenames.Any())
			{
				return;
			}

			// Deletes every file in the gateway's backup path, not just the one shown in the
			// confirmation.
			await FileRepository.Instance.DeleteFilesAsync(GatewayBackup.GetPath(Device));

			await UpdateLocalBackupUIStatus();
		}

		private async void BackupFromCloudButton_Click(object sender, EventArgs e)
		{
			await DownloadBackupFromCloud();
		}

		private async Task DownloadBackupFromCloud()
		{
			// If the button is already disabled, the method returns before the try, so only the
			// call that disabled the button runs the finally that re-enables it.
			lock (padlock)
			{
				if (!backupFromCloudButton.Enabled)
				{
					return;
				}

				backupFromCloudButton.Enabled = false;
			}

			try
			{
				progressView.Visibility = ViewStates.Visible;

				var gateway = RetrieveDevice(Device.DeviceUID);

				// We get first all the IDs that we have available
				var ids = await VCloudDataService.Instance.GetCustomIds(gateway.PlantUID, gateway.DeviceModelName);

				// And then download backups with these IDs
				if (ids.Count() > 0)
				{
					// Each cloud ID is downloaded in parallel into its own path from
					// GatewayBackup.GetPath(gateway, id), replacing any files already there.
					var downloading = ids.Select(async id =>
					{
						(string fileName, byte[] backup) = await VCloudDataService.Instance.GetBackup(gateway.PlantUID, gateway.DeviceModelName, id);
						await FileRepository.Instance.DeleteFilesAsync(GatewayBackup.GetPath(gateway, id));
						await FileRepository.Instance.SaveAsync(GatewayBackup.GetPath(gateway, id), fileName, backup, false);
					});

					await Task.WhenAll(downloading);
					// Refreshes the local label so it reflects the newly downloaded files.
					await UpdateLocalBackupUIStatus();
					ShowMessageActivity(GetString(Resource.String.information_alert_title), Activity.GetString(Resource.String.save_successful));
				}
				else
				{
					// No IDs in the cloud for this plant and model is reported as an error.
					ShowErrorMessageActivity(GetString(Resource.String.error_alert_title).ToUpperInvariant(), Activity.GetString(Resource.String.error_cloud_no_data));
				}
			}
			catch (Exception e)
			{
				var message = LogException("Download From Cloud Exception", e);

				ShowErrorMessageActivity(GetString(Resource.String.error_alert_title).ToUpperInvariant(), message);
			}
			finally
			{
				backupFromCloudButton.Enabled = true;
				progressView.Visibility = ViewStates.Invisible;
			}
		}

		private async void BackupToCloudButton_Click(object sender, EventArgs e)
		{
			await SaveBackupOnCloud();
		}

		private async Task SaveBackupOnCloud()
		{
			// Uses the same guard as DownloadBackupFromCloud: a tap while an upload is in progress
			// returns without doing anything.
			lock (padlock)
			{
				if (!backupToCloudButton.Enabled)
				{
					return;
				}

				backupToCloudButton.Enabled = false;
			}

			progressView.Visibility = ViewStates.Visible;

			try
			{
				var gateway = RetrieveDevice(Device.DeviceUID);

				// Uploads only the first local backup file, keyed by plant, model and the
				// gateway's DeviceIndex.
				var filenames = await FileRepository.Instance.GetFilenamesAsync(GatewayBackup.GetPath(gateway));
				string filename = filenames.FirstOrDefault();

				// With no local file, nothing is uploaded and no message is shown; the finally
				// still re-enables the button.
				if (filename != null)
				{
					var backup = await FileRepository.Instance.GetAsync(GatewayBackup.GetPath(gateway), filename);
					await VCloudDataService.Instance.PutBackup(gateway.PlantUID, gateway.DeviceModelName, ((ByMeGateway)gateway).DeviceInfo.AdditionalInfo.Specific.DeviceIndex, filename, backup);

					// Refreshes the cloud label before showing the success message.
					await UpdateCloudBackupUIStatus();
					ShowMessageActivity(GetString(Resource.String.information_alert_title), Activity.GetString(Resource.String.save_successful));
				}
			}
			catch (Exception e)
			{
				var message = LogException("Upload To Cloud Exception", e);

				ShowMessageActivity(GetString(Resource.String.error_alert_title).ToUpperInvariant(), message);
			}
			finally
			{
				backupToCloudButton.Enabled = true;
				progressView.Visibility = ViewStates.Invisible;
			}
		}

		private void DebugLL_Click(object sender, EventArgs e)
		{
			if (numberOfTapsLeftToShowDebugMenu > 0)
			{
				numberOfTapsLeftToShowDebugMenu--;
				return;
			}
			// The debug fragment receives both the device UID from Arguments and the gateway's
			// DeviceIndex.
			var f = BackupDebugFragment.NewInstance(Arguments.GetString(ArgumentDeviceUID), ((ByMeGateway)Device).DeviceInfo.AdditionalInfo.Specific.DeviceIndex);
			PushFragment(f);
			numberOfTapsLeftToShowDebugMenu = 8;
		}

		private void CloseOverlayButton_Click(object sender, EventArgs e)
		{
			// Only hides the overlay; the button states set after the failed connection stay as
			// they are.
			errorOverlay.Post(() =>
			{
				errorOverlay.Visibility = ViewStates.Gone;
			});
		}

		// This method prints all files and folders for that device UID recursively
		private async void printDeviceBackupFilesAndFoldersRecursively(string deviceUID)
		{
			// Lists the contents under PlantUID/DeviceModelName and writes them to the debug log
			// only when something is found.
			var device = ByMeApplication.GetInstance(Activity).GatewayRepository.GetGateway(AuthenticationManager.User, Device.DeviceUID);
			var dirPath = Path.Combine(Device.PlantUID, device.DeviceModelName);
			var filesAndFoldersName = await FileRepository.GetFilesAndFoldersNamesRecursively(dirPath);
			if (filesAndFoldersName.Count > 0)
			{
				PCLLogger.Debug($"Backup files and folders for device {Device.DeviceUID.ToUpperInvariant()}:", doLogInFileOnly: false);
				foreach (var fileOrFolderName in filesAndFoldersName)
				{
					PCLLogger.Debug(fileOrFolderName, doLogInFileOnly: false);
				}
			}
			// Because UpdateLocalBackupUIStatus calls this method, every local status refresh also
			// sets the debug-tap countdown back to 8.
			numberOfTapsLeftToShowDebugMenu = 8;
		}
	}
}
