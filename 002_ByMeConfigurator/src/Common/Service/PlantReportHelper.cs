/*
 * Builds a plain-text plant report one section at a time, each public method returning a finished
 * block of text. Most charts open with a blank line, a long separator, the upper-cased title and a
 * second separator, then add rows built from small format helpers whose marker lengths set every
 * indentation width. The environment-tree charts share the recursive printEnvironments walker and
 * pass it a callback that lists the devices or applications of each environment. Environment paths
 * such as "Home > Kitchen" come from printEnvironmentsPath climbing ParentId links. Several charts
 * sort the AgInfo lists they receive in place by Id, so later calls on the same object see that
 * order.
 */
#region Using Directives

using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using System;
using System.Collections.Generic;

#endregion

namespace ByMeConfigurator.Common.Service
{
    public class PlantReportHelper
    {
        #region Fields

        /// <summary>
        /// Indents each device property row in getPlantChart.
        /// </summary>
        private const string tab = "\t";

        /// <summary>
        /// Platform line ending, read once when the type is first used and appended wherever a row
        /// ends.
        /// </summary>
        private static string newLine = Environment.NewLine;

        #endregion

        #region Methods

        /// <summary>
        /// Invariant upper-casing gives the same title in any culture. The trailing line break puts
        /// the next separator on its own line.
        /// </summary>
        public static string chartTitle(string title)
        {
            return title.ToUpperInvariant() + newLine;
        }

        /// <summary>
        /// Ends with a line break, so it can sit directly between title rows.
        /// </summary>
        public static string longSeparator()
        {
            return "===================================================================================================================" + newLine;
        }

        /// <summary>
        /// Has no trailing line break, so callers append their own line breaks after it.
        /// </summary>
        public static string shortSeparator()
        {
            return "--------------------------------------------------------------------------------------------------------------";
        }

        /// <summary>
        /// Produces "Name: Value" plus an optional line break. For example, propertyString("id",
        /// "7", false) gives "id: 7", which printApplication embeds inline. A null value
        /// concatenates as an empty string.
        /// </summary>
        public static string propertyString(string propertyName, string propertyValue, bool addNewLine = true)
        {
            return propertyName + ": " + propertyValue + (addNewLine ? newLine : "");
        }

        /// <summary>
        /// Joins a timestamp in the logger's filename format with the plant UID and name, separated
        /// by underscores. No extension is added.
        /// </summary>
        public static string getSuggestedFileName(Plant plant)
        {
            return DateTime.Now.ToString(PCLLogger.LogFilenameFormat) + "_" + plant.PlantUID + "_" + plant.PlantName;
        }

        /// <summary>
        /// Its Length (5) is the unit of indentation across the report, so changing this text
        /// shifts every nested row.
        /// </summary>
        public static string agEnvironmentMarker()
        {
            return "|>>> ";
        }

        /// <summary>
        /// Prefix for an item row beneath an environment. It has the same width as the environment
        /// marker, so the columns line up.
        /// </summary>
        public static string agEnvironmentItemMarker()
        {
            return "|--- ";
        }

        public static string agEnvironmentPathSeparator()
        {
            return " > ";
        }

        /// <summary>
        /// Returns length spaces. A length of zero or less gives an empty string. For example,
        /// spacerString(5) matches the width of one marker.
        /// </summary>
        public static string spacerString(int length)
        {
            string space = "";
            for (int i = 0; i < length; i++)
            {
                space += " ";
            }
            return space;
        }

