/*
 * Lets the user view and change a plant's timezone, its automatic or manual date-time mode, and a
 * manual date and time. When the activity is created it calls DoConnect, and DoAction asks the
 * connection for the date-time settings. The "getstatus" reply is parsed into
 * originalDateTimeSettings, the plant is looked up, the views are filled and the connection is
 * closed. After that, the picker dialogs only change the text views. Save rebuilds a
 * DateTimeSettings from those texts, passes it as JSON to PlantDateTimeBatchActivity and finishes
 * the current activity.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid.UI.Drawer.Adapters;
using ByMeConfigurator.Droid.UI.Drawer.Batch;
using ByMeConfigurator.Droid.UI.Drawer.Gateways;
using Java.Lang;
using LibIpConnector.Messages.Requests;
using LibIpConnector.Messages.Responses;
using LibIpConnector.Model;
using LibIpConnector.Model.Events;
using Newtonsoft.Json;

namespace ByMeConfigurator.Droid.UI.Drawer.Plants
{
    /// <summary>
    /// The class implements both picker listener interfaces itself, so OnDateSet and OnTimeSet
    /// receive the values picked in the dialogs it opens.
    /// </summary>
    public class EditPlantDateTimeFragment : BaseGatewayConnectFragment, DatePickerDialog.IOnDateSetListener, TimePickerDialog.IOnTimeSetListener
    {
        /// <summary>
        /// Bundle key for the plant UID. The master device UID goes into the bundle that
        /// CreateArguments returns.
        /// </summary>
        private const string ArgumentPlantUID = "ByMeConfigurator.Droid.UI.EditPlantDateTimeFragment.Arguments.PlantUID";

        private Button saveButton;
        private LinearLayout contentLL;
        private LinearLayout dateTimeLL;

        private TextView timezoneTV;
        private TextView dateTimeModeTV;
        private TextView dateTV;
        private TextView timeTV;

        /// <summary>
        /// Null until the "getstatus" reply is handled; ReloadData checks for null before it reads
        /// the plant type.
        /// </summary>
        private Plant plant;
        /// <summary>
        /// Holds the settings as read from the gateway, except that a SMART plant has its mode
        /// forced to "Auto". It also supplies the timezone list shown by the picker and copied into
        /// the saved settings.
        /// </summary>
        private DateTimeSettings originalDateTimeSettings;

        /// <summary>
        /// Adds the plant UID to the base arguments for the master device. The getstatus handler
        /// and SaveButton_Click read it back.
        /// </summary>
        public static EditPlantDateTimeFragment NewInstance(string masterDeviceUID, string plantUID)
        {
            var fragment = new EditPlantDateTimeFragment();
            var args = CreateArguments(masterDeviceUID);
            args.PutString(ArgumentPlantUID, plantUID);
            fragment.Arguments = args;

            return fragment;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            // Connecting starts as soon as the activity exists; ReloadData later makes the content
            // and the save button visible.
            DoConnect();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = base.OnCreateView(inflater, container, savedInstanceState);

            saveButton = view.FindViewById<Button>(Resource.Id.button_save);
            contentLL = view.FindViewById<LinearLayout>(Resource.Id.layout_content);

            timezoneTV = view.FindViewById<TextView>(Resource.Id.textView_value_timezone);
            dateTimeModeTV = view.FindViewById<TextView>(Resource.Id.textView_value_dateTimeMode);
            dateTV = view.FindViewById<TextView>(Resource.Id.textView_value_date);
            timeTV = view.FindViewById<TextView>(Resource.Id.textView_value_time);

            dateTimeLL = view.FindViewById<LinearLayout>(Resource.Id.layout_dateTime);

            return view;
        }

        protected override string GetTitle()
        {
            return Activity.GetString(Resource.String.title_edit_datetime);
        }

        protected override BaseByMeGateway RetrieveDevice(string deviceUID)
        {
            // Looks the gateway up in the application's repository for the signed-in user.
            return ((ByMeApplication)Context.ApplicationContext).GatewayRepository.GetGateway(AuthenticationManager.User, deviceUID);
        }

        protected override int GetLayoutResourceId()
        {
            return Resource.Layout.fragment_plants_datetime;
        }

        protected override void AttachEventHandlers()
        {
            base.AttachEventHandlers();
            saveButton.Click += SaveButton_Click;
            timezoneTV.Click += TimezoneTV_Click;
            dateTimeModeTV.Click += DateTimeModeTV_Click;
            dateTV.Click += DateTV_Click;
            timeTV.Click += TimeTV_Click;            
        }

        protected override void DetachEventHandlers()
        {
            base.DetachEventHandlers();
            saveButton.Click -= SaveButton_Click;
            timezoneTV.Click -= TimezoneTV_Click;
            dateTimeModeTV.Click -= DateTimeModeTV_Click;
            dateTV.Click -= DateTV_Click;
            timeTV.Click -= TimeTV_Click;
        }

        /// <summary>
        /// Replies are handled in Connection_IpConnectorSuccess, where "getstatus" is the one
        /// function this class handles itself. If the call returns null, the connection is closed
        /// with the date-time error message.
        /// </summary>
        protected override void DoAction(BaseIpConnectorConnection connection)
        {
            var dateTimeSettings = ByMeHelper.GetDateTimeSettings(connection);
            if (dateTimeSettings == null)
            {
                Disconnect(GetString(Resource.String.error_datetime));
            }
        }

        /// <summary>
        /// Marks the hosting activity's result as OK before closing the connection.
        /// </summary>
        protected override Task OnDoActionReceived(BaseIpConnectorConnection connection, DoActionResponse response)
        {
            Activity.SetResult(Result.Ok);
            return Disconnect();
        }

        /// <summary>
        /// OnConnectionCompleted runs after every disconnect, including the error path in DoAction;
        /// in this class that override is empty.
        /// </summary>
        public override async Task Disconnect(string message = null)
        {
            await base.Disconnect(message);
            OnConnectionCompleted();
        }

        /// <summary>
        /// This is an async void event handler. The awaited Disconnect in the finally block runs
        /// whether parsing succeeded or an UnauthorizedException sent the user to logout.
        /// </summary>
        protected override async void Connection_IpConnectorSuccess(object sender, IpConnectorMessageEventArgs eventArgs)
        {
            switch (eventArgs.Function)
            {
                case "getstatus":
                {
                    var getStatusResponse = (GetStatusResponse)eventArgs.Response;

                    try
                    {
                        originalDateTimeSettings = ByMeHelper.ParseDateTimeSettings(getStatusResponse);
                        // The plant is looked up after parsing, so an exception from
                        // ParseDateTimeSettings skips both the lookup and ReloadData.
                        plant = ((ByMeApplication)Activity.Application).PlantRepository.GetPlant(AuthenticationManager.User, Arguments.GetString(ArgumentPlantUID));
                        // A SMART plant is shown as automatic whatever mode the gateway reports.
                        // ReloadData also disables the mode selector for it, so Save sends "Auto".
                        if (plant.Type == Plant.PlantType.SMART)
                        {
                            originalDateTimeSettings.DateTimeMode = "Auto";
                        }
                        ReloadData();
                    }
                    catch (UnauthorizedException)
                    {
                        AuthenticationActivity.Logout(Activity);
                    }
                    finally
                    {
                        await Disconnect();
                        OnConnectionCompleted();
                    }
                    break;
                }
                default:
                {
                    // Replies to any other function go to the base handler unchanged.
                    base.Connection_IpConnectorSuccess(sender, eventArgs);
                    break;
                }
            }
        }

        /// <summary>
        /// Left empty, so the completion hook called from Disconnect and from the getstatus handler
        /// does nothing on this screen.
        /// </summary>
        protected override void OnConnectionCompleted()
        {
        }

        /// <summary>
        /// Each view change is queued with Post so that it runs on the UI thread, because the
        /// getstatus handler calls this method from the connection event.
        /// </summary>
        private void ReloadData()
        {
            if (plant != null && plant.Type == Plant.PlantType.SMART)
            {
                dateTimeModeTV.Post(() =>
                {
                    dateTimeModeTV.Enabled = false;
                });
            }

            saveButton.Post(() =>
            {
                saveButton.Visibility = ViewStates.Visible;
            });
            contentLL.Post(() =>
            {
                contentLL.Visibility = ViewStates.Visible;
            });

            timezoneTV.Post(() =>
            {
                timezoneTV.Text = originalDateTimeSettings.Timezone;
            });
            
            dateTimeModeTV.Post(() =>
            {
                // The gateway's mode string is compared with "Auto" exactly. Any other value,
                // including null, shows manual and reveals the date and time rows.
                dateTimeModeTV.Text = originalDateTimeSettings.DateTimeMode == "Auto"
                    ? Activity.GetString(Resource.String.label_automatic)
                    : Activity.GetString(Resource.String.label_manual);
                dateTimeLL.Visibility = originalDateTimeSettings.DateTimeMode == "Auto"
                    ? ViewStates.Gone
                    : ViewStates.Visible;
            });

            // Date and time start from the phone's current local clock, not from the gateway.
            dateTV.Post(() =>
            {
                // Written in the current culture's short date format, which DateTime.Parse reads
                // back in ShowDatePicker and at save.
                dateTV.Text = DateTime.Now.Date.ToShortDateString();
            });
            
            timeTV.Post(() =>
            {
                timeTV.Text = DateTime.Now.ToString("HH:mm");
            });

            saveButton.Post(() =>
            {
                // Save stays disabled until a non-blank timezone is known; the timezone picker
                // recomputes this.
                saveButton.Enabled = !string.IsNullOrWhiteSpace(originalDateTimeSettings.Timezone);
            });

        }

        private void TimezoneTV_Click(object sender, EventArgs e)
        {
            ShowTimeZonePicker();
        }

        private void DateTimeModeTV_Click(object sender, EventArgs e)
        {
            ShowDateTimeModePicker();
        }

        private void DateTV_Click(object sender, EventArgs e)
        {
            ShowDatePicker();
        }

        private void TimeTV_Click(object sender, EventArgs e)
        {
            ShowTimePicker();
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            // Built only from what the views display, so it reflects the latest picker choices.
            var newSettings = new DateTimeSettings();
            // The mode is recovered by comparing the text with the localized automatic label; any
            // other text counts as manual.
            newSettings.DateTimeMode = dateTimeModeTV.Text == Activity.GetString(Resource.String.label_automatic) ? "Auto" : "Manual";
            newSettings.Timezone = timezoneTV.Text;
            newSettings.AvailableTimezones = originalDateTimeSettings.AvailableTimezones;

            var parsedDate = DateTime.Parse(dateTV.Text);
            var parsedTime = DateTime.Parse(timeTV.Text);
            // Joins the picked date with the picked hour and minute, with seconds set to zero.
            var finalTime = new DateTime(parsedDate.Year, parsedDate.Month, parsedDate.Day, parsedTime.Hour, parsedTime.Minute, 0, DateTimeKind.Local);
            // Gives seconds since local midnight of 1 January 1970, as a string. Both values are
            // local wall-clock times, so no UTC offset enters the result: 1970-01-02 00:01 gives
            // "86460".
            newSettings.DateTime = finalTime.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local)).TotalSeconds.ToString();

            // Hands the new settings to the batch activity and then closes this activity.
            var intent = new Intent(Context, typeof(PlantDateTimeBatchActivity));
            // These extra keys are the batch activity's own constants, which it reads back.
            intent.PutExtra(PlantDateTimeBatchActivity.ExtraMasterDeviceUID, Arguments.GetString(ArgumentDeviceUID));
            intent.PutExtra(PlantDateTimeBatchActivity.ExtraDateTimeSettings, JsonConvert.SerializeObject(newSettings));
            intent.PutExtra(BaseBatchActivity.ExtraPlantUID, Arguments.GetString(ArgumentPlantUID));
            StartActivity(intent);
            Activity.Finish();
        }

        private void ShowTimeZonePicker()
        {
            var dialogFragment = new Common.ListDialogFragment();
            // Offers the timezone strings read from the gateway, with the current one preselected.
            dialogFragment.adapter = new StringArrayAdapter(base.Activity, originalDateTimeSettings.AvailableTimezones.timezonesStrings);
            dialogFragment.selectedItem = timezoneTV.Text;
            dialogFragment.OnItemClick += TimeZonePicker_OnItemClick;
            dialogFragment.Show(FragmentManager, typeof(Common.ListDialogFragment).ToString());
        }

        private void ShowDateTimeModePicker()
        {
            var dialogFragment = new Common.ListDialogFragment();
            // There are only two choices, the localized automatic and manual labels, which
            // SaveButton_Click maps back to "Auto" and "Manual".
            dialogFragment.adapter = new StringArrayAdapter(base.Activity, new System.Collections.Generic.List<string>() { base.Activity.GetString(Resource.String.label_automatic), base.Activity.GetString(Resource.String.label_manual) });
            dialogFragment.selectedItem = dateTimeModeTV.Text;
            dialogFragment.OnItemClick += DateTimeModePicker_OnItemClick;
            dialogFragment.Show(FragmentManager, typeof(Common.ListDialogFragment).ToString());
        }        

        private void ShowDatePicker()
        {
            var parsedDate = DateTime.Parse(dateTV.Text);
            // Android date pickers count months from 0, hence Month - 1 here and month + 1 in
            // OnDateSet.
            var pickerDialog = new DatePickerDialog(Activity, 0, this, parsedDate.Year, parsedDate.Month - 1, parsedDate.Day);
            pickerDialog.Show();
        }

        private void ShowTimePicker()
        {
            var parsedTime = DateTime.Parse(timeTV.Text);
            // The final true selects the 24-hour clock, matching the HH:mm text.
            var pickerDialog = new TimePickerDialog(Activity, 0, this, parsedTime.Hour, parsedTime.Minute, true);
            pickerDialog.Show();
        }

        public void OnDateSet(DatePicker view, int year, int month, int dayOfMonth)
        {
            dateTV.Post(() =>
            {
                // Uses the same short date format as ReloadData, so later parses keep working.
                dateTV.Text = new DateTime(year, month + 1, dayOfMonth).Date.ToShortDateString();
            });


        }

        private void TimeZonePicker_OnItemClick(string item, int position)
        {
            timezoneTV.Post(() =>
            {
                timezoneTV.Text = item;
                // A blank selection disables save again.
                saveButton.Enabled = !string.IsNullOrWhiteSpace(item);
            });
        }

        private void DateTimeModePicker_OnItemClick(string item, int position)
        {
            dateTimeModeTV.Post(() =>
            {
                dateTimeModeTV.Text = item;
                // Choosing automatic hides the date and time rows, but their values are still
                // parsed and sent at save.
                dateTimeLL.Visibility = item == Activity.GetString(Resource.String.label_automatic) ? ViewStates.Gone : ViewStates.Visible;
            });
        }

        public void OnTimeSet(TimePicker view, int hourOfDay, int minute)
        {
            timeTV.Post(() =>
            {
                // Only the hour and minute reach the text; the date part is never read.
                timeTV.Text = new DateTime(1983, 4, 24, hourOfDay, minute, 0).ToString("HH:mm");
            });

        }
    }
}
