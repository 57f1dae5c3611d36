/*
 * UI tests for the plant jobs on the plant list, checked against the seeded cloud store. The
 * helpers build on each other: OpenPlantInfo filters the list to one row and opens its info page,
 * OpenMaintenance goes on from there to maintenance, and OpenRegistrationForm goes on from that to
 * product registration. Cloud.Store is read and changed under a lock on it. The tests whose names
 * say the screen was left before the cloud answers hold that lock across the tap and the Back.
 */
using System.Linq;
using Android.App;
using Android.Widget;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid;
using ByMeConfigurator.Droid.UI;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using ByMeConfigurator.Droid.UI.Drawer.Plants;
using Cloud;
using Device;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ByMeConfigurator.Tests
{
    // The plant jobs that go through the cloud, from the plant list: the seed's installer has
    // "Casa Rossi" (plant-0001, one AG+), "Ufficio Bianchi" (plant-0002, no gateway), "Villa Verdi" (plant-0003, SMART) and "Negozio Gialli" (plant-0004, one MTS10).
    [Collection("Loopback gateways")]
    public class PlantJobsTests : AppTest
    {
        /// <summary>
        /// Single throws if the store has no user named "installer", or more than one.
        /// </summary>
        CloudUser Installer => Cloud.Store.Users.Single(u => u.Username == "installer");

        /// <summary>
        /// Counts the rows the list currently shows.
        /// </summary>
        int Rows => View<ListView>("android:list").ChildCount;

        /// <summary>
        /// Returns the cloud's display name for the plant; the tests expect null for a plant that
        /// was deleted or never reached the cloud.
        /// </summary>
        string CloudName(string puid)
        {
            lock (Cloud.Store)
            {
                return CloudStore.Str(Cloud.Store.Plant(puid), "plantdisplayname");
            }
        }

        // Filters the list down to the one plant and opens its info page.
        void OpenPlantInfo(string search)
        {
            Type("searchEditText", search);
            WaitFor(() => Rows == 1);
            Tap("info_button");
            WaitFor(() => DeviceHost.Fragments.Any(f => f is PlantInfoFragment));
        }

        void OpenMaintenance(string search)
        {
            OpenPlantInfo(search);
            Tap("maintainanceButton");
            WaitFor(() => DeviceHost.Fragments.Any(f => f is PlantMaintainanceFragment));
        }

        // Plant list → add → PRO or SMART → name → add; returns the UID the form showed.
        string CreatePlant(string typeButton, string name)
        {
            Tap("addImageButton");
            Tap(typeButton);
            // The UID is read before saving, while the form shows it.
            string uid = View<TextView>("plantUIDTextView").Text;
            Type("plantNameEditText", name);
            Tap("saveButton");
            return uid;
        }

        // From the plant's info page.
        void Rename(string name)
        {
            Tap("edit_button");
            Type("plantNameEditText", name);
            Tap("saveButton");
            WaitFor(() => Activity is MainActivity);
        }

        /// <summary>
        /// The name is quoted the way it appears in the Screen dump, so a name that only contains
        /// it does not match.
        /// </summary>
        void WaitForRow(string name) => WaitFor(() => Activity is MainActivity && Screen.Contains("\"" + name + "\""));

        // A confirmation that asks to tick "understood" first.
        void Confirm()
        {
            Tap("dialogConfirmCB");
            DialogButton(GetString(Resource.String.ok));
        }

        // Maintenance → product registration → continue, until the form has the countries.
        void OpenRegistrationForm(string search)
        {
            OpenMaintenance(search);
            Tap("productRegistrationButton");
            Tap("continueButton");
            WaitForText("\"Italy\"");
        }

        [Fact]
        public void SearchFiltersThePlantList()
        {
            Start();
            Type("searchEditText", "ROSS");
            WaitFor(() => Rows == 1);
            Assert.Contains("\"Casa Rossi\"", Screen);

            // Clearing the search brings back all four seeded plants.
            Type("searchEditText", "");
            WaitFor(() => Rows == 4);
        }

        [Fact]
        public void CreateProAndSmartPlants()
        {
            Start();
            string pro = CreatePlant("createPlantButton", "Casa Nuova");
            WaitForRow("Casa Nuova");
            string smart = CreatePlant("createSmartPlantButton", "Casa Smart");
            WaitForRow("Casa Smart");

            lock (Cloud.Store)
            {
                Assert.Equal("PRO", CloudStore.Str(Cloud.Store.Plant(pro), "planttype"));
                Assert.Equal("SMART", CloudStore.Str(Cloud.Store.Plant(smart), "planttype"));
                // A SMART plant also gets a virtual device in the cloud, looked up by the plant's
                // UID, whose secret must equal the plant's secret.
                var fake = Cloud.Store.Device(smart);
                Assert.Equal("VIRTUALSMARTDEVICE", CloudStore.Str(fake, "model"));
                Assert.Equal(CloudStore.Str(Cloud.Store.Plant(smart), "plantsecret"), (string)fake.SelectToken("deviceinfo.additionalinfo.specific.secret"));
                Assert.Contains(pro, Installer.Plants);
            }
        }

        [Fact]
        public void PlantInfoShowsThePlantAndRenamesIt()
        {
            Start();
            OpenPlantInfo("Ufficio");
            WaitForText("\"plant-0002\"");

            Rename("Ufficio Neri");
            WaitForText("\"Ufficio Neri\"");
            Assert.Equal("Ufficio Neri", CloudName("plant-0002"));
        }

        [Fact]
        public void DeletePlantWithoutGateways()
        {
            Start();
            OpenMaintenance("Ufficio");
            Tap("deleteButton");
            Confirm();

            // One of the four plants is gone, leaving three rows.
            WaitFor(() => DeviceHost.Fragments.Any(f => f is PlantListFragment) && Rows == 3);
            Assert.DoesNotContain("Ufficio Bianchi", Screen);
            Assert.Null(CloudName("plant-0002"));
        }

        [Fact]
        public void ClonePlant()
        {
            Start();
            OpenMaintenance("Ufficio");
            Tap("cloneButton");
            string uid = View<TextView>("plantuid_textview").Text;
            Type("plantname_edittext", "Ufficio Copia");
            Tap("create_button");

            WaitForText(GetString(Resource.String.PlantManager_PlantCreation_Success));
            lock (Cloud.Store)
            {
                // The clone records the plant it was copied from.
                Assert.Equal("plant-0002", CloudStore.Str(Cloud.Store.Plant(uid), "clonefrompuid"));
                Assert.Contains(uid, Installer.Plants);
            }
        }

        [Fact]
        public void CloneLeftBeforeTheCloudAnswersEndsQuietly()
        {
            Start();
            OpenMaintenance("Ufficio");
            Tap("cloneButton");
            string uid = View<TextView>("plantuid_textview").Text;
            Type("plantname_edittext", "Ufficio Copia");
            // The create request and the Back both happen while the test holds the store lock.
            // After the lock is released the test waits for the new plant to reach the app's
            // repository and for the app to go idle.
            lock (Cloud.Store)
            {
                Tap("create_button");
                Back();
            }

            WaitFor(() => ((ByMeApplication)DeviceHost.Application).PlantRepository.Contains(AuthenticationManager.User, uid));
            DeviceHost.WaitIdle();
        }

        [Fact]
        public void CloneOfAPlantGoneFromTheCloudShowsItsMessage()
        {
            Start();
            OpenMaintenance("Ufficio");
            Tap("cloneButton");
            lock (Cloud.Store)
            {
                // Removed after the clone form opens, so the plant to clone is no longer in the
                // installer's list when the clone is created.
                Installer.Plants.Remove("plant-0002");
            }
            Type("plantname_edittext", "Ufficio Copia");
            Tap("create_button");

            WaitFor(() => Activity is ErrorMessageActivity);
            WaitForText(GetString(Resource.String.OriginalPlantToCloneNotFound));
        }

        [Fact]
        public void RemoveTheAssociationOfASmartPlant()
        {
            Start();
            OpenMaintenance("Villa");
            Tap("removeAssociationButton");
            Confirm();
            WaitForText(GetString(Resource.String.plant_remove_association_message));
            // The bottom button always cancels, even after success: the plant's maintenance screen again.
            Tap("bottomButton");

            WaitFor(() => DeviceHost.Fragments.Any(f => f is PlantMaintainanceFragment));
        }

        [Fact]
        public void RemoveTheAssociationOfASmartPlantLeftBeforeTheCloudAnswersEndsQuietly()
        {
            Start();
            OpenMaintenance("Villa");
            Tap("removeAssociationButton");
            // While the lock is held the test leaves the removal screen and renames the plant in
            // the store. The app's repository showing the new name means the app went on to reload
            // the plants after the screen was gone.
            lock (Cloud.Store)
            {
                Confirm();
                WaitFor(() => Activity is PlantRemoveAssociationActivity);
                Back();
                Cloud.Store.Plant("plant-0003")["plantdisplayname"] = "Villa Verdi 2";
            }

            WaitFor(() => ((ByMeApplication)DeviceHost.Application).PlantRepository.GetPlant(AuthenticationManager.User, "plant-0003").PlantName == "Villa Verdi 2");
            DeviceHost.WaitIdle();
        }

        [Fact]
        public void AddingAPlantFromTheNetworkThatTheCloudFailsToAssociateListsThePlantsAgain()
        {
            (Gateways[1].Config.PlantUid, Gateways[1].Config.PlantName) = ("plant-0009", "Casa Nuova");
            Start();
            Tap("addImageButton");
            Tap("addExistingPlantButton");
            WaitForText("\"Casa Nuova\"");
            // The cloud goes unreachable only after the network plant is listed, so the
            // association request fails.
            Cloud.Unreachable = true;
            var list = View<ListView>("android:list");
            // Finds the row whose text1 reads "Casa Nuova" on the UI thread; First throws if no
            // row has it.
            Item("android:list", DeviceHost.Run(() => Enumerable.Range(0, list.ChildCount).First(i => list.GetChildAt(i).FindViewById<TextView>(Resource.Id.text1)?.Text == "Casa Nuova")));
            Tap("dialogConfirmCB");
            DialogButton(GetString(Resource.String.alert_yes));

            WaitForText(GetString(Resource.String.wizard_error_unknown));
            // The call fails unless the plant list is shown again.
            View<ListView>("android:list");
        }

        [Fact]
        public void ProductRegistration()
        {
            Start();
            OpenRegistrationForm("Rossi");
            Tap("countryFormField");
            // Picking the first country is expected to select France, which the cloud stores as
            // "FR".
            Item("dialogListView", 0);
            WaitForText("\"France\"");
            Type("cityFormField", "Paris");
            Type("postalCodeFormField", "75001");
            Tap("registerButton");

            WaitForText(GetString(Resource.String.do_product_registration_confirmation));
            lock (Cloud.Store)
            {
                var registration = Cloud.Store.Registration("plant-0001");
                Assert.Equal("Paris", CloudStore.Str(registration, "city"));
                Assert.Equal("FR", CloudStore.Str(registration, "country"));
            }
        }

        [Fact]
        public void EditProductRegistration()
        {
            lock (Cloud.Store)
            {
                // An existing registration for plant-0001 makes the form open with its values
                // filled in for editing.
                Cloud.Store.Registrations.Add(new JObject { ["plantuid"] = "plant-0001", ["city"] = "Paris", ["zipcode"] = "75001", ["country"] = "FR" });
            }
            Start();
            OpenMaintenance("Rossi");
            Tap("productRegistrationButton");
            WaitForText("\"France\"");
            Assert.Equal("Paris", View<LabelAndPencilEdittext>("cityFormField").GetInputText());
            Type("cityFormField", "Lyon");
            Tap("registerButton");

            WaitForText(GetString(Resource.String.modify_product_registration_confirmation));
            lock (Cloud.Store)
            {
                Assert.Equal("Lyon", CloudStore.Str(Cloud.Store.Registration("plant-0001"), "city"));
            }
        }

        [Fact]
        public void EditProductRegistrationWithACountryNoLongerListedAsksForTheCountry()
        {
            lock (Cloud.Store)
            {
                // "XX" is not a listed country, so the form fills in the other fields, floor
                // included, but leaves the country empty and registering reports the mandatory
                // fields.
                Cloud.Store.Registrations.Add(new JObject { ["plantuid"] = "plant-0001", ["city"] = "Paris", ["zipcode"] = "75001", ["country"] = "XX", ["floor"] = "3" });
            }
            Start();
            OpenMaintenance("Rossi");
            Tap("productRegistrationButton");
            var floor = View<LabelAndPencilEdittext>("floorFormField");
            WaitFor(() => floor.GetInputText() == "3");
            Tap("registerButton");

            WaitForText(GetString(Resource.String.product_registration_error_empty_mandatory_fields));
        }

        [Fact]
        public void ProductRegistrationRefusedByTheCloudShowsTheInvalidMessage()
        {
            Start();
            OpenRegistrationForm("Ufficio");
            Type("cityFormField", "Milano");
            Type("postalCodeFormField", "20100");
            Tap("registerButton");

            WaitForText(GetString(Resource.String.product_registration_invalid_registration));
            // The refused registration leaves nothing in the store.
            Assert.Empty(Cloud.Store.Registrations);
        }

        [Fact]
        public void OfflineChangeIsQueuedAndReplayedWhenBackOnline()
        {
            Start();
            // With the cloud unreachable, sync offers the offline button, and the plant is then
            // created offline.
            Cloud.Unreachable = true;
            Tap("syncImageButton");
            Tap("offline_bt");
            string uid = CreatePlant("createPlantButton", "Casa Offline");
            WaitForRow("Casa Offline");
            Assert.True(VCloudDataService.Instance.OfflineMode);

            // Logging out with a queued change shows the error; cancelling keeps the session, and
            // the plant is not in the cloud yet.
            Tap("logoutImageButton");
            DialogButton(GetString(Resource.String.yesLogoutMB));
            WaitForText(GetString(Resource.String.logout_with_operation_error));
            DialogButton(GetString(Android.Resource.String.Cancel));
            Assert.Null(CloudName(uid));

            // Once the cloud is reachable again, a sync replays the queued creation and leaves
            // offline mode.
            Cloud.Unreachable = false;
            Tap("syncImageButton");
            WaitFor(() => CloudName(uid) == "Casa Offline");
            WaitFor(() => Activity is MainActivity && !VCloudDataService.Instance.OfflineMode);
        }

        [Fact]
        public void AppInfoShowsNameAndVersion()
        {
            Start();
            Tap("appInfoImageButton");
            WaitFor(() => Activity is AppInfoActivity);
            Assert.Equal(GetString(Resource.String.app_name), View<TextView>("app_name_tv").Text);
            Assert.Equal("1.0 (1)", View<TextView>("app_versions_tv").Text);
        }

        [Fact]
        public void NameOverTheByteLimitIsRefusedBeforeAnyRequest()
        {
            Start();
            // 'è' takes two bytes in UTF-8, so this 18-character name is 36 bytes. The form must
            // refuse it with the too-long error before anything reaches the cloud.
            string uid = CreatePlant("createPlantButton", new string('è', 18));

            WaitFor(() => View<EditText>("plantNameEditText").Error == GetString(Resource.String.plant_name_too_long));
            Assert.Null(CloudName(uid));
            Assert.IsType<CreatePlantActivity>(Activity);
        }

        [Fact]
        public void ExpiredTokenIsRefreshedOnceAndTheRequestRetried()
        {
            // The two-second lifetime applies only to the login token; later tokens get an hour.
            // The test waits until the cloud no longer knows the login token.
            Cloud.TokenSeconds = 2;
            Start();
            Cloud.TokenSeconds = 3600;
            var user = AuthenticationManager.User;
            string expired = user.Token;
            WaitFor(() => Cloud.UserOf(expired) == null);

            OpenPlantInfo("Ufficio");
            Rename("Ufficio Neri");
            WaitFor(() => CloudName("plant-0002") == "Ufficio Neri");
            // After the retried rename, the user holds a new token that the cloud knows.
            Assert.NotNull(Cloud.UserOf(user.Token));
        }
    }
}