        /// <summary>
        /// Depth-first walk that prints an environment line, then the callback's items for it, then
        /// every child one level deeper. The prefix is blank marker-width padding for each level
        /// above, then the marker on the last level. At tabLevel 2 this gives five spaces,
        /// "|&gt;&gt;&gt; " and the name. Level 0 has no prefix. Recursion stops only at
        /// environments that no other environment names as parent.
        /// </summary>
        private static string printEnvironments(AgEnvironment parentEnvironment, AgInfo agInfoReport, int tabLevel, Func<int, AgEnvironment, AgInfo, string> printBaseFunction)
        {
            string result = "";

            for (int i = 0; i < tabLevel; i++)
            {
                result += (i == tabLevel-1) ? agEnvironmentMarker() : spacerString(agEnvironmentMarker().Length);
            }

            result += parentEnvironment.Name + newLine;
            result += printBaseFunction(tabLevel, parentEnvironment, agInfoReport);

            AgEnvironment child = null;
            // Excluding the parent's own Id keeps a root, whose ParentId equals its Id, from being
            // listed as its own child. FindAll keeps list order, so children come out in the Id
            // order sorted by the caller.
            List<AgEnvironment> children = agInfoReport.Environments.FindAll(e => e.Id != parentEnvironment.Id && e.ParentId == parentEnvironment.Id);

            for (int i = 0; i < children.Count; i++)
            {
                child = children[i];
                result += printEnvironments(child, agInfoReport, tabLevel + 1, printBaseFunction);
            }

            return result;
        }

        /// <summary>
        /// Builds the path from the root down to leafEnvironmentId by recursing up through
        /// ParentId. An unknown Id yields "". Climbing stops at an environment whose ParentId is
        /// its own Id. For example, Kitchen (Id 3, parent 1) under Home (Id 1, parent 1) gives
        /// "Home &gt; Kitchen".
        /// </summary>
        private static string printEnvironmentsPath(AgInfo agInfoReport, int leafEnvironmentId)
        {
            string result = "";
            
            AgEnvironment leaf = agInfoReport.Environments.Find(e => e.Id == leafEnvironmentId);

            if (leaf != null)
            {
                result = leaf.Name + result;
            }
            if (leaf != null && leaf.ParentId != leaf.Id)
            {
                string parentPath = printEnvironmentsPath(agInfoReport, leaf.ParentId);
                // The length check stops a path whose parent Id is not found from starting with "
                // > ".
                result = (parentPath.Length > 0 ? parentPath + agEnvironmentPathSeparator() : "") + result;
            }

            return result;
        }

        /// <summary>
        /// The layout is: blank line, separator, name and UID rows, blank line, current local time,
        /// separator, blank line. The month name in the date follows the current culture.
        /// </summary>
        public static string getReportHeader(Plant plant, string plantNameTitle, string plantUIDTitle, string reportDateTitle)
        {
            string header = newLine + longSeparator();
            header += propertyString(plantNameTitle, plant.PlantName, true);
            header += propertyString(plantUIDTitle, plant.PlantUID, true);
            header += newLine;
            header += propertyString(reportDateTitle, DateTime.Now.ToString("dd MMMM yyyy HH:mm"), true);
            header += longSeparator() + newLine;
            return header;
        }

        /// <summary>
        /// deviceModelFriendlyNames is read by the same index as devicesOfPlant, so it must hold at
        /// least as many entries and in the same order. The null-conditional accesses print an
        /// empty value when DeviceInfo is missing.
        /// </summary>
        public static string getPlantChart(List<ByMeGateway> devicesOfPlant, string titleOfChart, string uidTitle, string modelTitle, string softwareVersionTitle, string hardwareVersionTitle, string firmwareVersionTitle, List<string> deviceModelFriendlyNames)
        {
            string chart = newLine + longSeparator() + chartTitle(titleOfChart) + longSeparator() + newLine;
            for (int i = 0; i < devicesOfPlant.Count; i++)
            {
                var device = devicesOfPlant[i];
                chart += device.DisplayName + newLine;
                chart += tab + propertyString(uidTitle, device.DeviceUID, true);
                chart += tab + propertyString(modelTitle, deviceModelFriendlyNames[i], true);
                chart += tab + propertyString(softwareVersionTitle, device.DeviceInfo?.SoftwareVersion, true);
                chart += tab + propertyString(hardwareVersionTitle, device.DeviceInfo?.HardwareVersion, true);
                // Only devices of the Mts class get a firmware row.
                if (device.DeviceClass == BaseByMeGateway.ModelClass.Mts)
                {
                    chart += tab + propertyString(firmwareVersionTitle, device.DeviceInfo?.AdditionalInfo?.Specific?.FirmwareVersion, true);
                }
                chart += newLine;
            }

            return chart;
        }

