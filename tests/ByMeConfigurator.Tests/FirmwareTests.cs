using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Text;
using Android.App;
using Android.Widget;
using ByMeConfigurator.Droid;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using Gateway;
using Xunit;

namespace ByMeConfigurator.Tests
{
    [Collection("Loopback gateways")]
    public class FirmwareTests : AppTest
    {
        [Fact]
        public void UpdateIsUploadedAppliedAndTheNewVersionShownAfterReconnect()
        {
            OpenUpdate();
            UploadAndApply(Gateways[0], "AG+", "2.2.0");
            ConfirmAndShowInfo("2.2.0");
        }

        // The VGIP's version has a hex build; its package goes through its own API path (/vgip).
        [Fact]
        public void VgipRefusesAnOlderPackageAndAppliesANewerOne()
        {
            AddOfficeToPlant("plant-0002", "Ufficio Bianchi");
            OpenUpdate("Ufficio");
            PickArchive(Archive("VGIP", "3.0.00000001"));
            WaitForText(GetString(Resource.String.UpdateFirmwareInvalidFirmware).ToUpper());
            Tap("saveButton");

            UploadAndApply(Gateways[1], "VGIP", "3.0.00000003");
            ConfirmAndShowInfo("3.0.00000003");
        }

        // An MTS takes the package's .zip on its own port and installs it by itself; the next connection brings the new version.
        [Fact]
        public void MtsRefusesAnOlderPackageAndInstallsANewerOneByItself()
        {
            OpenMtsMaintenance("update_button");
            PickArchive(Archive("MTS10", "1.3.0"));
            WaitForText(GetString(Resource.String.UpdateFirmwareInvalidFirmware).ToUpper());
            Tap("saveButton");

            PickArchive(Archive("MTS10", "1.5.0"));
            WaitForText("VERSION: 1.5.0");
            Tap("confirmButton");
            WaitForText(GetString(Resource.String.firmware_successdescription_2).ToUpperInvariant());
            WaitFor(() => Mts.Config.FirmwareVersion == "1.5.0" && Mts.UpdateState == "GW_SERVICES_UPDATE_DONE");
            Tap("btnCancel");
            Tap("update_button");
            ShowInfoAfterReconnect("1.5.0");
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
            OpenUpdate();
            UploadAndApply(Gateways[0], "AG+", "2.2.0");
            WaitFor(() => !Gateways[0].FailNextFirmwareUpdate);

            Tap("update_button");
            WaitForText(GetString(Resource.String.GW_SERVICES_UPDATE_ERROR).ToUpperInvariant());
            Assert.Equal("2.1.0", Gateways[0].Config.FirmwareVersion);
        }

        // The package is uploaded, then applied at the next visit of the update screen.
        void UploadAndApply(GatewayHost gateway, string model, string version)
        {
            PickArchive(Archive(model, version));
            WaitForText("VERSION: " + version);
            Tap("confirmButton");
            WaitForText(GetString(Resource.String.firmware_successfullytoast_1));
            // The label reads so before the upload's last progress report, which would find the screen gone: Back once the gateway has the package.
            WaitFor(() => gateway.UpdateState == "GW_SERVICES_UPDATE_PENDING");
            Back();

            Tap("update_button");
            WaitForText(GetString(Resource.String.FirmwareUpdateMenu_RequestConfirm).ToUpperInvariant());
            Tap("applyUpdate");
            // The gateway restarts to install it: its connection ends, the screen says so and closes.
            WaitFor(() => Activity is MessageActivity);
            WaitForText(GetString(Resource.String.connectionExpired).ToUpperInvariant());
            Tap("saveButton");
            WaitFor(() => gateway.Config.FirmwareVersion == version || gateway.UpdateState == "GW_SERVICES_UPDATE_ERROR");
        }

        // The next visit confirms the finished update.
        void ConfirmAndShowInfo(string version)
        {
            Tap("update_button");
            WaitForText(GetString(Resource.String.GW_SERVICES_UPDATE_DONE).ToUpperInvariant());
            Tap("saveButton");
            ShowInfoAfterReconnect(version);
        }

        // Once the update screen's connection has brought the new configuration: back to the gateway list, then the gateway's info.
        void ShowInfoAfterReconnect(string version)
        {
            WaitFor(() => View<Button>("browseFirmware").Enabled);
            Back();
            Back();
            Back();
            Tap("info_button");
            WaitForText("\"" + version + "\"");
        }

        // From the plant list: the gateways of the plant found by the search (else the first plant), the first one's info, its maintenance, its update screen.
        void OpenUpdate(string plant = null)
        {
            Start();
            if (plant != null)
            {
                Type("searchEditText", plant);
                WaitFor(() => View<ListView>("android:list").ChildCount == 1);
            }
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

        // A firmware package: a tar with metadata.json and the image, a zip (what an MTS takes) with the same metadata.json.
        string Archive(string model, string version)
        {
            var path = Path.Combine(DataDir, model + "-" + version + ".tar");
            Directory.CreateDirectory(DataDir);
            var metadata = Encoding.UTF8.GetBytes("{\"model\":\"" + model + "\",\"version\":\"" + version + "\",\"type\":\"firmware\"}");
            var image = new MemoryStream();
            using (var zip = new ZipArchive(image, ZipArchiveMode.Create, true))
            {
                foreach (var (name, data) in new[] { ("metadata.json", metadata), ("image.bin", new byte[100000]) })
                {
                    using (var entry = zip.CreateEntry(name).Open())
                    {
                        entry.Write(data);
                    }
                }
            }
            using (var tar = new TarWriter(File.Create(path)))
            {
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "metadata.json") { DataStream = new MemoryStream(metadata) });
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "image.zip") { DataStream = new MemoryStream(image.ToArray()) });
            }
            return path;
        }
    }
}
