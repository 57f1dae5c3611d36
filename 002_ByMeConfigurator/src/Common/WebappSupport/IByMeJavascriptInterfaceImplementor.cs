/*
 * Callbacks a web app can raise on the host: startup and drawer events, plant listing, custom-text
 * and backup import or export, and report status and downloads.
 */
namespace ByMeConfigurator.Common.WebappSupport
{
    public interface IByMeJavascriptInterfaceImplementor
    {
        void OnWebappStarted();
        void ToggleDrawer();
        void OnGatewayConfigurationChanged();
        void RequestDiscoveredPlantsList();
        void ExportCustomTexts();
        void ImportCustomTexts();
        void ImportPlantBackup();
        void ReportEtproImportStatus(string content);
        void OnDownloadEtproReport(string filename, string content);
    }
}