        /// <summary>
        /// Returns "" when there are no environments. The root is Environments[0] after sorting,
        /// meaning the lowest Id. Environments that cannot be reached from it through ParentId
        /// links are not printed.
        /// </summary>
        public static string getTopologicalDevicesChart(AgInfo agInfoReport, string titleOfChart)
        {
            if (agInfoReport.Environments == null)
            {
                return "";
            }

            string chart = newLine + longSeparator() + chartTitle(titleOfChart) + longSeparator() + newLine;

            // Sorts the caller's list itself, not a copy, so the order persists in agInfoReport.
            agInfoReport.Environments.Sort(delegate (AgEnvironment a, AgEnvironment b)
            { return a.Id.CompareTo(b.Id); });

            if (agInfoReport.Environments.Count > 0)
            {
                chart += printEnvironments(agInfoReport.Environments[0], agInfoReport, 0, printEnvironmentDevices);
            }

            return chart + newLine;
        }
        
        /// <summary>
        /// FindAll returns a new list, so sorting it leaves agInfo.Devices untouched. The padding
        /// is tabLevel marker widths, which places the item marker under the environment name. At
        /// tabLevel 1, "|&gt;&gt;&gt; Kitchen" is followed by five spaces, "|--- 1.1.3 - Name", and
        /// then the description pushed five spaces further.
        /// </summary>
        private static string printEnvironmentDevices(int tabLevel, AgEnvironment environment, AgInfo agInfo)
        {
            string result = "";

            List<AgDevice> devices = agInfo.Devices.FindAll(d => d.EnvironmentId == environment.Id);
            devices.Sort(delegate (AgDevice a, AgDevice b)
            { return a.Id.CompareTo(b.Id); });

            string deviceIndentation = "";
            for (int i = 0; i < tabLevel; i++)
            {
                deviceIndentation += spacerString(agEnvironmentMarker().Length);
            }
            foreach (var device in devices)
            {
                result += deviceIndentation + agEnvironmentItemMarker() + device.PhysicalAddress + " - " + device.Name + newLine;
                result += deviceIndentation + spacerString(agEnvironmentItemMarker().Length) + device.Description + newLine;
            }

            return result;
        }

        /// <summary>
        /// Same tree walk as the devices chart, but with applications listed under each
        /// environment.
        /// </summary>
        public static string getTopologicalApplicationsChart(AgInfo agInfoReport, string titleOfChart)
        {
            if (agInfoReport.Environments == null)
            {
                return "";
            }

            string chart = newLine + longSeparator() + chartTitle(titleOfChart) + longSeparator() + newLine;

            // Sorts the caller's environment list in place, just as the devices chart does.
            agInfoReport.Environments.Sort(delegate (AgEnvironment a, AgEnvironment b)
            { return a.Id.CompareTo(b.Id); });

            if (agInfoReport.Environments.Count > 0)
            {
                chart += printEnvironments(agInfoReport.Environments[0], agInfoReport, 0, printEnvironmentApplications);
            }

            return chart + newLine;
        }

        /// <summary>
        /// Lists the applications whose EnvironmentId matches, in Id order, each on one row
        /// indented the same way as device rows.
        /// </summary>
        private static string printEnvironmentApplications(int tabLevel, AgEnvironment environment, AgInfo agInfo)
        {
            string result = "";

            List<AgApplication> applications = agInfo.Applications.FindAll(a => a.EnvironmentId == environment.Id);
            applications.Sort(delegate (AgApplication a, AgApplication b)
            { return a.Id.CompareTo(b.Id); });

            string deviceIndentation = "";
            for (int i = 0; i < tabLevel; i++)
            {
                deviceIndentation += spacerString(agEnvironmentMarker().Length);
            }
            foreach (var application in applications)
            {
                result += deviceIndentation + agEnvironmentItemMarker() + printApplication(application) + newLine;
            }

            return result;
        }

