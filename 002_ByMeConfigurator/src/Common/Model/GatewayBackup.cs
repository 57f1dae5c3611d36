using System;
using System.Globalization;
using System.IO;

namespace ByMeConfigurator.Common.Model
{
    /// <summary>
    /// A backup file, known by its name "{PlantUID}_{Model}_{DeviceUID}_{DeviceIndex}_{yyyy_MM_dd_HH_mm_ss}.tar.gz"
    /// (the form BackupFilesListAdapter reads, its customId being the DeviceIndex). Other names (e.g. the
    /// cloud's default "CustomBackup_dd-MM-yyyy.tar.gz") give only the date, when their last part is one.
    /// Sorting puts the newest first.
    /// </summary>
    public class GatewayBackup : IComparable<GatewayBackup>
    {
        public const string CreationFormat = "yyyy_MM_dd_HH_mm_ss";

        public GatewayBackup(string fileName)
        {
            string name = Path.GetFileName(fileName);
            int extensionStart = name.IndexOf('.');
            string[] parts = (extensionStart >= 0 ? name.Substring(0, extensionStart) : name).Split('_');
            DateTime creation;
            if (parts.Length >= 10 && DateTime.TryParseExact(string.Join("_", parts, parts.Length - 6, 6), CreationFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out creation))
            {
                PlantUID = parts[0];
                Model = parts[1];
                DeviceUID = parts[2];
                DeviceIndex = parts[3];
            }
            else
            {
                DateTime.TryParseExact(parts[parts.Length - 1], "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out creation);
            }
            Creation = creation;
        }

        public string PlantUID { get; } = string.Empty;

        public string Model { get; } = string.Empty;

        public string DeviceUID { get; } = string.Empty;

        public string DeviceIndex { get; } = string.Empty;

        public DateTime Creation { get; }

        public string CreationDateString() => Creation.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        public string CreationTimeString() => Creation.ToString("HH:mm", CultureInfo.InvariantCulture);

        public string CreationDateAndTimeString(string byWord) => $"{CreationDateString()} {byWord} {CreationTimeString()}";

        public int CompareTo(GatewayBackup other) => other.Creation.CompareTo(this.Creation);

        /// <summary>
        /// The local folder of a gateway's backups: PlantUID/DeviceModelName/{DeviceIndex, or the DeviceUID without one}/backup.
        /// </summary>
        public static string GetPath(BaseByMeGateway gateway)
        {
            string deviceIndex = (gateway as ByMeGateway)?.DeviceInfo?.AdditionalInfo?.Specific?.DeviceIndex;
            return GetPath(gateway, string.IsNullOrWhiteSpace(deviceIndex) ? gateway.DeviceUID : deviceIndex);
        }

        /// <summary>
        /// The folder of the backup the cloud keeps under customId (the DeviceIndex of the gateway that uploaded it).
        /// </summary>
        public static string GetPath(BaseByMeGateway gateway, string customId)
        {
            return Path.Combine(gateway.PlantUID, gateway.DeviceModelName, customId, "backup");
        }
    }
}
