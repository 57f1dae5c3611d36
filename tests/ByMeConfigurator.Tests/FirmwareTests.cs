using System.Formats.Tar;
using System.IO;
using System.Text;
using Android.App;
using Android.Widget;
using ByMeConfigurator.Droid;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using Xunit;

namespace ByMeConfigurator.Tests
{
    [Collection("Loopback gateways")]
    public class FirmwareTests : AppTest
    {
        [Fact]
        public void UpdateIsUploadedAppliedAndTheNewVersionShownAfterReconnect()
        {
            UploadAndApply();
            WaitFor(() => Gateways[0].Config.FirmwareVersion == "2.2.0");

            // The next visit confirms the finished update; its connection brings the new configuration.
            Tap("update_button");
            WaitForText(GetString(Resource.String.GW_SERVICES_UPDATE_DONE).ToUpperInvariant());
            Tap("saveButton");
            View<Button>("browseFirmware");
            Back();
            Back();
            Back();
            Tap("info_button");
            WaitForText("\"2.2.0\"");
        }

        [Fact]
        public void ArchiveForAnotherModelIsRefusedBeforeUpload()
        {
            OpenUpdate();
            PickArchive(Archive("VGIP", "3.1.0"));
            WaitFor(() => Activity is MessageActivity);
            WaitForText(GetString(Resource.String.UpdateFirmwareInvalidModel).ToUpper());
            Tap("saveButton");
            Assert.False(View<Button>("confirmButton").Enabled);
        }

        [Fact]
        public void FailedUpdateShowsTheErrorState()
        {
            Gateways[0].FailNextFirmwareUpdate = true;
            UploadAndApply();
            WaitFor(() => !Gateways[0].FailNextFirmwareUpdate);

            Tap("update_button");
            WaitForText(GetString(Resource.String.GW_SERVICES_UPDATE_ERROR).ToUpperInvariant());
            Assert.Equal("2.1.0", Gateways[0].Config.FirmwareVersion);
        }

        // The package for the AG+ is uploaded, then applied at the next visit of its update screen.
        void UploadAndApply()
        {
            OpenUpdate();
            PickArchive(Archive("AG+", "2.2.0"));
            WaitForText("VERSION: 2.2.0");
            Tap("confirmButton");
            WaitForText(GetString(Resource.String.firmware_successfullytoast_1));
            // The label reads so before the upload's last progress report, which would find the screen gone: Back once the gateway has the package.
            WaitFor(() => Gateways[0].UpdateState == "GW_SERVICES_UPDATE_PENDING");
            Back();

            Tap("update_button");
            WaitForText(GetString(Resource.String.FirmwareUpdateMenu_RequestConfirm).ToUpperInvariant());
            Tap("applyUpdate");
            // The gateway restarts to install it: its connection ends, the screen says so and closes.
            WaitFor(() => Activity is MessageActivity);
            WaitForText(GetString(Resource.String.connectionExpired).ToUpperInvariant());
            Tap("saveButton");
        }

        // From the plant list: Casa Rossi's gateways, the AG+'s info, its maintenance, its update screen.
        void OpenUpdate()
        {
            Start();
            Item("android:list", 0);
            Tap("info_button");
            Tap("maintainanceButton");
            Tap("update_button");
        }

        void PickArchive(string archive)
        {
            Tap("browseFirmware");
            Pick(archive);
        }

        // A firmware package as the gateway takes it: a tar with metadata.json and the image.
        string Archive(string model, string version)
        {
            var path = Path.Combine(DataDir, model + "-" + version + ".tar");
            Directory.CreateDirectory(DataDir);
            using (var tar = new TarWriter(File.Create(path)))
            {
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "metadata.json") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes("{\"model\":\"" + model + "\",\"version\":\"" + version + "\"}")) });
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "image.bin") { DataStream = new MemoryStream(new byte[100000]) });
            }
            return path;
        }
    }
}