        /// <summary>
        /// Formats an application as "[id: 12] Lights", with the id part built by propertyString
        /// without a line break.
        /// </summary>
        private static string printApplication(AgApplication application)
        {
            return "[" + propertyString("id", application.Id.ToString(), false) + "] " + application.Name;
        }

        /// <summary>
        /// Applications are sorted in place by Id, then the editors of each application are
        /// collected under that application's Category. Within a category, editors follow
        /// application Id order and then the Editor list order. A category whose applications have
        /// no editors still gets a heading with no rows.
        /// </summary>
        public static string getEditorApplicationsChart(AgInfo agInfoReport, string titleOfChart)
        {
            if (agInfoReport.Applications == null)
            {
                return "";
            }

            string result = newLine + longSeparator() + chartTitle(titleOfChart) + longSeparator() + newLine;

            agInfoReport.Applications.Sort(delegate (AgApplication a, AgApplication b)
            { return a.Id.CompareTo(b.Id); });

            Dictionary<string, List<AgEditor>> orderEditorsByApplicationsCategory = new Dictionary<string, List<AgEditor>>();

            // Reassigned for every application, so the initial empty list is never read.
            List<AgEditor> editorsInAppsCategory = new List<AgEditor>();
            foreach (AgApplication app in agInfoReport.Applications)
            {
                if (!orderEditorsByApplicationsCategory.ContainsKey(app.Category))
                {
                    orderEditorsByApplicationsCategory[app.Category] = new List<AgEditor>();
                }

                editorsInAppsCategory = agInfoReport.Editor.FindAll(e => e.ApplicationId == app.Id);

                foreach (AgEditor editor in editorsInAppsCategory)
                {
                    orderEditorsByApplicationsCategory[app.Category].Add(editor);
                }
            }

            // Categories are printed in the order the dictionary enumerates its keys.
            if (orderEditorsByApplicationsCategory.Keys.Count > 0)
            {
                // Format: [applicationID.groupID] Editor name - Environment path
                foreach (string category in orderEditorsByApplicationsCategory.Keys)
                {
                    result += category + newLine;
                    foreach (var editor in orderEditorsByApplicationsCategory[category])
                    {
                        // Example row: "[4.2] Dimmer - Home > Kitchen", built from the application
                        // and group Ids and the editor's environment path.
                        result += "[" + editor.ApplicationId.ToString() + "." + editor.GroupId.ToString() + "] " + editor.Name + " - " + printEnvironmentsPath(agInfoReport, editor.EnvironmentId) + newLine;
                    }
                    result += newLine;
                }
            }

            return result;
        }

