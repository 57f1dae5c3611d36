/*
 * Drives the logic-program screens of the MTS maintenance menu through the AppTest helpers,
 * against the loopback gateways and an in-process cloud store. Each test seeds either
 * Cloud.Store.Files or Mts.Config.LogicalPrograms, reaches its screen through OpenMenu, taps
 * through it and closes the result screen with WaitForMessage. It then checks the cloud files, the
 * files under DataDir or the gateway's program list. Program returns the same gzip bytes on every
 * call, so downloaded and uploaded copies can be compared byte for byte with it.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Android.App;
using ByMeConfigurator.Droid;
using ByMeConfigurator.Droid.UI.Drawer.Other;
using Cloud;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ByMeConfigurator.Tests
{
    [Collection("Loopback gateways")]
    public class LogicProgramTests : AppTest
    {
        /// <summary>
        /// The place under DataDir where the app keeps the gateway's program: the download test
        /// reads it and the upload test writes it. Its plant-0004 and gw04 parts match the cloud
        /// keys used below.
        /// </summary>
        static readonly string SavedProgram = Path.Combine("plant-0004", "gw04", "LME", "LUMconfiguration.tar.gz");

        [Fact]
        public void GatewayLogicsSavesTheGatewaysDescriptionAndSendsItToTheCloud()
        {
            OpenMenu("buttonGatewayLogics");
            Tap("buttonUpdateDataForLogicsGateway");
            WaitForMessage(GetString(Resource.String.desc_update_repository_import_ok));
            Tap("buttonUpdateDataForLme");
            WaitForMessage(GetString(Resource.String.desc_update_repository_import_ok));
            // The two saves land under the lme/plant-0004/gw04 cloud keys and are checked as
            // substrings of their UTF-8 text.
            Assert.Contains("\"duid\":\"GW0000000004\"", CloudFile("lme/plant-0004/gw04/desc"));
            Assert.Contains("\"dptx\":\"DPT_Switch\"", CloudFile("lme/plant-0004/gw04/dptx"));
        }

        [Fact]
        public void LogicEditorDownloadsTheGatewaysProgramFromTheCloud()
        {
            // Seeded before the menu opens, so the download finds a program under the gateway's
            // key.
            Cloud.Store.Files["lme/plant-0004/gw04/program"] = new CloudFile { Name = "LUMconfiguration.tar.gz", Data = Program() };
            OpenMenu("buttonLogicsEditor");
            Tap("download_application_button");
            WaitForMessage(GetString(Resource.String.fragment_lme_download_description));
            Assert.Equal(Program(), File.ReadAllBytes(Path.Combine(DataDir, SavedProgram)));
        }

        [Fact]
        public void LogicEditorDownloadsTheLogicUnitsProgramsIntoThePickedFolder()
        {
            // A program stored under the ul-04 logic unit's key; the app saves it in the picked
            // folder as "0xul-04.zip".
            Cloud.Store.Files["lme/plant-0004/gw04/ul-04/program"] = new CloudFile { Name = "program.zip", Data = Program() };
            OpenMenu("buttonLogicsEditor");
            Tap("download_applications_button");
            DialogButton(GetString(Resource.String.fragment_device_change_name_button_ok));
            // The app asks for a folder through the tree-picker intent, and the test answers with
            // a folder it creates under DataDir.
            WaitFor(() => (Activity as ExternalActivity)?.Action == "android.intent.action.OPEN_DOCUMENT_TREE");
            ((ExternalActivity)Activity).Answer(Directory.CreateDirectory(Path.Combine(DataDir, "picked")).FullName);
            // One line per logic unit: " * ", the unit id, ": " and the uppercased "downloaded"
            // text.
            WaitForMessage(" * ul-04: " + GetString(Resource.String.downloaded).ToUpperInvariant());
            Assert.Equal(Program(), File.ReadAllBytes(Path.Combine(DataDir, "picked", "0xul-04.zip")));
        }

        [Fact]
        public void AProgramMissingInTheCloudShowsItsMessage()
        {
            OpenMenu("buttonLogicsEditor");
            Tap("download_application_button");
            // Nothing is seeded under the program key, so the cloud has no package and the app
            // shows this message in upper case.
            WaitForMessage(GetString(Resource.String.ERROR_LOGICS_PACKAGE_NOT_FOUND).ToUpperInvariant());
        }

        [Fact]
        public void UploadImportsTheSavedProgramIntoTheGateway()
        {
            // The folders are created first, since WriteAllBytes fails when they are missing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(DataDir, SavedProgram)));
            File.WriteAllBytes(Path.Combine(DataDir, SavedProgram), Program());
            OpenMenu("buttonLogicsGateway");
            Tap("upload_lme_button");
            Tap("dialogConfirmCB");
            DialogButton(GetString(Resource.String.fragment_device_change_name_button_ok));
            WaitForMessage(GetString(Resource.String.fragment_configurations_operations_success_message));
            Assert.NotNull(LmeProgram());
        }

        [Fact]
        public void DeleteRemovesTheGatewaysLmeProgram()
        {
            // A disabled LME entry with id 1 gives the delete button something to remove.
            Mts.Config.LogicalPrograms.Add(new JObject { ["id"] = 1, ["source"] = "LME", ["enabled"] = false });
            OpenMenu("buttonLogicsGateway");
            Tap("delete_lme_button");
            WaitForMessage(GetString(Resource.String.fragment_configurations_operations_success_message));
            Assert.Null(LmeProgram());
        }

        [Fact]
        public void ConflictingProgramsAreListedAndTheEnabledOneBecomesActive()
        {
            // The same disabled LME entry with id 1; the conflict check lists it against the ETS
            // entry that also has id 1.
            Mts.Config.LogicalPrograms.Add(new JObject { ["id"] = 1, ["source"] = "LME", ["enabled"] = false });
            OpenMenu("buttonLogicsGateway");
            Tap("check_conflitcs_button");
            WaitForText("TextView name \"Ceiling light\"");
            // Ticking the row and executing makes the LME program enabled and the conflicting ETS
            // program with id 1 disabled.
            Tap("checkbox");
            Tap("execute_button");
            WaitFor(() => Activity is MessageActivity);
            Assert.True((bool)LmeProgram()["enabled"]);
            Assert.False((bool)Mts.Config.LogicalPrograms.First(p => (int)p["id"] == 1 && (string)p["source"] == "ETS")["enabled"]);
        }

        void OpenMenu(string button)
        {
            // Every test reaches its screen through the logical-programs button of MTS
            // maintenance.
            OpenMtsMaintenance("logicalprograms_button");
            Tap(button);
        }

        // The message screen, closed again.
        void WaitForMessage(string text)
        {
            WaitFor(() => Activity is MessageActivity);
            WaitForText(text);
            Back();
        }

        /// <summary>
        /// Throws KeyNotFoundException if the app never wrote the key.
        /// </summary>
        string CloudFile(string key) => Encoding.UTF8.GetString(Cloud.Store.Files[key].Data);

        JToken LmeProgram()
        {
            lock (Mts.Config)
            {
                // Returns null when no LME entry is left, which the delete test asserts. The list
                // is read under a lock on Mts.Config.
                return Mts.Config.LogicalPrograms.FirstOrDefault(p => (string)p["source"] == "LME");
            }
        }

        static byte[] Program()
        {
            // Read only after the GZipStream is disposed, because disposing writes the gzip
            // footer. ToArray still works on the MemoryStream after it has been closed.
            var data = new MemoryStream();
            using (var gzip = new GZipStream(data, CompressionMode.Compress))
            {
                gzip.Write(Encoding.UTF8.GetBytes("logic program"));
            }
            return data.ToArray();
        }
    }
}
