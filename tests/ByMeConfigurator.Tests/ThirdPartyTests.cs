/*
 * UI tests of third-party client management on the MTS gateway, reached from its maintenance
 * screen. Most tests open the client list, where the existing "Kitchen speaker" client is shown,
 * act through the UI and then check the gateway. Element reads one element value of a named system
 * function while holding a lock on Mts.Config. The tests cover the client count sent to the cloud,
 * adding with a setup code, renaming, deleting, refusing an empty name and a gateway without the
 * ThirdParty category.
 */
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android.Widget;
using ByMeConfigurator.Droid;
using Xunit;

namespace ByMeConfigurator.Tests
{
    [Collection("Loopback gateways")]
    public class ThirdPartyTests : AppTest
    {
        [Fact]
        public void ListShowsTheClientsAndSendsTheirCountToTheCloud()
        {
            OpenClientList();
            // The cloud file is keyed by the gateway's serial and is waited for before its content
            // is checked.
            WaitFor(() => Cloud.Store.Files.ContainsKey("thirdpartyclient/GW0000000004"));
            // The uploaded JSON must give one client for Google Home.
            Assert.Contains("{\"vendor\":\"Google Home\",\"clients\":1}", Encoding.UTF8.GetString(Cloud.Store.Files["thirdpartyclient/GW0000000004"].Data));
        }

        [Fact]
        public async Task AddShowsTheSetupCodeUntilTheGatewayAssociatesTheClient()
        {
            OpenClientList();
            Tap("BottomButton");
            Tap("VendorsTV");
            // Picks the entry at index 1 of the vendor dialog, and the next line checks that it is
            // Google Home.
            Item("dialogListView", 1);
            WaitForText("VendorsTV \"Google Home\"");
            Type("ClientNameET", "Living speaker");
            Tap("SaveButton");
            WaitForText("PendingClientAssociationFragment");
            // The setup code shown on screen must equal the one the gateway holds in its SetupCode
            // element.
            WaitForText("\"" + Element("Google Home", "SFE_State_SetupCode") + "\"");

            // The gateway associates the pending client, returning the new client id.
            string clientId = await Mts.AssociatePendingClientAsync("Google Home");
            // Both are required: the pending screen has closed and the new name is listed.
            WaitFor(() => !Screen.Contains("PendingClientAssociationFragment") && Screen.Contains("\"Living speaker\""));
            Assert.Contains("{\"clientid\":\"" + clientId + "\",\"displayname\":\"Living speaker\"}", Element("Google Home", "SFE_State_AssociatedClients"));
        }

        [Fact]
        public void RenameChangesTheClientsNameOnTheGateway()
        {
            OpenClientList();
            Tap("editButton");
            Type("et_thirdPartyClientName", "Kitchen hub");
            Tap("button_add_third_party_client");
            WaitForText("\"Kitchen hub\"");
            Assert.Contains("\"displayname\":\"Kitchen hub\"", Element("Google Home", "SFE_State_AssociatedClients"));
        }

        [Fact]
        public void DeleteRemovesTheClientFromTheGateway()
        {
            OpenClientList();
            Tap("deleteButton");
            // The confirmation checkbox is ticked before the Delete button is pressed.
            Tap("dialogConfirmCB");
            DialogButton(GetString(Resource.String.delete));
            // "[]" is an empty JSON array, so the gateway holds no associated clients.
            WaitFor(() => Element("Google Home", "SFE_State_AssociatedClients") == "[]");
            WaitFor(() => !Screen.Contains("Kitchen speaker"));
        }

        [Fact]
        public void AnEmptyClientNameIsRefused()
        {
            OpenClientList();
            Tap("BottomButton");
            // A name of a single space counts as empty.
            Type("ClientNameET", " ");
            Tap("SaveButton");
            Assert.Equal(GetString(Resource.String.thirdparty_invalidclientname), View<EditText>("ClientNameET").Error);
            Assert.Equal("", Element("Alexa", "SFE_State_SetupCode"));
        }

        [Fact]
        public void AGatewayWithoutThirdPartyFunctionsShowsTheUnsupportedMessage()
        {
            // ConfGateway only, as the VGIP.
            Mts.Config.SFCategories.Remove("ThirdParty");
            // The ThirdParty category is removed before the screen opens, so the unsupported
            // message is shown instead of the list.
            OpenMtsMaintenance("thirdparty_button");
            WaitForText(GetString(Resource.String.thirdparty_notsupported));
        }

        void OpenClientList()
        {
            OpenMtsMaintenance("thirdparty_button");
            WaitForText("\"Kitchen speaker\"");
        }

        string Element(string vendor, string sfeType)
        {
            // The lock is held while Mts.Config's collections are searched. Single throws if the
            // vendor or element type is missing or repeated.
            lock (Mts.Config)
            {
                return Mts.Config.SystemFunctions.Single(sf => sf.Name == vendor).Elements.Single(e => e.SFEType == sfeType).Value;
            }
        }
    }
}
