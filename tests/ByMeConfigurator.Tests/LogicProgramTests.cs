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
        static readonly string SavedProgram = Path.Combine("plant-0001", "gw02", "LME", "LUMconfiguration.tar.gz");

        [Fact]
        public void GatewayLogicsSavesTheGatewaysDescriptionAndSendsItToTheCloud()
        {
            OpenMenu("buttonGatewayLogics");
            Tap("buttonUpdateDataForLogicsGateway");
            WaitForMessage(GetString(Resource.String.desc_update_repository_import_ok));
            Tap("buttonUpdateDataForLme");
            WaitForMessage(GetString(Resource.String.desc_update_repository_import_ok));
            Assert.Contains("\"duid\":\"GW0000000002\"", CloudFile("lme/plant-0001/gw02/desc"));
            Assert.Contains("\"dptx\":\"DPT_Switch\"", CloudFile("lme/plant-0001/gw02/dptx"));
        }

        [Fact]
        public void LogicEditorDownloadsTheGatewaysProgramFromTheCloud()
        {
            Cloud.Store.Files["lme/plant-0001/gw02/program"] = new CloudFile { Name = "LUMconfiguration.tar.gz", Data = Program() };
            OpenMenu("buttonLogicsEditor");
            Tap("download_application_button");
            WaitForMessage(GetString(Resource.String.fragment_lme_download_description));
            Assert.Equal(Program(), File.ReadAllBytes(Path.Combine(DataDir, SavedProgram)));
        }

        [Fact]
        public void LogicEditorDownloadsTheLogicUnitsProgramsIntoThePickedFolder()
        {
            Cloud.Store.Files["lme/plant-0001/gw02/ul-02/program"] = new CloudFile { Name = "program.zip", Data = Program() };
            OpenMenu("buttonLogicsEditor");
            Tap("download_applications_button");
            DialogButton(GetString(Resource.String.fragment_device_change_name_button_ok));
            WaitFor(() => (Activity as ExternalActivity)?.Action == "android.intent.action.OPEN_DOCUMENT_TREE");
            ((ExternalActivity)Activity).Answer(Directory.CreateDirectory(Path.Combine(DataDir, "picked")).FullName);
            WaitForMessage(" * ul-02: " + GetString(Resource.String.downloaded).ToUpperInvariant());
            Assert.Equal(Program(), File.ReadAllBytes(Path.Combine(DataDir, "picked", "0xul-02.zip")));
        }

        [Fact]
        public void AProgramMissingInTheCloudShowsItsMessage()
        {
            OpenMenu("buttonLogicsEditor");
            Tap("download_application_button");
            WaitForMessage(GetString(Resource.String.ERROR_LOGICS_PACKAGE_NOT_FOUND).ToUpperInvariant());
        }

        [Fact]
        public void UploadImportsTheSavedProgramIntoTheGateway()
        {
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
            Gateways[0].Config.LogicalPrograms.Add(new JObject { ["id"] = 1, ["source"] = "LME", ["enabled"] = false });
            OpenMenu("buttonLogicsGateway");
            Tap("delete_lme_button");
            WaitForMessage(GetString(Resource.String.fragment_configurations_operations_success_message));
            Assert.Null(LmeProgram());
        }

        [Fact]
        public void ConflictingProgramsAreListedAndTheEnabledOneBecomesActive()
        {
            Gateways[0].Config.LogicalPrograms.Add(new JObject { ["id"] = 1, ["source"] = "LME", ["enabled"] = false });
            OpenMenu("buttonLogicsGateway");
            Tap("check_conflitcs_button");
            WaitForText("TextView name \"Ceiling light\"");
            Tap("checkbox");
            Tap("execute_button");
            WaitFor(() => Activity is MessageActivity);
            Assert.True((bool)LmeProgram()["enabled"]);
            Assert.False((bool)Gateways[0].Config.LogicalPrograms.First(p => (int)p["id"] == 1 && (string)p["source"] == "ETS")["enabled"]);
        }

        // The maintenance screen offers logic programs for an MTS only, so the plant's gateway is one here.
        void OpenMenu(string button)
        {
            Gateways[0].Config.Model = "MTS10";
            Cloud.Store.Device("GW0000000002")["model"] = "MTS10";
            Start();
            Item("android:list", 0);
            Tap("info_button");
            Tap("maintainanceButton");
            Tap("logicalprograms_button");
            Tap(button);
        }

        // The message screen, closed again.
        void WaitForMessage(string text)
        {
            WaitFor(() => Activity is MessageActivity);
            WaitForText(text);
            Back();
        }

        string CloudFile(string key) => Encoding.UTF8.GetString(Cloud.Store.Files[key].Data);

        JToken LmeProgram()
        {
            lock (Gateways[0].Config)
            {
                return Gateways[0].Config.LogicalPrograms.FirstOrDefault(p => (string)p["source"] == "LME");
            }
        }

        static byte[] Program()
        {
            var data = new MemoryStream();
            using (var gzip = new GZipStream(data, CompressionMode.Compress))
            {
                gzip.Write(Encoding.UTF8.GetBytes("logic program"));
            }
            return data.ToArray();
        }
    }
}
