/*
 * Drives the backup menu of the MTS gateway and the restore menu of the AG+ against the loopback
 * gateways and the cloud, then checks the files the app leaves under DataDir, the cloud store and
 * the gateways' configuration. OpenBackupMenu waits for the empty state, so TakeBackup can expect
 * exactly one new file. OpenRestoreMenu goes from the app's start through the AG+ web page's
 * importPlant call. StoreLivingBackup puts an AG+ backup where the restore menu looks for it.
 * ImportEtpro hands back a probe that WaitFor polls for the page's import result.
 */
using System;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Android.App;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using ByMeConfigurator.Droid;
using ByMeConfigurator.Droid.UI;
using ByMeConfigurator.Droid.UI.Drawer.Gateways;
using Device;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ByMeConfigurator.Tests
{
    [Collection("Loopback gateways")]
    public class BackupJobsTests : AppTest
    {
        /// <summary>
        /// The backup menu keeps MTS backups here, under the plant, model and gateway folders. Test
        /// names below start with the same parts: plant-0004_mts10_GW0000000004_gw04_.
        /// </summary>
        string LocalBackups => Path.Combine(DataDir, "plant-0004", "mts10", "gw04", "backup");

        void OpenBackupMenu()
        {
            OpenMtsMaintenance("backup_button");
            // The empty-state label shows that the menu has loaded and that no backup exists yet.
            // TakeBackup's count of exactly one file relies on this.
            WaitFor(() => View<TextView>("localBackupInfoTV").Text == "NO BACKUP FOUND");
        }

        string TakeBackup()
        {
            Tap("backupButton");
            Tap("saveButton");
            // Both the file on disk and the screen's LAST BACKUP line are awaited before reading.
            // Single then fails if a second file appeared.
            WaitFor(() => Directory.Exists(LocalBackups) && Directory.GetFiles(LocalBackups).Length == 1 && Screen.Contains("LAST BACKUP"));
            return Directory.GetFiles(LocalBackups).Single();
        }

        // From the app's start, connects to Casa Rossi's AG+; its web app asks for a restore.
        WebView OpenRestoreMenu()
        {
            Start();
            // The first pick opens the first plant and the second opens its first gateway.
            Item("android:list", 0);
            Item("android:list", 0);
            WebView page = null;
            // importPlant is only called once the main screen's web view has a URL, since Js calls
            // into that page.
            WaitFor(() => Activity is MainActivity && (page = Phone.WebView()).Url != null);
            Js("importPlant");
            WaitFor(() => Activity is BackupStrategyMenuActivity);
            return page;
        }

        // A backup of the AG+ kept on the phone, as the backup menu names and keeps it.
        void StoreLivingBackup()
        {
            var stored = Directory.CreateDirectory(Path.Combine(DataDir, "plant-0001", "agx", "gw02", "backup")).FullName;
            // The restore list reads the timestamp from the file name: 2026_01_01_12_00_00 is
            // shown as "2026/01/01 - 12.00.00". The archive holds the gateway's configuration
            // before the tests rename it.
            File.WriteAllBytes(Path.Combine(stored, "plant-0001_agx_GW0000000002_gw02_2026_01_01_12_00_00.tar.gz"), Gateways[0].Backup());
        }

        // The ETPro project file goes to the plant's AG+ gateway; its answer, as the page gets it.
        Func<string> ImportEtpro(byte[] content)
        {
            // DataDir is not created by the test base, so it is made here before the project file
            // is written.
            var file = Path.Combine(Directory.CreateDirectory(DataDir).FullName, "house.zip");
            File.WriteAllBytes(file, content);
            var page = OpenRestoreMenu();
            Tap("importBackupEtproButton");
            Tap("confirmButton");
            Pick(file);
            Tap("saveButton");
            // A function is returned so that each poll reads the page's scripts again. Before any
            // result exists it gives "", so the callers' Contains checks don't throw.
            return () => DeviceHost.EvaluatedJavascript(page).LastOrDefault(js => js.Contains("'etproImportResult'")) ?? "";
        }

        /// <summary>
        /// Reads only the archive's first tar entry, which the tests expect to be the configuration
        /// JSON.
        /// </summary>
        static string ConfigJson(string archive) => new StreamReader(new TarReader(new GZipStream(File.OpenRead(archive), CompressionMode.Decompress)).GetNextEntry().DataStream).ReadToEnd();

        [Fact]
        public void BackupMenuTakesTheGatewaysBackupKeepsItOnThePhoneAndDeletesIt()
        {
            OpenBackupMenu();
            var backup = TakeBackup();
            Assert.StartsWith("plant-0004_mts10_GW0000000004_gw04_", Path.GetFileName(backup));
            // The info label shows the backup's date as dd/MM/yyyy.
            Assert.Contains(DateTime.Now.ToString("dd/MM/yyyy"), View<TextView>("localBackupInfoTV").Text);
            Assert.Equal("MTS10", (string)JObject.Parse(ConfigJson(backup))["model"]);

            Tap("deleteBackupButton");
            // Delete asks for confirmation on a screen naming the gateway's DUID; saveButton
            // confirms it.
            WaitForText("DUID: GW0000000004");
            Tap("saveButton");
            WaitFor(() => Directory.GetFiles(LocalBackups).Length == 0 && View<TextView>("localBackupInfoTV").Text == "NO BACKUP FOUND");
        }

        [Fact]
        public void BackupMenuUploadsTheBackupToTheCloudListsAndDownloadsIt()
        {
            OpenBackupMenu();
            var local = TakeBackup();
            var bytes = File.ReadAllBytes(local);

            Tap("saveBackupOnCloudButton");
            WaitForText("\"Saved\"");
            // The cloud keys the file by the same plant, model and gateway path as the local
            // folder.
            var cloudFile = Cloud.Store.Files["bck/plant-0004/mts10/gw04"];
            Assert.Equal(Path.GetFileName(local), cloudFile.Name);
            Assert.Equal(bytes, cloudFile.Data);
            Tap("saveButton");
            WaitFor(() => View<TextView>("cloudBackupInfoTV").Text.StartsWith("LAST BACKUP"));

            // The local copy is removed first, so the byte comparison below proves the download
            // recreated it.
            File.Delete(local);
            Tap("downloadBackupFromCloudButton");
            WaitForText("\"Saved\"");
            Assert.Equal(bytes, File.ReadAllBytes(local));
        }

        [Fact]
        public void BackupMenuOfAGatewayWithoutTheConfigurationCategoryShowsTheConnectionError()
        {
            // Without the ConfGateway category the menu cannot use the gateway, so it shows the
            // connection error.
            Mts.Config.SFCategories.Remove("ConfGateway");
            OpenMtsMaintenance("backup_button");
            WaitForText(GetString(Resource.String.gateway_connection_error));
        }

        [Fact]
        public void BackupMenuSavesTheBackupToADocument()
        {
            OpenBackupMenu();
            var local = TakeBackup();

            Tap("exportBackupToFile");
            // The document picker is offered the local backup's name as its title. Answering with
            // a path writes the backup there.
            WaitFor(() => Activity is ExternalActivity picker && picker.IsDocumentPicker && picker.Title == Path.GetFileName(local));
            var document = Path.Combine(DataDir, "document.tar.gz");
            ((ExternalActivity)Activity).Answer(document);
            WaitForText("\"Saved\"");
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(document));
        }

        [Fact]
        public void BackupMenuNineTapsListTheBackupFolders()
        {
            OpenBackupMenu();
            var local = TakeBackup();
            // Nine taps on the hidden area reveal the debug text that lists the backup folders.
            for (int i = 0; i < 9; i++)
            {
                Tap("debugLL");
            }
            WaitFor(() => View<TextView>("tv_debug").Text.Contains("backup") && View<TextView>("tv_debug").Text.Contains(Path.GetFileName(local)));
        }

        [Fact]
        public void RestoringAStoredBackupBringsTheGatewaysConfigurationBack()
        {
            StoreLivingBackup();
            // The rename happens after the backup was stored, so only a restore can bring back
            // "Gateway Living".
            Gateways[0].Config.Name = "Renamed";

            OpenRestoreMenu();
            Tap("importBackupButton");
            WaitForText("text1 \"gw02\"");
            WaitForText("\"2026/01/01 - 12.00.00\"");
            Tap("exportButton");
            Tap("saveButton");
            WaitForText(GetString(Resource.String.backup_import_success).ToUpperInvariant());
            Assert.Equal("Gateway Living", Gateways[0].Config.Name);
        }

        [Fact]
        public void CloningAPlantFromAStoredBackupKeepsTheGatewaysPlantAndName()
        {
            StoreLivingBackup();
            var texts = Gateways[0].Config.CustomTexts;
            // The original texts are kept above. The clone must bring them back while leaving the
            // new name "Renamed" in place.
            Gateways[0].Config.CustomTexts = new JObject { ["scene1"] = "Changed" };
            Gateways[0].Config.Name = "Renamed";

            OpenRestoreMenu();
            Tap("cloneFromBackupButton");
            Tap("exportButton");
            Tap("saveButton");
            WaitForText(GetString(Resource.String.backup_import_success).ToUpperInvariant());
            Assert.True(JToken.DeepEquals(texts, Gateways[0].Config.CustomTexts));
            Assert.Equal("Renamed", Gateways[0].Config.Name);
        }

        [Fact]
        public void ARestoreConfirmedAfterTheDelayedDetachOfTheMainScreenSucceeds()
        {
            StoreLivingBackup();
            Gateways[0].Config.Name = "Renamed";
            // The main screen detaches its gateway this long after it stops (30 s as shipped), while the restore screen uses that connection.
            MainActivity.DelayedDetachTimeoutMillis = 3000;
            try
            {
                OpenRestoreMenu();
                Tap("importBackupButton");
                View<View>("exportButton");
                // Waits longer than the shortened 3000 ms delay, so the main screen's detach has
                // fired before the restore is confirmed.
                Thread.Sleep(3500);
            }
            finally
            {
                // The delay is static, so it is set back to the shipped value for the tests that
                // follow in the same process.
                MainActivity.DelayedDetachTimeoutMillis = 30000;
            }
            Tap("exportButton");
            Tap("saveButton");
            WaitForText(GetString(Resource.String.backup_import_success).ToUpperInvariant());
            Assert.Equal("Gateway Living", Gateways[0].Config.Name);
        }

        [Fact]
        public void EtproImportReportsTheImportedProjectToTheWebApp()
        {
            var project = new MemoryStream();
            using (var zip = new ZipArchive(project, ZipArchiveMode.Create))
            {
                // A zip holding one empty house.knxproj entry. The gateway answers 200, naming the
                // project, and the app returns to the main screen.
                zip.CreateEntry("house.knxproj");
            }
            var result = ImportEtpro(project.ToArray());
            WaitFor(() => result().Contains("\"statusCode\":200") && result().Contains("house.knxproj") && Activity is MainActivity);
        }

        [Fact]
        public void AnEtproFileTheGatewayRejectsShowsTheError()
        {
            // Bytes that are not a zip make the gateway answer 422 with GW_ETPRO_INVALID_FILE.
            var result = ImportEtpro(Encoding.UTF8.GetBytes("not a project"));
            WaitFor(() => result().Contains("\"statusCode\":422") && result().Contains("GW_ETPRO_INVALID_FILE") && Activity is MainActivity);
        }
    }
}