        /// <summary>
        /// Groups the Id-sorted applications by Category, then prints each category heading
        /// followed by the detailed block of every application in it. All captions and the
        /// true/false words come from the caller.
        /// </summary>
        public static string getApplicationsChart(AgInfo agInfoReport, string titleOfChart, string categoryNameTitle, string categoryTypeTitle, string environmentTitle, string hiddenApplicationTitle, string groupsListTitle, 
            string groupTitle, string groupNameTitle, string groupsAddressesListTitle, string functionalBlocksListTitle, string trueValueString, string falseValueString)
        {
            if (agInfoReport.Applications == null)
            {
                return "";
            }

            string result = newLine + longSeparator() + chartTitle(titleOfChart) + longSeparator() + newLine;

            agInfoReport.Applications.Sort(delegate (AgApplication a, AgApplication b)
            { return a.Id.CompareTo(b.Id); });

            Dictionary<string, List<AgApplication>> orderApplicationsByCategory = new Dictionary<string, List<AgApplication>>();

            // Applications of one category keep the Id order from the sort above.
            foreach (AgApplication app in agInfoReport.Applications)
            {
                if (!orderApplicationsByCategory.ContainsKey(app.Category))
                {
                    orderApplicationsByCategory[app.Category] = new List<AgApplication>();
                }

                orderApplicationsByCategory[app.Category].Add(app);
            }

            if (orderApplicationsByCategory.Keys.Count > 0)
            {
                foreach (string category in orderApplicationsByCategory.Keys)
                {
                    result += category + newLine;
                    // Print every application detail under category printout
                    foreach (var app in orderApplicationsByCategory[category])
                    {
                        result += printDetailedApplication(agInfoReport, app, categoryNameTitle, categoryTypeTitle, environmentTitle, hiddenApplicationTitle, groupsListTitle,
                            groupTitle, groupNameTitle, groupsAddressesListTitle, functionalBlocksListTitle, trueValueString, falseValueString);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Indentation runs in marker-width steps: one step for properties, two for groups and
        /// functional blocks, three for group addresses and device descriptions. The block ends
        /// with an indented short separator and a blank line.
        /// </summary>
        private static string printDetailedApplication(AgInfo agInfoReport, AgApplication application, string categoryNameTitle, string categoryTypeTitle, string environmentTitle, string hiddenApplicationTitle,
            string groupsListTitle, string groupTitle, string groupNameTitle, string groupsAddressesListTitle, string functionalBlocksListTitle, string trueValueString, string falseValueString)
        {
            string result = spacerString(agEnvironmentMarker().Length) + propertyString(categoryNameTitle, printApplication(application), true);
            result += spacerString(agEnvironmentMarker().Length) + propertyString(categoryTypeTitle, application.ChannelName, true);
            result += spacerString(agEnvironmentMarker().Length) + propertyString(environmentTitle, printEnvironmentsPath(agInfoReport, application.EnvironmentId), true);
            // The Hidden flag is shown as the caller's true or false word, upper-cased.
            result += spacerString(agEnvironmentMarker().Length) + propertyString(hiddenApplicationTitle, application.Hidden ? trueValueString.ToUpperInvariant() : falseValueString.ToUpperInvariant(), true) + newLine;

            // An empty value leaves a "Title: " line that serves as a list heading.
            result += spacerString(agEnvironmentMarker().Length) + propertyString(groupsListTitle, "", true);
            foreach (var group in application.Groups)
            {
                result += spacerString(agEnvironmentMarker().Length) + spacerString(agEnvironmentMarker().Length) + propertyString(groupTitle, group.Id.ToString(), true);
                result += spacerString(agEnvironmentMarker().Length) + spacerString(agEnvironmentMarker().Length) + propertyString(groupNameTitle, group.Name.ToString(), true);
                result += spacerString(agEnvironmentMarker().Length) + spacerString(agEnvironmentMarker().Length) + propertyString(groupsAddressesListTitle, "", true);
                foreach (var groupAddress in group.GroupAddresses)
                {
                    result += spacerString(agEnvironmentMarker().Length) + spacerString(agEnvironmentMarker().Length) + spacerString(agEnvironmentMarker().Length) +
                        groupAddress.Address + " (" + groupAddress.AddressKnx + ") - " + groupAddress.DptxName + " - " + groupAddress.Dpt + newLine;
                }
            }
            result += newLine;

            result += spacerString(agEnvironmentMarker().Length) + propertyString(functionalBlocksListTitle, "", true);
            AgDevice device = null;
            foreach (var group in application.Groups)
            {
                foreach (var fb in group.FunctionalBlocks)
                {
                    // Functional blocks whose DeviceId matches no device are left out of the
                    // listing.
                    device = agInfoReport.Devices.Find(d => d.Id == fb.DeviceId);
                    if (device != null)
                    {
                        result += spacerString(agEnvironmentMarker().Length) + spacerString(agEnvironmentMarker().Length) + device.PhysicalAddress + " (" + device.PhysicalAddressKnx  + ") - " 
                            + propertyString(fb.FbIndex.ToString(), fb.Name, true);
                        result += spacerString(agEnvironmentMarker().Length) + spacerString(agEnvironmentMarker().Length) + spacerString(agEnvironmentMarker().Length) + device.Description + newLine;
                    }
                }
            }
            result += spacerString(agEnvironmentMarker().Length) + shortSeparator() + newLine + newLine;

            return result;
        }

        /// <summary>
        /// Returns "" when Scenes is null. Otherwise it sorts the scenes in place by Id and appends
        /// one block per scene.
        /// </summary>
        public static string getScenariosChart(AgInfo agInfoReport, string titleOfChart, string sceneNameTitle, string environmentNameTitle, string knxIntegrationTitle, string knxIntegrationEnabledTitle, 
            string knxIntegrationGroupAddressTitle, string knxIntegrationSceneNumber, string envolvedApplicationsListTitle, string trueBooleanStringValue, string falseBooleanStringValue)
        {
            if (agInfoReport.Scenes == null)
            {
                return "";
            }

            string result = newLine + longSeparator() + chartTitle(titleOfChart) + longSeparator() + newLine;

            agInfoReport.Scenes.Sort(delegate (AgScene a, AgScene b)
            { return a.Id.CompareTo(b.Id); });

            foreach (var scenario in agInfoReport.Scenes)
            {
                result += printScene(agInfoReport, scenario, sceneNameTitle, environmentNameTitle, knxIntegrationTitle, knxIntegrationEnabledTitle, knxIntegrationGroupAddressTitle, knxIntegrationSceneNumber, envolvedApplicationsListTitle,
                        trueBooleanStringValue, falseBooleanStringValue);
            }

            return result;
        }

        /// <summary>
        /// The scene's label comes from the application whose Id equals scene.ApplicationId. Nested
        /// rows are indented by the item-marker width. Every Id in scene.Applications is looked up
        /// and printed with its environment path.
        /// </summary>
        private static string printScene(AgInfo agInfoReport, AgScene scene, string sceneNameTitle, string environmentNameTitle, string knxIntegrationTitle,
            string knxIntegrationEnabledTitle, string knxIntegrationGroupAddressTitle, string knxIntegrationSceneNumber, string envolvedApplicationsListTitle, string trueBooleanStringValue, string falseBooleanStringValue)
        {
            string result = "";

            result += propertyString(sceneNameTitle, printApplication(agInfoReport.Applications.Find(a => a.Id == scene.ApplicationId)), true);
            result += propertyString(environmentNameTitle, printEnvironmentsPath(agInfoReport, scene.EnvironmentId), true) + newLine;
            
            result += propertyString(knxIntegrationTitle, "", true);
            // Enabled is shown as the caller's upper-cased true or false word.
            result += spacerString(agEnvironmentItemMarker().Length) + propertyString(knxIntegrationEnabledTitle, scene.IntegrationKnx.Enabled ? trueBooleanStringValue.ToUpperInvariant() : falseBooleanStringValue.ToUpperInvariant(), true);
            result += spacerString(agEnvironmentItemMarker().Length) + propertyString(knxIntegrationGroupAddressTitle, scene.IntegrationKnx.GoAddress + " (" + scene.IntegrationKnx.GoAddressKnx + ")", true);
            result += spacerString(agEnvironmentItemMarker().Length) + propertyString(knxIntegrationSceneNumber, scene.IntegrationKnx.Number.ToString(), true) + newLine;

            result += propertyString(envolvedApplicationsListTitle, "", true);
            AgApplication application = null;
            // Involved applications print in the order of scene.Applications, not in Id order.
            foreach (long applicationId in scene.Applications)
            {
                application = agInfoReport.Applications.Find(a => a.Id == applicationId);
                result += spacerString(agEnvironmentItemMarker().Length) + printApplication(application) + " - " + printEnvironmentsPath(agInfoReport, application.EnvironmentId) + newLine;
            }

            // The short separator plus two line breaks leaves a blank line before the next scene.
            result += shortSeparator() + newLine + newLine;

            return result;
        }
        #endregion
    }
}
