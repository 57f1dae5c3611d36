/*
 * Abstract base describing the running client app and device, whose JSON form uses short keys such
 * as auid, os and langcode and omits the JsonIgnore members. Subclasses supply the operating
 * system, build and system info, and set the protected identity properties that the derived
 * strings combine.
 */
using ByMeConfigurator.Common;
using LibIpConnector.Model;
using Newtonsoft.Json;

namespace ByMeConfigurator.Model
{
	public abstract class BaseApplicationInfo : IClientApplicationInfo, IDeviceInfo
	{
		public const string EnvironmentIdentifier = "2";
		private const string InstallerAppManufacturerTag = "Melveto";
		private const string InstallerAppClientTag = "instapp";

		[JsonIgnore]
		public string ManufacturerTag => BaseApplicationInfo.InstallerAppManufacturerTag;

		[JsonIgnore]
		public string ClientTag => BaseApplicationInfo.InstallerAppClientTag;
		
		[JsonIgnore]
		public string SFModelVersion => "1.0.0";

		[JsonIgnore]
		public string TwoDigitsLanguageCodeOrEnAsDefault
		{
			get
			{
				// LanguageCode must be set first, or ToLowerInvariant throws; "FR" maps to "fr",
				// while an unlisted code such as "pt" falls back to "en".
				var languageCode = this.LanguageCode.ToLowerInvariant();

				return languageCode == "it"
					|| languageCode == "en"
					|| languageCode == "fr"
					|| languageCode == "de"
					|| languageCode == "es"
					|| languageCode == "el"
					? languageCode
					: "en";
			}
		}

		[JsonProperty(PropertyName = "auid")]
		public string DeviceUID { get; protected set; }

		[JsonIgnore]
		public string IpAddress { get; protected set; }

		[JsonIgnore]
		public string UserAgent => string.Format("{0}/{1} ({2}) - {3}", this.ApplicationName, this.ApplicationVersion, this.ApplicationBuild, this.DeviceUID);

		[JsonIgnore]
		public abstract string SystemInfoString { get; }

		[JsonProperty(PropertyName = "os")]
		public abstract string OperatingSystem { get; }

		[JsonIgnore]
		public string ApplicationVersion { get; protected set; }

		[JsonProperty(PropertyName = "pushtoken")]
		public string PushToken { get; set; }

		[JsonIgnore]
		public abstract string ApplicationBuild { get; }

		[JsonProperty(PropertyName = "appname")]
		public string ApplicationName { get; protected set; }

		[JsonProperty(PropertyName = "appversion")]
		public string FullApplicationVersion => this.ApplicationVersion + " (" + this.ApplicationBuild + ")";

		[JsonProperty(PropertyName = "apppack")]
		public string ApplicationPackageName { get; protected set; }

		[JsonProperty(PropertyName = "langcode")]
		public string LanguageCode { get; protected set; }

		[JsonIgnore]
		public string LongLanguageCode { get; protected set; }
	}
}
