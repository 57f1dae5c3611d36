/*
 * Connects locally stored plant, gateway and association data with the cloud data service and with
 * gateways reached through the IP connector library. Cloud-facing methods call VCloudDataService
 * and then mirror the outcome into repositories taken from the shared repositorySource. When
 * ShouldBeTreatedAsFailure accepts a DataServiceException, an operation describing the change is
 * stored in the operation queue, and StartSynchronization later replays that queue in order.
 * Connection-facing methods look up a service-function id by name, wrap values in status, action,
 * register or unregister requests, and return a success flag or the connection's raw reply, which
 * the Parse methods turn back into model objects. Every repository call is keyed by
 * AuthenticationManager.User.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Text.RegularExpressions;
using ByMeConfigurator.Common.Model;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using LibIpConnector.Messages.Responses;
using Newtonsoft.Json;

namespace ByMeConfigurator.Common.Service
{
    /// <summary>
    /// Derived classes must supply TryConnectionAvailability. Every other member is implemented
    /// here and reaches storage only through repositorySource.
    /// </summary>
    public abstract class BaseByMeHelper
    {
        /// <summary>
        /// Supplies every repository this helper reads or writes. Instance methods dereference it
        /// directly, so it must be non-null before any of them runs.
        /// </summary>
        public readonly IRepositorySource repositorySource;

        protected static readonly TimeSpan IntervalBetweenConnectionRetries = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Upper limit enforced by CanAddDeviceToPlant: a plant that already holds this many MTS
        /// devices refuses another.
        /// </summary>
        protected const int MaxNumberOfMtsPerPlant = 20;
        protected const int MaxConnectionRetries = 20;

        /// <summary>
        /// Lowest firmware each non-MTS gateway model must run once a plant holds more than 12 MTS
        /// devices; CheckForOutdatedGateways picks one by model string. Each is three dot-separated
        /// parts compared numerically, so 01.008.0003 is read as 1.8.3, and the last part of the
        /// VGIP value is parsed as hexadecimal.
        /// </summary>
        protected const string AgMinimumSupportedVersionFor20MTS = "1.7.0";
        protected const string AgPlusMinimumSupportedVersionFor20MTS = "1.7.0";
        protected const string SaigMinimumSupportedVersionFor20MTS = "1.7.0";
        protected const string Vg2fMinimumSupportedVersionFor20MTS = "01.008.0003";
        protected const string VgIpMinimumSupportedVersionFor20MTS = "1.1.00000000";

        /// <summary>
        /// Minimum Ag firmware checked by IsProductRegistrationSupported. It has the same value as
        /// the 20-MTS threshold but is a separate constant.
        /// </summary>
        protected const string AgMinimumSupportedVersionForProductRegistration = "1.7.0";

        protected BaseByMeHelper(IRepositorySource repositorySource)
        {
            this.repositorySource = repositorySource;
        }

        /// <summary>
        /// Counts the bytes of the UTF-8 encoding, which can exceed the character count: "abc"
        /// gives 3, while a single accented letter such as é gives 2. A null message makes GetBytes
        /// throw ArgumentNullException.
        /// </summary>
        public static int NumberOfBytesForUtf8String(string message)
        {
            var stringBytes = System.Text.Encoding.UTF8.GetBytes(message);
            return stringBytes.Length;
        }
        /// <summary>
        /// True for the whole 2xx range, inclusive at both ends: 200 and 204 pass, while 199, 300
        /// and 304 do not.
        /// </summary>
        public static bool IsSuccessStatusCode(System.Net.HttpStatusCode statusCode)
        {
            return ((int)statusCode) >= 200 && ((int)statusCode) <= 299;
        }

        /// <summary>
        /// Extracts a three-part version string for CheckFirmwareVersionBounds. The VGIP model test
        /// runs before the class test, so a VGIP device always takes the hex branch whatever its
        /// class. Only the regex match is kept, and any text around it is dropped.
        /// </summary>
        public static string GetVersionString(ByMeGateway device, bool mtsSoftwareVersion = false)
        {
            string versionString = null;
            if ("VGIP".Equals(device.Model))
            {
                // A VGIP version has two decimal parts followed by eight hex digits, and the two
                // groups are rejoined with a dot. If nothing matches, both groups are empty and
                // the result is ".", which CheckFirmwareVersionBounds rejects when its integer
                // parse throws.
                Match match = Regex.Match(device.DeviceInfo.SoftwareVersion, @"(?<major>\d+\.\d+)\.(?<minor>[0-9a-fA-F]{8})");
                versionString = match.Groups["major"] + "." + match.Groups["minor"];
            }
            else if (device.DeviceClass == BaseByMeGateway.ModelClass.Mts)
            {
                // MTS devices have two version sources. Asking for the software version reads
                // DeviceInfo.SoftwareVersion. Otherwise the firmware version in
                // AdditionalInfo.Specific is used, and a missing one is an error rather than an
                // empty result.
                if (mtsSoftwareVersion)
                {
                    versionString = Regex.Match(device.DeviceInfo.SoftwareVersion, @"(?<version>\d+\.\d+\.\d+)").Groups["version"].Value;
                }
                else if (device.DeviceInfo.AdditionalInfo.Specific != null && (!string.IsNullOrWhiteSpace(device.DeviceInfo.AdditionalInfo.Specific.FirmwareVersion)))
                {
                    versionString = Regex.Match(device.DeviceInfo.AdditionalInfo.Specific.FirmwareVersion, @"(?<version>\d+\.\d+\.\d+)").Groups["version"].Value;
                }
                else
                {
                    // Thrown when Specific is null or its FirmwareVersion is blank, so callers on
                    // this path must expect ArgumentException instead of an empty string.
                    throw new ArgumentException("UpdateFirmwareInvalidFirmware");
                }
            }
            else
            {
                // Every other device takes the first a.b.c run of decimal digits. When there is
                // none, Value is the empty string, which CheckFirmwareVersionBounds treats as
                // incompatible.
                versionString = Regex.Match(device.DeviceInfo.SoftwareVersion, @"(?<version>\d+\.\d+\.\d+)").Groups["version"].Value;
            }
            return versionString;
        }

        /// <summary>
        /// Returns true only when version lies within [greaterOrEqual, lessOrEqual]. Major, minor
        /// and build are compared numerically in that order, so 1.10.0 ranks above 1.9.9 even
        /// though it sorts lower as text. isHex affects only the third part of each string. Fewer
        /// than three parts, non-numeric parts or a null bound raise an exception, which is logged
        /// and returned as false. Parts beyond the third are ignored.
        /// </summary>
        public static bool CheckFirmwareVersionBounds(string version, string lessOrEqual, string greaterOrEqual, bool isHex = false)
        {
            PCLLogger.Debug(String.Format("Checking if firmware version {0} is less or equal to {1} and greater than or equal to {2}", version, lessOrEqual, greaterOrEqual));
            // A blank or null version is rejected before any parsing, so no exception is logged
            // for it.
            if (String.IsNullOrWhiteSpace(version))
            {
                PCLLogger.Debug("Incompatible firmware version (empty)");
                return false;
            }
            try
            {
                string[] installedFirmwareVersionComponents = version.Split('.');
                string[] fwLessOrEqualComponents = lessOrEqual.Split('.');
                string[] fwGreaterOrEqualComponents = greaterOrEqual.Split('.');
                int major = int.Parse(installedFirmwareVersionComponents[0]);
                int minor = int.Parse(installedFirmwareVersionComponents[1]);
                int build = int.Parse(installedFirmwareVersionComponents[2], isHex ? NumberStyles.HexNumber : NumberStyles.Integer);
                int fgMajor = int.Parse(fwGreaterOrEqualComponents[0]);
                int fgMinor = int.Parse(fwGreaterOrEqualComponents[1]);
                int fgBuild = int.Parse(fwGreaterOrEqualComponents[2], isHex ? NumberStyles.HexNumber : NumberStyles.Integer);
                // Lexicographic test that version >= lower bound. For example, 1.6.9 against 1.7.0
                // has equal majors and 6 < 7, so it fails. 1.7.0 passes on the build comparison 0
                // >= 0, and 2.0.0 passes on the major alone.
                if (major > fgMajor || major == fgMajor && (minor > fgMinor || (minor == fgMinor && build >= fgBuild)))
                {
                    // The upper bound is parsed only after the lower check succeeds, so a
                    // malformed lessOrEqual matters only for versions that reach this point.
                    int flMajor = int.Parse(fwLessOrEqualComponents[0]);
                    int flMinor = int.Parse(fwLessOrEqualComponents[1]);
                    int flBuild = int.Parse(fwLessOrEqualComponents[2], isHex ? NumberStyles.HexNumber : NumberStyles.Integer);
                    // Mirror test that version <= upper bound. Callers that pass version itself as
                    // lessOrEqual always satisfy it, which reduces the call to a minimum-version
                    // check.
                    if (major < flMajor || major == flMajor && (minor < flMinor || (minor == flMinor && build <= flBuild)))
                    {
                        PCLLogger.Debug(String.Format("{0} firmware version is OK!", version));
                        return true;
                    }
                }
                PCLLogger.Debug("Incompatible firmware version " + version);
                return false;
            }
            catch (Exception e)
            {
                PCLLogger.Error(String.Format("checkFirmwareVersionBounds({0},{1},{2}) exception: {3}", version, lessOrEqual, greaterOrEqual, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Declared without a body, so each derived helper must implement it. It takes the same url
        /// and userAuthenticationNeeded pair that PrepareAuthenticatedUrlIfNeeded accepts.
        /// </summary>
        public abstract Task<bool> TryConnectionAvailability(string url, bool userAuthenticationNeeded, string attachToken, CancellationToken cancellationToken, Func<X509Certificate2, bool> verifyCertificateMethod);

        /// <summary>
        /// Lists Ag, Vg and Saig class gateways whose firmware is below the per-model minimum for
        /// plants with many MTS devices. Bluetooth, Other and MTS devices are never included.
        /// </summary>
        public List<ByMeGateway> CheckForOutdatedGateways(string plantUID)
        {
            List<ByMeGateway> outdatedGateways = new List<ByMeGateway>();
            List<ByMeGateway> plantDevices = repositorySource.GatewayRepository.GetGateways(AuthenticationManager.User, plantUID);
            // The threshold is strictly greater than 12: a plant with exactly 12 MTS devices skips
            // the whole check and returns an empty list without reading any version.
            if (plantDevices.FindAll(device => device.DeviceClass == BaseByMeGateway.ModelClass.Mts).Count > 12)
            {
                List<ByMeGateway> nonMtsDevices = plantDevices.FindAll(device => device.DeviceClass == BaseByMeGateway.ModelClass.Ag || device.DeviceClass == BaseByMeGateway.ModelClass.Vg || device.DeviceClass == BaseByMeGateway.ModelClass.Saig);
                String minimunVersionTarget = null;

                // The MTS branch of GetVersionString, the only one that throws ArgumentException,
                // is never reached here because MTS devices were filtered out above.
                foreach (ByMeGateway device in nonMtsDevices)
                {
                    string version = GetVersionString(device);
                    // The minimum is chosen by model string. Any model not listed here, including
                    // Ag-class devices whose model is not "AG", falls back to the AG+ minimum.
                    switch (device.Model)
                    {
                        case "VG2F+":
                            minimunVersionTarget = Vg2fMinimumSupportedVersionFor20MTS;
                            break;

                        case "VGIP":
                            minimunVersionTarget = VgIpMinimumSupportedVersionFor20MTS;
                            break;

                        case "SAIG":
                            minimunVersionTarget = SaigMinimumSupportedVersionFor20MTS;
                            break;

                        case "AG":
                            minimunVersionTarget = AgMinimumSupportedVersionFor20MTS;
                            break;
                        default:
                            minimunVersionTarget = AgPlusMinimumSupportedVersionFor20MTS;
                            break;
                    }

                    // version is passed as its own upper bound, so only the minimum matters, and
                    // hex parsing of the build part applies to VGIP only. For example, an AG at
                    // 1.6.2 against 1.7.0 fails and is listed, while a VGIP at 1.1.0000000a is at
                    // least 1.1.00000000 and is not.
                    if (!CheckFirmwareVersionBounds(version, version, minimunVersionTarget, "VGIP".Equals(device.Model)))
                    {
                        outdatedGateways.Add(device);
                    }
                }
            }
            return outdatedGateways;
        }

        /// <summary>
        /// A gateway counts as offline when IpConnectorManager has not discovered it on the local
        /// network and it is not reachable through the cloud. Cloud reachability needs a stored
        /// association marked online while the data service is not in offline mode. A gateway with
        /// no association can therefore only be reached locally.
        /// </summary>
        public List<ByMeGateway> GetOfflineDevices(string plantUID)
        {
            List<ByMeGateway> offlineDevices = new List<ByMeGateway>();
            List<ByMeGateway> gateways = repositorySource.GatewayRepository.GetGateways(AuthenticationManager.User, plantUID);
            GatewayAssociationRepository associationRepository = repositorySource.AssociationRepository;
            foreach (ByMeGateway d in gateways)
            {
                bool isPresentInPlant = IpConnectorManager.Instance.IsDiscovered(d.DeviceUID);
                bool isAvailableInCloud = false;
                if (associationRepository.IsAssociated(AuthenticationManager.User, d.DeviceUID))
                {
                    var association = associationRepository.GetAssociation(AuthenticationManager.User, d.DeviceUID);
                    // Offline mode overrides the association's own flag, so while it is set every
                    // undiscovered gateway is reported offline.
                    isAvailableInCloud = association.IsOnline && !VCloudDataService.Instance.OfflineMode;
                }
                if (!isPresentInPlant && !isAvailableInCloud)
                {
                    offlineDevices.Add(d);
                }
            }
            return offlineDevices;
        }

        /// <summary>
        /// Runs an mDNS scan with scanTime passed straight to IpConnectorManager and turns each hit
        /// into a gateway model. Devices the user has an association for are returned as
        /// ByMeGateway, preferring the stored record refreshed with the LAN data. The rest become
        /// UnassociatedByMeGateway and are kept only when their class is not Other. The list is
        /// sorted with the gateways' own comparison before it is returned.
        /// </summary>
        public async Task<List<BaseByMeGateway>> DiscoverGateways(double scanTime = 2.0)
        {
            PCLLogger.Info(String.Format("ByMeHelper.DiscoverGateways({0})", scanTime));
            List<LibIpConnector.Model.LocalIpConnectorDevice> discoveredGatewaysOnLAN = await IpConnectorManager.Instance.DiscoverDevices(scanTime);
            if (discoveredGatewaysOnLAN.Count > 0)
            {
                PCLLogger.Info("Found " + discoveredGatewaysOnLAN.Count + " device(s) with mDNS discovery:");
            }
            else
            {
                PCLLogger.Info("Found 0 devices with mDNS discovery!");
            }
            GatewayAssociationRepository associationRepo = repositorySource.AssociationRepository;
            ByMeGatewayRepository gatewayRepo = repositorySource.GatewayRepository;
            List<BaseByMeGateway> foundGateways = new List<BaseByMeGateway>();
            foreach (LibIpConnector.Model.LocalIpConnectorDevice localDevice in discoveredGatewaysOnLAN)
            {
                PCLLogger.Info(JsonConvert.SerializeObject(localDevice));
                if (associationRepo.IsAssociated(AuthenticationManager.User, localDevice.DeviceUID))
                {
                    ByMeGateway foundByMeGateway;
                    // Any failure in the lookup or in Update falls back to a model built only from
                    // the LAN data, so an association without a stored gateway still appears in
                    // the result.
                    try
                    {
                        foundByMeGateway = gatewayRepo.GetGateway(AuthenticationManager.User, localDevice.DeviceUID);
                        foundByMeGateway.Update(localDevice);
                    }
                    catch (Exception)
                    {
                        foundByMeGateway = new ByMeGateway(localDevice);
                    }
                    foundGateways.Add(foundByMeGateway);
                }
                else
                {
                    UnassociatedByMeGateway foundByMeGateway = new UnassociatedByMeGateway(localDevice);
                    // Associated devices are not filtered by class; only unassociated devices of
                    // class Other are dropped.
                    if (foundByMeGateway.DeviceClass != BaseByMeGateway.ModelClass.Other)
                    {
                        foundGateways.Add(foundByMeGateway);
                    }
                }
            }
            foundGateways.Sort();
            return foundGateways;
        }

        /// <summary>
        /// Refreshes plants, then associations, then configured gateways from the cloud into the
        /// local repositories, awaiting each step before the next. If a step throws, later steps do
        /// not run, so earlier repositories are updated and later ones keep their old contents.
        /// Gateways of class Other are discarded before storing. useSmallTimeout is forwarded to
        /// each cloud call.
        /// </summary>
        public async Task<bool> UpdateRepositories(bool useSmallTimeout = false)
        {
            try
            {
                await _UpdatePlantsRepository(useSmallTimeout);
                await _UpdateAssociationsRepository(useSmallTimeout);
                List<ByMeGateway> gateways = await VCloudDataService.Instance.GetConfiguredGateways(useSmallTimeout);
                gateways = gateways.FindAll(g => g.DeviceClass != BaseByMeGateway.ModelClass.Other);
                await repositorySource.GatewayRepository.Update(AuthenticationManager.User, gateways);
                return true;
            }
            catch (DataServiceException e)
            {
                // An unauthorized error propagates to the caller, and other DataServiceExceptions
                // become false. Exceptions of any other type are not caught here.
                if (e.IsUnauthorizedException())
                {
                    throw e;
                }
                return false;
            }
        }

        /// <summary>
        /// Fetches plants and writes them to the plant repository. It has no error handling of its
        /// own, so failures surface in UpdateRepositories.
        /// </summary>
        private async Task _UpdatePlantsRepository(bool smallTimeout = false)
        {
            List<Plant> plants = await VCloudDataService.Instance.GetPlants(smallTimeout);
            await repositorySource.PlantRepository.Update(AuthenticationManager.User, plants);
        }

        /// <summary>
        /// Refreshes only associations, with the same error mapping as UpdateRepositories:
        /// unauthorized errors are rethrown and other data-service errors return false. It always
        /// uses the normal timeout.
        /// </summary>
        public async Task<bool> UpdateAssociationsRepository()
        {
            try
            {
                await _UpdateAssociationsRepository();
                return true;
            }
            catch (DataServiceException e)
            {
                if (e.IsUnauthorizedException())
                {
                    throw e;
                }
                return false;
            }
        }

        /// <summary>
        /// Fetches associations and writes them to the association repository. Errors propagate to
        /// whichever public method called it.
        /// </summary>
        private async Task _UpdateAssociationsRepository(bool useSmallTimeout = false)
        {
            List<GatewayAssociation> associations = await VCloudDataService.Instance.GetAssociations(useSmallTimeout);
            await repositorySource.AssociationRepository.Update(AuthenticationManager.User, associations);
        }

        /// <summary>
        /// When authentication is needed, it first calls CheckIfExpiredAndRefreshToken and then
        /// appends the user's token as a code parameter. The parameter is joined with &amp;, so the
        /// URL must already contain a query string: "...?a=1" becomes "...?a=1&amp;code=" followed
        /// by the token. Without authentication the URL is returned unchanged.
        /// </summary>
        public static async Task<string> PrepareAuthenticatedUrlIfNeeded(string url, bool userAuthenticationNeeded)
        {
            if (userAuthenticationNeeded)
            {
                await VCloudDataService.Instance.CheckIfExpiredAndRefreshToken(false);
                url = string.Format("{0}&code={1}", url, AuthenticationManager.User.Token);
            }
            return url;
        }

        /// <summary>
        /// Returns true unless some Ag-class gateway in the plant runs firmware below 1.7.0, so a
        /// plant with no Ag devices is supported. Devices whose software version contains "debug"
        /// in any letter case are skipped. The first failing device ends the scan with false.
        /// </summary>
        public bool IsProductRegistrationSupported(string plantUID)
        {
            bool productRegistrationSupported = true;
            List<ByMeGateway> ags = repositorySource.GatewayRepository.GetGateways(AuthenticationManager.User, plantUID).FindAll(device => device.DeviceClass == BaseByMeGateway.ModelClass.Ag);
            if (ags.Count > 0)
            {
                foreach (ByMeGateway device in ags)
                {
                    if (!device.DeviceInfo.SoftwareVersion.ToLower().Contains("debug"))
                    {
                        string version = GetVersionString(device);
                        // Uses the same minimum-only pattern as CheckForOutdatedGateways, with
                        // version as its own upper bound. For example, 1.6.0 fails and 1.7.3
                        // passes, and an unparseable version also fails.
                        if (!CheckFirmwareVersionBounds(version, version, AgMinimumSupportedVersionForProductRegistration, "VGIP".Equals(device.Model)))
                        {
                            return false;
                        }
                    }
                }
            }
            return productRegistrationSupported;
        }

        /// <summary>
        /// Decides whether deviceToAdd may join the plant, using only the plant's locally stored
        /// gateways. For example, with 19 MTS devices another MTS is allowed and with 20 it is
        /// refused. An Ag device in a plant that is not SMART falls through to the once-per-class
        /// rule, so a second Ag is refused.
        /// </summary>
        public bool CanAddDeviceToPlant(BaseByMeGateway deviceToAdd, string plantUID)
        {
            // The plant record is needed only for the Ag case but is fetched up front for every
            // device.
            Plant p = repositorySource.PlantRepository.GetPlant(AuthenticationManager.User, plantUID);
            List<ByMeGateway> plantDevices = repositorySource.GatewayRepository.GetGateways(AuthenticationManager.User, plantUID);
            // Plants can hold at most MaxNumberOfMtsPerPlant (20) MTS devices. Ag-class devices are
            // refused in SMART plants. Every other class may appear only once per plant.
            if (deviceToAdd.DeviceClass == BaseByMeGateway.ModelClass.Mts)
            {
                int countOfMTS = plantDevices.Where(device => device.DeviceClass == BaseByMeGateway.ModelClass.Mts).ToList().Count;
                if (countOfMTS >= MaxNumberOfMtsPerPlant)
                {
                    return false;
                }
            }
            else if (deviceToAdd.DeviceClass == BaseByMeGateway.ModelClass.Ag && p.Type == Plant.PlantType.SMART)
            {
                return false;
            }
            else
            {
                // Only classes are compared, so the device being added conflicts with any existing
                // device of its class, including a stored copy of itself.
                foreach (ByMeGateway plantDevice in plantDevices)
                {
                    if (deviceToAdd.DeviceClass == plantDevice.DeviceClass)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Picks the plant's master by class priority: the first Saig, else the first Ag, else the
        /// first Vg, else the first device that is neither MTS nor Bluetooth, in repository order.
        /// Returns null for an empty plant and for one that holds only MTS and Bluetooth devices.
        /// </summary>
        public string ChooseMasterDeviceForPlant(string plantUID)
        {
            var plantDevices = repositorySource.GatewayRepository.GetGateways(AuthenticationManager.User, plantUID);
            if (plantDevices.Count == 0)
            {
                return null;
            }
            var masterDevice = plantDevices.FirstOrDefault(g => g.DeviceClass == BaseByMeGateway.ModelClass.Saig);
            if (masterDevice == null)
            {
                masterDevice = plantDevices.FirstOrDefault(g => g.DeviceClass == BaseByMeGateway.ModelClass.Ag);
            }
            if (masterDevice == null)
            {
                masterDevice = plantDevices.FirstOrDefault(g => g.DeviceClass == BaseByMeGateway.ModelClass.Vg);
            }
            if (masterDevice == null)
            {
                masterDevice = plantDevices.FirstOrDefault(g => g.DeviceClass != BaseByMeGateway.ModelClass.Mts && g.DeviceClass != BaseByMeGateway.ModelClass.Bluetooth);
            }
            if (masterDevice != null)
            {
                return masterDevice.DeviceUID;
            }
            return null;
        }

        /// <summary>
        /// If the plant is already stored locally, returns true with no cloud call. Otherwise it
        /// associates the user with the plant on the cloud and, on success, refreshes all
        /// repositories. On a DataServiceException with caching allowed, the plant is stored
        /// locally, and an Associate operation is queued when ShouldBeTreatedAsFailure accepts the
        /// error. Returns false when ShouldBeTreatedAsFailure accepted the error, queued or not, or
        /// when the refresh after a successful association fails and caching is disallowed.
        /// </summary>
        public async Task<bool> AssociatePlantIfNeeded(Plant plant, bool shouldBeCachedIfNeeded = true)
        {
            PlantRepository plantRepo = repositorySource.PlantRepository;
            bool delayedSubmission = false;
            ApplicationUser user = AuthenticationManager.User;
            if (plantRepo.Contains(user, plant.PlantUID))
            {
                return true;
            }
            bool cloudOperationSuccessful = true;
            try
            {
                await VCloudDataService.Instance.AssociatePlant(plant);
            }
            catch (DataServiceException e)
            {
                // Exceptions of other types are not caught and leave the method without touching
                // local data.
                delayedSubmission = e.ShouldBeTreatedAsFailure();
                cloudOperationSuccessful = false;
            }
            if (cloudOperationSuccessful)
            {
                // With caching allowed, a failed refresh is tolerated: execution continues and the
                // method returns true, because delayedSubmission is still false.
                cloudOperationSuccessful = await UpdateRepositories();
                if (!cloudOperationSuccessful && !shouldBeCachedIfNeeded)
                {
                    return false;
                }
            }
            else if (shouldBeCachedIfNeeded)
            {
                await plantRepo.Update(AuthenticationManager.User, plant);
            }
            if (delayedSubmission && shouldBeCachedIfNeeded)
            {
                PlantOperation operation = new PlantOperation(plant) { OperationType = OperationType.Associate };
                OperationQueueRepository opQueueRepo = repositorySource.OperationQueueRepository;
                await opQueueRepo.Update(user, operation);
            }
            return !delayedSubmission;
        }

        /// <summary>
        /// Asks the cloud to clone the plant and then stores the plant locally. If the cloud call
        /// throws, the local store is skipped and the exception propagates. The return value is the
        /// response's BatchProcessing flag.
        /// </summary>
        public async Task<bool> ClonePlant(Plant plant)
        {
            PlantRepository plantRepo = repositorySource.PlantRepository;
            ApplicationUser user = AuthenticationManager.User;
            var cloneResponse = await VCloudDataService.Instance.ClonePlant(plant);
            await plantRepo.Update(AuthenticationManager.User, plant);
            return cloneResponse.BatchProcessing;
        }

        /// <summary>
        /// Creates the plant on the cloud when it is not stored locally and updates it otherwise,
        /// recording the choice in the operation built up front. Returns OK on success, the
        /// server's status on an HTTP error, or GatewayTimeout when the error carried no response.
        /// </summary>
        public async Task<System.Net.HttpStatusCode> CreateOrUpdatePlant(Plant plant)
        {
            PlantRepository plantRepo = repositorySource.PlantRepository;
            System.Net.HttpStatusCode responseCode = System.Net.HttpStatusCode.OK;
            bool delayedSubmission = false;
            ApplicationUser user = AuthenticationManager.User;
            PlantOperation operation = new PlantOperation(plant.PlantUID);
            try
            {
                if (plantRepo.Contains(AuthenticationManager.User, plant.PlantUID))
                {
                    operation.OperationType = OperationType.Update;
                    await VCloudDataService.Instance.UpdatePlant(plant);
                }
                else
                {
                    operation.OperationType = OperationType.Add;
                    await VCloudDataService.Instance.CreatePlant(plant);
                }
            }
            catch (DataServiceException e)
            {
                // Whether a failure is queued for retry depends on the plant kind. PRO
                // plants, and plants whose validation rules are PRO, queue only failures that
                // ShouldBeTreatedAsFailure accepts. All other plants always mark the submission as
                // delayed.
                if (plant.Type == Plant.PlantType.PRO || plant.UserValidationRules == Plant.PlantType.PRO)
                {
                    delayedSubmission = e.ShouldBeTreatedAsFailure();
                }
                else
                {
                    delayedSubmission = true;
                }
                // When the exception has no Response, GatewayTimeout is reported so the caller
                // always receives a status code.
                responseCode = e.Response != null ? e.Response.StatusCode : System.Net.HttpStatusCode.GatewayTimeout;
            }
            finally
            {
                // For a plant that is neither PRO nor validated by PRO rules, a delayed submission leaves
                // local state untouched and is not queued. The caller only sees the status code.
                if ((plant.Type == Plant.PlantType.PRO || plant.UserValidationRules == Plant.PlantType.PRO || !delayedSubmission))
                {
                    // The local copy is written on cloud success, or when a PRO plant's
                    // request is deferred. In the deferred case the cached plant reflects the
                    // change before the server does.
                    if (responseCode == System.Net.HttpStatusCode.OK || (delayedSubmission && plant.Type == Plant.PlantType.PRO))
                    {
                        // For example, a PRO plant whose update returns 503 with
                        // ShouldBeTreatedAsFailure true is saved here, queued below, and 503 is
                        // returned. An exception other than DataServiceException also reaches this
                        // block with OK and no delay, so the plant is saved before that exception
                        // continues.
                        await plantRepo.Update(AuthenticationManager.User, plant);
                    }
                    // Queuing requires the plant's own type to be PRO. A delayed plant whose only
                    // PRO link is its validation rules is neither saved nor queued.
                    if (delayedSubmission && plant.Type == Plant.PlantType.PRO)
                    {
                        // The queued operation carries the whole plant serialized as JSON at this
                        // point, so later changes to the object do not alter what is stored.
                        operation.OperationParameters.Add(JsonConvert.SerializeObject(plant));
                        OperationQueueRepository opQueueRepo = repositorySource.OperationQueueRepository;
                        await opQueueRepo.Update(user, operation);
                    }
                }
            }
            return responseCode;
        }

        /// <summary>
        /// Asks the cloud to disassociate the plant, returning true on success and false on a
        /// DataServiceException. Either way, the finally block removes the plant and all its
        /// gateways from local storage and queues a Disassociate operation when
        /// ShouldBeTreatedAsFailure accepted the error. Other exceptions also trigger the local
        /// removal before they propagate.
        /// </summary>
        public async Task<bool> DisassociatePlant(Plant plant)
        {
            PlantRepository plantRepo = repositorySource.PlantRepository;
            bool delayedSubmission = false;
            try
            {
                await VCloudDataService.Instance.DisassociatePlant(plant.PlantUID);
                return true;
            }
            catch (DataServiceException e)
            {
                delayedSubmission = e.ShouldBeTreatedAsFailure();
                return false;
            }
            finally
            {
                // The Disassociate operation is built on every path but stored only when
                // delayedSubmission is set.
                ApplicationUser user = AuthenticationManager.User;
                PlantOperation operation = new PlantOperation(plant) { OperationType = OperationType.Disassociate };
                await plantRepo.Remove(user, plant.PlantUID);
                await repositorySource.GatewayRepository.RemoveByPlant(user, plant.PlantUID);
                if (delayedSubmission)
                {
                    OperationQueueRepository opQueueRepo = repositorySource.OperationQueueRepository;
                    await opQueueRepo.Update(user, operation);
                }
            }
        }

        /// <summary>
        /// Deletes the plant on the cloud and returns OK, the server's status, or GatewayTimeout
        /// when the error had no response. Whether local data is removed and whether a Remove
        /// operation is queued depends on the plant kind and the error. For example, a non-PRO
        /// plant answered with NotFound is removed locally and nothing is queued.
        /// </summary>
        public async Task<System.Net.HttpStatusCode> RemovePlant(Plant plant)
        {
            PlantRepository plantRepo = repositorySource.PlantRepository;
            bool delayedSubmission = false;
            System.Net.HttpStatusCode responseCode = System.Net.HttpStatusCode.OK;
            try
            {
                await VCloudDataService.Instance.RemovePlant(plant.PlantUID);
                return responseCode;
            }
            catch (DataServiceException e)
            {
                responseCode = e.Response != null ? e.Response.StatusCode : System.Net.HttpStatusCode.GatewayTimeout;
                if (plant.Type == Plant.PlantType.PRO || plant.UserValidationRules == Plant.PlantType.PRO)
                {
                    delayedSubmission = e.ShouldBeTreatedAsFailure();
                }
                else
                {
                    // For plants neither PRO nor validated by PRO rules, every error except NotFound is treated as
                    // delayed. NotFound means the plant is already gone on the server.
                    delayedSubmission = responseCode != System.Net.HttpStatusCode.NotFound;
                }
                return responseCode;
            }
            finally
            {
                // This runs after the return value has already been chosen. Local data is removed
                // when the cloud call succeeds, or when the plant's rules allow offline removal. A
                // plant neither PRO nor validated by PRO rules, with a delayed removal, keeps its local data.
                if ((plant.Type == Plant.PlantType.PRO || plant.UserValidationRules == Plant.PlantType.PRO || !delayedSubmission))
                {
                    ApplicationUser user = AuthenticationManager.User;
                    PlantOperation operation = new PlantOperation(plant) { OperationType = OperationType.Remove };
                    await plantRepo.Remove(user, plant.PlantUID);
                    await repositorySource.GatewayRepository.RemoveByPlant(user, plant.PlantUID);
                    if (delayedSubmission)
                    {
                        OperationQueueRepository opQueueRepo = repositorySource.OperationQueueRepository;
                        await opQueueRepo.Update(user, operation);
                    }
                }
            }
        }

        /// <summary>
        /// Registers a SMART plant with the cloud by sending a gateway record built from the plant
        /// through the ordinary gateway-configuration call. Only DataServiceException is caught,
        /// logged and turned into false. Nothing is queued and no repository changes.
        /// </summary>
        public async Task<bool> ConfigureSmartPlant(Plant smartPlant)
        {
            try
            {
                ByMeGateway fakeGateway = GetSmartPlantCreationFakeGateway(smartPlant);
                await VCloudDataService.Instance.ConfigureGateway(fakeGateway);
            }
            catch (DataServiceException e)
            {
                PCLLogger.Error(e);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Both DeviceUID and PlantUID are set to the plant's UID. The model is the fixed string
        /// VIRTUALSMARTDEVICE, the display name is empty and the version is 1. The plant's secret
        /// goes in AdditionalInfo.Specific.Secret, and Common and Specific are both created so
        /// neither is null.
        /// </summary>
        public static ByMeGateway GetSmartPlantCreationFakeGateway(Plant smartPlant)
        {
            ByMeGateway fakeGateway = new ByMeGateway();
            AdditionalInfo fakeGatewayAdditionalInfo = new AdditionalInfo();
            fakeGatewayAdditionalInfo.Common = new Model.Common();
            fakeGatewayAdditionalInfo.Specific = new Model.Specific();
            fakeGatewayAdditionalInfo.Specific.Secret = smartPlant.PlantSecret;
            fakeGateway.DeviceInfo.AdditionalInfo = fakeGatewayAdditionalInfo;
            fakeGateway.DeviceUID = smartPlant.PlantUID;
            fakeGateway.Model = "VIRTUALSMARTDEVICE";
            fakeGateway.PlantName = smartPlant.PlantName;
            fakeGateway.PlantUID = smartPlant.PlantUID;
            fakeGateway.Version = 1;
            fakeGateway.DisplayName = "";
            return fakeGateway;
        }

        /// <summary>
        /// Stores the association reported by an attach response, with three cases. If the source
        /// device has no association yet, one is created with the reported password and plant. If
        /// one exists and ShouldResetPassword is set, it gets the new password. Otherwise nothing
        /// changes and true is returned. In the first two cases the cloud outcome is returned,
        /// while the finally block always saves the association locally and queues an Update
        /// operation when ShouldBeTreatedAsFailure accepts the error.
        /// </summary>
        public async Task<bool> CreateAssociationIfNeeded(AttachResponse response)
        {
            GatewayAssociationRepository associationRepository = repositorySource.AssociationRepository;
            ApplicationUser user = AuthenticationManager.User;
            var password = response.Password;
            GatewayAssociation association;
            if (!associationRepository.IsAssociated(user, response.Source))
            {
                association = new GatewayAssociation
                {
                    DeviceUID = response.Source,
                    Password = password,
                    PlantUID = response.PlantUID
                };
            }
            else if (response.ShouldResetPassword)
            {
                // The stored association object is modified here, before the cloud call is made.
                association = associationRepository.GetAssociation(user, response.Source);
                association.Password = password;
            }
            else
            {
                return true;
            }
            bool delayedSubmission = false;
            try
            {
                await VCloudDataService.Instance.AssociateGateway(association);
                return true;
            }
            catch (DataServiceException e)
            {
                delayedSubmission = e.ShouldBeTreatedAsFailure();
                return false;
            }
            finally
            {
                AssociationOperation operation = new AssociationOperation(association) { OperationType = OperationType.Update };
                await associationRepository.Update(user, association);
                if (delayedSubmission)
                {
                    OperationQueueRepository opQueueRepo = repositorySource.OperationQueueRepository;
                    await opQueueRepo.Update(user, operation);
                }
            }
        }

        /// <summary>
        /// Removes the user's association with the device on the cloud, passing forced through. As
        /// in DisassociatePlant, local state is cleared in finally whatever the outcome: both the
        /// association and the gateway record for that UID are removed. A Disassociate operation is
        /// queued when ShouldBeTreatedAsFailure accepts the error.
        /// </summary>
        public async Task<bool> RemoveAssociation(BaseByMeGateway device, bool forced = false)
        {
            GatewayAssociationRepository associationRepository = repositorySource.AssociationRepository;
            bool delayedSubmission = false;
            try
            {
                await VCloudDataService.Instance.RemoveAssociation(device.DeviceUID, forced);
                return true;
            }
            catch (DataServiceException e)
            {
                delayedSubmission = e.ShouldBeTreatedAsFailure();
                return false;
            }
            finally
            {
                ApplicationUser user = AuthenticationManager.User;
                AssociationOperation operation = new AssociationOperation(device.DeviceUID) { OperationType = OperationType.Disassociate };
                await associationRepository.Remove(user, device.DeviceUID);
                await repositorySource.GatewayRepository.Remove(user, device.DeviceUID);
                if (delayedSubmission)
                {
                    OperationQueueRepository opQueueRepo = repositorySource.OperationQueueRepository;
                    await opQueueRepo.Update(user, operation);
                }
            }
        }

        /// <summary>
        /// Pushes the gateway's configuration to the cloud, saves it locally and queues an Update
        /// operation when the error passes ShouldBeTreatedAsFailure. Returns false only in that
        /// queued case; a failure that is not flagged still returns true after the local save. The
        /// null check comes after the cloud call, so a null gateway is still passed to
        /// ConfigureGateway, after which the method returns true with nothing stored.
        /// </summary>
        public async Task<bool> UpdateGatewayConfiguration(ByMeGateway gateway)
        {
            ByMeGatewayRepository gatewayRepository = repositorySource.GatewayRepository;
            bool delayedSubmission = false;
            try
            {
                await VCloudDataService.Instance.ConfigureGateway(gateway);
            }
            catch (DataServiceException e)
            {
                delayedSubmission = e.ShouldBeTreatedAsFailure();
            }
            if (gateway != null)
            {
                ApplicationUser user = AuthenticationManager.User;
                DeviceOperation operation = new DeviceOperation(gateway) { OperationType = OperationType.Update };
                await gatewayRepository.Update(AuthenticationManager.User, gateway);
                if (delayedSubmission)
                {
                    OperationQueueRepository opQueueRepo = repositorySource.OperationQueueRepository;
                    await opQueueRepo.Update(user, operation);
                }
                return !delayedSubmission;
            }
            return true;
        }

        /// <summary>
        /// Removes the device from the plant named by its own PlantUID on the cloud. Local
        /// association and gateway records are removed in finally regardless of the outcome. When
        /// the operation is queued, its type is ForcedRemove or Remove to match forced.
        /// </summary>
        public async Task<bool> RemoveDeviceFromPlant(BaseByMeGateway device, bool forced = false)
        {
            GatewayAssociationRepository associationRepository = repositorySource.AssociationRepository;
            bool delayedSubmission = false;
            try
            {
                await VCloudDataService.Instance.RemoveDeviceFromPlant(device.DeviceUID, device.PlantUID, forced);
                return true;
            }
            catch (DataServiceException e)
            {
                delayedSubmission = e.ShouldBeTreatedAsFailure();
                return false;
            }
            finally
            {
                ApplicationUser user = AuthenticationManager.User;
                AssociationOperation operation = new AssociationOperation(device.DeviceUID, device.PlantUID);
                operation.OperationType = forced ? OperationType.ForcedRemove : OperationType.Remove;
                await associationRepository.Remove(user, device.DeviceUID);
                await repositorySource.GatewayRepository.Remove(user, device.DeviceUID);
                if (delayedSubmission)
                {
                    OperationQueueRepository opQueueRepo = repositorySource.OperationQueueRepository;
                    await opQueueRepo.Update(user, operation);
                }
            }
        }

        /// <summary>
        /// Sends third-party client analytics settings for a device. Nothing is stored locally. On
        /// a failure that ShouldBeTreatedAsFailure accepts, an Analytics operation holding the
        /// device UID and settings is queued and false is returned; other data-service failures
        /// return true.
        /// </summary>
        public async Task<bool> PutThirdPartyClientAnalytics(string deviceUID, ThirdPartyClientsSettings clientSettings)
        {
            bool delayedSubmission = false;
            try
            {
                await VCloudDataService.Instance.PutThirdPartyClientAnalytics(deviceUID, clientSettings);
            }
            catch (DataServiceException e)
            {
                delayedSubmission = e.ShouldBeTreatedAsFailure();
            }

            var user = AuthenticationManager.User;
            var operation = new ThirdPartyClientOperation(deviceUID, clientSettings) { OperationType = OperationType.Analytics };
            if (delayedSubmission)
            {
                var opQueueRepo = repositorySource.OperationQueueRepository;
                await opQueueRepo.Update(user, operation);
            }

            return !delayedSubmission;
        }

        /// <summary>
        /// Registers a product with no queuing or local storage. Returns OK, the server's status on
        /// error, or GatewayTimeout when no response was received.
        /// </summary>
        public async Task<System.Net.HttpStatusCode> RegisterProduct(ProductRegistration product)
        {
            System.Net.HttpStatusCode responseCode = System.Net.HttpStatusCode.OK;
            try
            {
                await VCloudDataService.Instance.RegisterProduct(product);
                return responseCode;
            }
            catch (DataServiceException e)
            {
                responseCode = e.Response != null ? e.Response.StatusCode : System.Net.HttpStatusCode.GatewayTimeout;
            }
            return responseCode;
        }
        /// <summary>
        /// Uses the same status mapping as RegisterProduct, for an edit of an existing
        /// registration.
        /// </summary>
        public async Task<System.Net.HttpStatusCode> EditRegisteredProduct(ProductRegistration product)
        {
            System.Net.HttpStatusCode responseCode = System.Net.HttpStatusCode.OK;
            try
            {
                await VCloudDataService.Instance.EditRegisteredProduct(product);
                return responseCode;
            }
            catch (DataServiceException e)
            {
                responseCode = e.Response != null ? e.Response.StatusCode : System.Net.HttpStatusCode.GatewayTimeout;
            }
            return responseCode;
        }
        /// <summary>
        /// Reads the plant's registration straight from the cloud. Exceptions, including
        /// DataServiceException, reach the caller.
        /// </summary>
        public async Task<ProductRegistration> GetRegisteredProduct(string plantUID)
        {
            return await VCloudDataService.Instance.GetProductRegistration(plantUID);
        }

        /// <summary>
        /// Reads the configuration document from the first element of the first status result and
        /// deserializes it as a ByMeGateway. An empty result list makes FirstOrDefault return null
        /// and the next member access throw. That exception is caught like a JSON error and yields
        /// null, as does a blank value.
        /// </summary>
        public ByMeGateway ParseGatewayConfiguration(ChangeStatusResponse response)
        {
            try
            {
                String json = response.StatusResults.FirstOrDefault().Elements.FirstOrDefault().Value;
                if (string.IsNullOrWhiteSpace(json))
                {
                    PCLLogger.Error("Unable to retrieve device configuration from JSON, bad format");
                    return null;
                }
                else
                {
                    return JsonConvert.DeserializeObject<ByMeGateway>(json);
                }
            }
            catch (Exception e)
            {
                PCLLogger.Error("Unable to parse ConfDoc, exception: ");
                PCLLogger.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Applies the same parsing as the ChangeStatusResponse overload to a GetStatusResponse.
        /// </summary>
        public ByMeGateway ParseGatewayConfiguration(GetStatusResponse response)
        {
            try
            {
                String json = response.StatusResults.FirstOrDefault().Elements.FirstOrDefault().Value;
                if (string.IsNullOrWhiteSpace(json))
                {
                    PCLLogger.Error("Unable to retrieve device configuration from JSON, bad format");
                    return null;
                }
                else
                {
                    return JsonConvert.DeserializeObject<ByMeGateway>(json);
                }
            }
            catch (Exception e)
            {
                PCLLogger.Error("Unable to parse ConfDoc, exception: ");
                PCLLogger.Error(e);
                return null;
            }
        }

        // response from SF_DateTimeConfig, SFE_State_AvailableTimezones and SFE_State_Timezone 
        public DateTimeSettings ParseDateTimeSettings(GetStatusResponse response)
        {
            // Relies on the positions set by GetDateTimeSettings. Result 0 holds the available
            // timezones and the active timezone, and result 1 holds the date-time and its mode,
            // each as elements 0 and 1. Missing results or elements throw and yield null. The
            // active timezone may be blank, unlike the other three values.
            try
            {
                String timezonesOptionsListString = response.StatusResults.FirstOrDefault().Elements.FirstOrDefault().Value;
                String timezoneActive = response.StatusResults.FirstOrDefault().Elements[1].Value;

                // response from SF_DateTimeSetting, SFE_State_DateTime and SFE_State_DateTimeMode
                String dateTime = response.StatusResults[1].Elements.FirstOrDefault().Value;
                String dateTimeMode = response.StatusResults[1].Elements[1].Value;

                if (string.IsNullOrWhiteSpace(timezonesOptionsListString) || string.IsNullOrWhiteSpace(dateTime) || string.IsNullOrWhiteSpace(dateTimeMode))
                {
                    PCLLogger.Error("Unable to retrieve date time configuration from JSON, bad format");
                    return null;
                }

                // Only the timezone list is JSON; the other three values are kept as raw strings.
                Timezones timezones = JsonConvert.DeserializeObject<Timezones>(timezonesOptionsListString);
                DateTimeSettings dateTimeSettings = new DateTimeSettings() { AvailableTimezones = timezones, Timezone = timezoneActive, DateTime = dateTime, DateTimeMode = dateTimeMode };
                return dateTimeSettings;
            }
            catch (Exception e)
            {
                PCLLogger.Error("Unable to parse date and time configuration, exception: ");
                PCLLogger.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Expects the shape GetSIPConfigSettings requests: the first element of the first result
        /// is the associations JSON, and the first element of the last result is the account count.
        /// If the count cannot be read or parsed, it falls back to 10 and the associations are
        /// kept; a failure on the associations returns null. With a single result, Last() is that
        /// same result, so the JSON fails to parse as an integer and the count becomes 10.
        /// </summary>
        public SIPAccountsSettings ParseSIPAccountsSettings(GetStatusResponse response)
        {
            try
            {
                String rawSipAssociations = response.StatusResults.FirstOrDefault().Elements.FirstOrDefault().Value;
                List<SipAssociation> sipAssociations = JsonConvert.DeserializeObject<List<SipAssociation>>(rawSipAssociations);
                SIPAccountsSettings sipAccountsSettings = new SIPAccountsSettings() { SipAssociations = sipAssociations };
                try
                {
                    String rawSipAccountsNum = response.StatusResults.Last().Elements.FirstOrDefault().Value;
                    sipAccountsSettings.SipAccountsNum = int.Parse(rawSipAccountsNum);
                }
                catch (Exception e)
                {
                    PCLLogger.Error("Unable to parse SFE_State_SipAccountsNum value, set to default value: " + 10 + ". Exception: ");
                    PCLLogger.Error(e);
                    sipAccountsSettings.SipAccountsNum = 10;
                }
                return sipAccountsSettings;
            }
            catch (Exception e)
            {
                PCLLogger.Error("Unable to parse sip accounts configuration, exception: ");
                PCLLogger.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Requests the SFE_State_ConfDoc status from the SF_GatewaySetting function. The reply
        /// from GetStatus is discarded, so the result only reports whether sending raised an
        /// exception. As in every connection method here, an id lookup that finds nothing makes
        /// FirstOrDefault yield 0, and the request is sent with id 0.
        /// </summary>
        public bool GetGatewayConfiguration(LibIpConnector.Model.BaseIpConnectorConnection connection)
        {
            try
            {
                long sfId = connection.GetSFIds("SF_GatewaySetting", "SFE_State_ConfDoc").FirstOrDefault();
                List<LibIpConnector.Messages.Requests.SFStatusRequest> request = new List<LibIpConnector.Messages.Requests.SFStatusRequest>() { new LibIpConnector.Messages.Requests.SFStatusRequest(sfId, new List<string>() { "SFE_State_ConfDoc" }) };
                connection.GetStatus(request);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Clears the gateway's plant binding in a single DoAction batch. It first sends an empty
        /// credential list, then an empty plant UID and plant name, and sets the device name to the
        /// device's own UID. Any exception gives false.
        /// </summary>
        public bool CleanGateway(LibIpConnector.Model.BaseIpConnectorConnection connection)
        {
            try
            {
                // An empty list serializes to [], so the credential action carries no peers.
                List<LibIpConnector.Messages.Requests.SFActionRequest> actionRequests = CreateSynchronizePlantCredentialsActionRequests(connection, new List<LibIpConnector.Messages.Requests.SFSyncCredential>());
                actionRequests.AddRange(CreateSetPlantAndDeviceInfoSFActionRequests(connection, null, connection.TargetDevice.DeviceUID));
                connection.DoAction(actionRequests, 30000);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Sends the factory-reset command with the literal value Reset, using the 30000 timeout
        /// that every DoAction call here uses. true means only that no exception was thrown.
        /// </summary>
        public bool ResetGateway(LibIpConnector.Model.BaseIpConnectorConnection connection)
        {
            try
            {
                long sfId = connection.GetSFIds("SF_GatewaySetting", "SFE_Cmd_FactoryReset").FirstOrDefault();
                List<LibIpConnector.Messages.Requests.SFActionRequest> request = new List<LibIpConnector.Messages.Requests.SFActionRequest>() { new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_FactoryReset", "Reset") };
                connection.DoAction(request, 30000);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Writes plant UID, plant name and device name in one batch. The string DoAction returns
        /// is ignored, so true means only that no exception occurred, not that the gateway accepted
        /// the values.
        /// </summary>
        public bool SetPlantAndDeviceInfo(LibIpConnector.Model.BaseIpConnectorConnection connection, Plant plant, string deviceName)
        {
            try
            {
                List<LibIpConnector.Messages.Requests.SFActionRequest> actionRequests = CreateSetPlantAndDeviceInfoSFActionRequests(connection, plant, deviceName);

                string error = connection.DoAction(actionRequests, 30000);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Builds the three SF_GatewaySetting actions in the order plant UID, plant name, device
        /// name. A null plant writes an empty UID and name, and a null deviceName becomes empty, so
        /// every request carries a non-null value.
        /// </summary>
        private List<LibIpConnector.Messages.Requests.SFActionRequest> CreateSetPlantAndDeviceInfoSFActionRequests(LibIpConnector.Model.BaseIpConnectorConnection connection, Plant plant, string deviceName)
        {
            string plantUID;
            string plantName;

            if (plant == null)
            {
                plantUID = "";
                plantName = "";
            }
            else
            {
                plantUID = plant.PlantUID;
                plantName = plant.PlantName;
            }

            if (deviceName == null)
            {
                deviceName = "";
            }

            long sfId = connection.GetSFIds("SF_GatewaySetting", "SFE_Cmd_PlantUniqueID").FirstOrDefault();
            LibIpConnector.Messages.Requests.SFActionRequest plantUidActionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_PlantUniqueID", plantUID);

            sfId = connection.GetSFIds("SF_GatewaySetting", "SFE_Cmd_PlantName").FirstOrDefault();
            LibIpConnector.Messages.Requests.SFActionRequest plantNameActionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_PlantName", plantName);

            sfId = connection.GetSFIds("SF_GatewaySetting", "SFE_Cmd_DeviceName").FirstOrDefault();
            LibIpConnector.Messages.Requests.SFActionRequest deviceNameActionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_DeviceName", deviceName);

            return new List<LibIpConnector.Messages.Requests.SFActionRequest> { plantUidActionRequest, plantNameActionRequest, deviceNameActionRequest };
        }

        /// <summary>
        /// Subscribes to changes of SFE_State_ConfDoc. UnregisterForConfDocStatusChanges sends the
        /// matching unsubscribe for the same element.
        /// </summary>
        public bool RegisterForConfDocStatusChanges(LibIpConnector.Model.BaseIpConnectorConnection connection)
        {
            try
            {
                long sfId = connection.GetSFIds("SF_GatewaySetting", "SFE_State_ConfDoc").FirstOrDefault();
                List<LibIpConnector.Messages.Requests.SFRegisterRequest> request = new List<LibIpConnector.Messages.Requests.SFRegisterRequest>() { new LibIpConnector.Messages.Requests.SFRegisterRequest(sfId, new List<string>() { "SFE_State_ConfDoc" }) };
                connection.Register(request);
                return true;
            }
            catch { }
            return false;
        }

        public bool UnregisterForConfDocStatusChanges(LibIpConnector.Model.BaseIpConnectorConnection connection)
        {
            try
            {
                long sfId = connection.GetSFIds("SF_GatewaySetting", "SFE_State_ConfDoc").FirstOrDefault();
                List<LibIpConnector.Messages.Requests.SFUnregisterRequest> request = new List<LibIpConnector.Messages.Requests.SFUnregisterRequest>() { new LibIpConnector.Messages.Requests.SFUnregisterRequest(sfId, new List<string>() { "SFE_State_ConfDoc" }) };
                connection.Unregister(request);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Sends only the plant name action, leaving the plant UID and device name as they are.
        /// </summary>
        public bool UpdatePlantName(LibIpConnector.Model.BaseIpConnectorConnection connection, string plantName)
        {
            try
            {
                long sfId = connection.GetSFIds("SF_GatewaySetting", "SFE_Cmd_PlantName").FirstOrDefault();
                List<LibIpConnector.Messages.Requests.SFActionRequest> request = new List<LibIpConnector.Messages.Requests.SFActionRequest>() { new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_PlantName", plantName) };
                connection.DoAction(request, 30000);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Queries the timezone list and active timezone from SF_DateTimeConfig, then the date-time
        /// and mode from SF_DateTimeSetting, in one GetStatus call. This request order fixes the
        /// result positions ParseDateTimeSettings reads, so reordering either list breaks that
        /// parser. Any exception returns null.
        /// </summary>
        public string GetDateTimeSettings(LibIpConnector.Model.BaseIpConnectorConnection connection)
        {
            try
            {
                long sfId = connection.GetSFIds("SF_DateTimeConfig", "SFE_State_AvailableTimezones").FirstOrDefault();
                LibIpConnector.Messages.Requests.SFStatusRequest dateTimeConfigRequest = new LibIpConnector.Messages.Requests.SFStatusRequest(sfId, new List<string>() { "SFE_State_AvailableTimezones", "SFE_State_Timezone" });
                sfId = connection.GetSFIds("SF_DateTimeSetting", "SFE_State_DateTime").FirstOrDefault();
                LibIpConnector.Messages.Requests.SFStatusRequest dateTimeSettingsRequest = new LibIpConnector.Messages.Requests.SFStatusRequest(sfId, new List<string>() { "SFE_State_DateTime", "SFE_State_DateTimeMode" });
                List<LibIpConnector.Messages.Requests.SFStatusRequest> request = new List<LibIpConnector.Messages.Requests.SFStatusRequest>() { dateTimeConfigRequest, dateTimeSettingsRequest };
                return connection.GetStatus(request);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the config-completed flag as the string True or False and returns DoAction's
        /// reply, or null on an exception.
        /// </summary>
        public string UpdateServerNTPOperationCompletedStatus(LibIpConnector.Model.BaseIpConnectorConnection connection, bool isCompleted)
        {
            try
            {
                long sfId = connection.GetSFIds("SF_DateTimeConfig", "SFE_Cmd_ConfigCompleted").FirstOrDefault();
                LibIpConnector.Messages.Requests.SFActionRequest ntpActionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_ConfigCompleted", isCompleted ? "True" : "False");
                List<LibIpConnector.Messages.Requests.SFActionRequest> request = new List<LibIpConnector.Messages.Requests.SFActionRequest>() { ntpActionRequest };
                return connection.DoAction(request, 30000);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the date-time batch. Every device gets an NTP role, Server when isMasterDevice
        /// and Client otherwise, plus the timezone. Only the master also gets the date-time mode,
        /// and an explicit date-time only when that mode is exactly Manual, compared
        /// case-sensitively. For example, a non-master call sends two actions and ignores the mode
        /// and date-time arguments, while a master in Manual mode sends four.
        /// </summary>
        public string UpdateDateTimeSettings(LibIpConnector.Model.BaseIpConnectorConnection connection, string timezoneToSet, string datetimeModeToSet, string datetimeToSet, bool isMasterDevice)
        {
            try
            {
                List<LibIpConnector.Messages.Requests.SFActionRequest> actionRequests = new List<LibIpConnector.Messages.Requests.SFActionRequest>();

                long sfId = connection.GetSFIds("SF_DateTimeConfig", "SFE_Cmd_NTPServerClient").FirstOrDefault();
                LibIpConnector.Messages.Requests.SFActionRequest ntpActionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_NTPServerClient", isMasterDevice ? "Server" : "Client");
                actionRequests.Add(ntpActionRequest);

                sfId = connection.GetSFIds("SF_DateTimeConfig", "SFE_Cmd_Timezone").FirstOrDefault();
                LibIpConnector.Messages.Requests.SFActionRequest timezoneActionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_Timezone", timezoneToSet);
                actionRequests.Add(timezoneActionRequest);

                if (isMasterDevice)
                {
                    sfId = connection.GetSFIds("SF_DateTimeSetting", "SFE_Cmd_DateTimeMode").FirstOrDefault();
                    LibIpConnector.Messages.Requests.SFActionRequest datetimeModeActionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_DateTimeMode", datetimeModeToSet);
                    actionRequests.Add(datetimeModeActionRequest);
                }

                if (isMasterDevice && datetimeModeToSet == "Manual")
                {
                    sfId = connection.GetSFIds("SF_DateTimeSetting", "SFE_Cmd_DateTime").FirstOrDefault();
                    LibIpConnector.Messages.Requests.SFActionRequest datetimeActionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_DateTime", datetimeToSet);
                    actionRequests.Add(datetimeActionRequest);
                }
                return connection.DoAction(actionRequests, 30000);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the timezone alone, without touching the NTP role or date-time mode.
        /// </summary>
        public string UpdateTimezone(LibIpConnector.Model.BaseIpConnectorConnection connection, string timezoneToSet)
        {
            try
            {
                List<LibIpConnector.Messages.Requests.SFActionRequest> actionRequests = new List<LibIpConnector.Messages.Requests.SFActionRequest>();

                long sfId = connection.GetSFIds("SF_DateTimeConfig", "SFE_Cmd_Timezone").FirstOrDefault();
                LibIpConnector.Messages.Requests.SFActionRequest timezoneActionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_Timezone", timezoneToSet);
                actionRequests.Add(timezoneActionRequest);

                return connection.DoAction(actionRequests, 30000);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Asks SF_SIPConfig for the associations and the account count as two separate status
        /// requests in that order. They match the first and last results that
        /// ParseSIPAccountsSettings reads.
        /// </summary>
        public string GetSIPConfigSettings(LibIpConnector.Model.BaseIpConnectorConnection connection)
        {
            try
            {
                long sfId = connection.GetSFIds("SF_SIPConfig", "SFE_State_SipAssociations").FirstOrDefault();
                LibIpConnector.Messages.Requests.SFStatusRequest sipAssociationsRequest = new LibIpConnector.Messages.Requests.SFStatusRequest(sfId, new List<string>() { "SFE_State_SipAssociations" });

                sfId = connection.GetSFIds("SF_SIPConfig", "SFE_State_SipAccountsNum").FirstOrDefault();
                LibIpConnector.Messages.Requests.SFStatusRequest sipAccountsNumRequest = new LibIpConnector.Messages.Requests.SFStatusRequest(sfId, new List<string>() { "SFE_State_SipAccountsNum" });

                List<LibIpConnector.Messages.Requests.SFStatusRequest> request = new List<LibIpConnector.Messages.Requests.SFStatusRequest>() { sipAssociationsRequest, sipAccountsNumRequest };
                return connection.GetStatus(request);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the SIP associations with the given list, sent as one JSON array in a single
        /// action. Serialization errors are caught and give null, the same as connection errors.
        /// </summary>
        public string UpdateSipConfigSettings(LibIpConnector.Model.BaseIpConnectorConnection connection, List<SipAssociation> sipAssociations)
        {
            try
            {
                string sipAssociationsJson = JsonConvert.SerializeObject(sipAssociations);
                List<LibIpConnector.Messages.Requests.SFActionRequest> actionRequests = new List<LibIpConnector.Messages.Requests.SFActionRequest>();

                long sfId = connection.GetSFIds("SF_SIPConfig", "SFE_Cmd_SipAssociations").FirstOrDefault();
                LibIpConnector.Messages.Requests.SFActionRequest sipAssociationsActionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_SipAssociations", sipAssociationsJson);
                actionRequests.Add(sipAssociationsActionRequest);

                return connection.DoAction(actionRequests, 30000);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the associated third-party clients and returns the raw status reply unparsed.
        /// </summary>
        public string GetAssociatedClients(LibIpConnector.Model.BaseIpConnectorConnection connection)
        {
            try
            {
                long sfId = connection.GetSFIds("SF_ThirdPartyConfiguration", "SFE_State_AssociatedClients").FirstOrDefault();
                LibIpConnector.Messages.Requests.SFStatusRequest associatedClientsRequest = new LibIpConnector.Messages.Requests.SFStatusRequest(sfId, new List<string>() { "SFE_State_AssociatedClients" });
                List<LibIpConnector.Messages.Requests.SFStatusRequest> request = new List<LibIpConnector.Messages.Requests.SFStatusRequest>() { associatedClientsRequest };
                return connection.GetStatus(request);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The third-party client methods take the vendor's service-function id from the caller
        /// instead of looking it up by name. Deleting sends the client ID as the action value.
        /// </summary>
        public string DeleteThirdPartyClient(LibIpConnector.Model.BaseIpConnectorConnection connection, string clientID, long vendorSFId)
        {
            try
            {
                LibIpConnector.Messages.Requests.SFActionRequest actionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(vendorSFId, "SFE_Cmd_ClientDelete", clientID);
                List<LibIpConnector.Messages.Requests.SFActionRequest> request = new List<LibIpConnector.Messages.Requests.SFActionRequest>() { actionRequest };
                return connection.DoAction(request, 30000);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The rename value is a serialized ThirdPartyClient holding only ClientID and DisplayName.
        /// </summary>
        public string RenameThirdPartyClient(LibIpConnector.Model.BaseIpConnectorConnection connection, string clientId, string clientName, long vendorSFId)
        {
            try
            {
                var renameClientContent = new ThirdPartyClient { ClientID = clientId, DisplayName = clientName };
                LibIpConnector.Messages.Requests.SFActionRequest actionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(vendorSFId, "SFE_Cmd_ClientDisplayName", JsonConvert.SerializeObject(renameClientContent));
                List<LibIpConnector.Messages.Requests.SFActionRequest> request = new List<LibIpConnector.Messages.Requests.SFActionRequest>() { actionRequest };
                return connection.DoAction(request, 30000);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Asks the vendor function to generate a setup code labeled with clientName. Returns
        /// DoAction's reply, or null on an exception.
        /// </summary>
        public string AddThirdPartyClient(LibIpConnector.Model.BaseIpConnectorConnection connection, string clientName, long vendorSFId)
        {
            try
            {
                LibIpConnector.Messages.Requests.SFActionRequest actionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(vendorSFId, "SFE_Cmd_GenerateSetupCode", clientName);
                List<LibIpConnector.Messages.Requests.SFActionRequest> request = new List<LibIpConnector.Messages.Requests.SFActionRequest>() { actionRequest };
                return connection.DoAction(request, 30000);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes the current setup code by sending SFE_Cmd_DeleteSetupCode with the value Remove.
        /// </summary>
        public string RemovePendingAssociation(LibIpConnector.Model.BaseIpConnectorConnection connection, long vendorSFId)
        {
            try
            {
                LibIpConnector.Messages.Requests.SFActionRequest actionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(vendorSFId, "SFE_Cmd_DeleteSetupCode", "Remove");
                List<LibIpConnector.Messages.Requests.SFActionRequest> request = new List<LibIpConnector.Messages.Requests.SFActionRequest>() { actionRequest };
                return connection.DoAction(request, 30000);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Subscribes to both the setup code and its expiration time on the vendor function, as two
        /// requests in one Register call. UnregisterForSetupCodeStatusChanges mirrors it with the
        /// same two elements.
        /// </summary>
        public bool RegisterForSetupCodeStatusChanges(LibIpConnector.Model.BaseIpConnectorConnection connection, long vendorSFId)
        {
            try
            {
                LibIpConnector.Messages.Requests.SFRegisterRequest expirationTimeRequest = new LibIpConnector.Messages.Requests.SFRegisterRequest(vendorSFId, new List<string>() { "SFE_State_SetupCodeExpirationTime" });
                LibIpConnector.Messages.Requests.SFRegisterRequest setupCodeRequest = new LibIpConnector.Messages.Requests.SFRegisterRequest(vendorSFId, new List<string>() { "SFE_State_SetupCode" });
                List<LibIpConnector.Messages.Requests.SFRegisterRequest> request = new List<LibIpConnector.Messages.Requests.SFRegisterRequest>() { expirationTimeRequest, setupCodeRequest };
                connection.Register(request);
                return true;
            }
            catch { }
            return false;
        }

        public bool UnregisterForSetupCodeStatusChanges(LibIpConnector.Model.BaseIpConnectorConnection connection, long vendorSFId)
        {
            try
            {
                LibIpConnector.Messages.Requests.SFUnregisterRequest expirationTimeRequest = new LibIpConnector.Messages.Requests.SFUnregisterRequest(vendorSFId, new List<string>() { "SFE_State_SetupCodeExpirationTime" });
                LibIpConnector.Messages.Requests.SFUnregisterRequest setupCodeRequest = new LibIpConnector.Messages.Requests.SFUnregisterRequest(vendorSFId, new List<string>() { "SFE_State_SetupCode" });
                List<LibIpConnector.Messages.Requests.SFUnregisterRequest> request = new List<LibIpConnector.Messages.Requests.SFUnregisterRequest>() { expirationTimeRequest, setupCodeRequest };
                connection.Unregister(request);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Sends only the device name, leaving the plant fields as they are.
        /// </summary>
        public bool UpdateDeviceName(LibIpConnector.Model.BaseIpConnectorConnection connection, string deviceName)
        {
            try
            {
                long sfId = connection.GetSFIds("SF_GatewaySetting", "SFE_Cmd_DeviceName").FirstOrDefault();
                List<LibIpConnector.Messages.Requests.SFActionRequest> request = new List<LibIpConnector.Messages.Requests.SFActionRequest>() { new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_DeviceName", deviceName) };
                connection.DoAction(request, 30000);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Turns association mode on or off by sending On or Off. Unlike most bool methods here, it
        /// returns false directly from its catch block.
        /// </summary>
        public bool SetAssociationModeEnabled(LibIpConnector.Model.BaseIpConnectorConnection connection, bool associationModeEnabled)
        {
            try
            {
                string associationModeRawValue = associationModeEnabled ? "On" : "Off";
                long sfId = connection.GetSFIds("SF_Association", "SFE_Cmd_Association").FirstOrDefault();
                LibIpConnector.Messages.Requests.SFActionRequest associationActionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_Association", associationModeRawValue);
                List<LibIpConnector.Messages.Requests.SFActionRequest> actionRequests = new List<LibIpConnector.Messages.Requests.SFActionRequest>() { associationActionRequest };
                connection.DoAction(actionRequests, 30000);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds per-device peer credentials for a full mesh, dropping duplicate DeviceUIDs and
        /// keeping the first. Each unordered pair gets a fresh password, and each side receives the
        /// other's credential with that shared password. For example, A, B and C produce three
        /// passwords: A maps to [B, C], B to [A, C] and C to [A, B]. A single device maps to an
        /// empty list, and an empty input gives an empty dictionary.
        /// </summary>
        public Dictionary<String, List<LibIpConnector.Messages.Requests.SFSyncCredential>> GeneratePlantSyncCredentials(List<ByMeGateway> gatewaysOfPlant)
        {
            gatewaysOfPlant = gatewaysOfPlant.GroupBy(device => device.DeviceUID).Select(g => g.First()).ToList();
            Dictionary<String, List<LibIpConnector.Messages.Requests.SFSyncCredential>> plantCredentials = new Dictionary<String, List<LibIpConnector.Messages.Requests.SFSyncCredential>>();
            for (int index1 = 0; index1 < gatewaysOfPlant.Count; index1++)
            {
                ByMeGateway d1 = gatewaysOfPlant[index1];
                String uid1 = d1.DeviceUID;
                // The count check sits inside the loop but can only be true on its single pass,
                // where it gives the lone device an entry with no peers.
                if (gatewaysOfPlant.Count == 1)
                {
                    plantCredentials.Add(uid1, new List<LibIpConnector.Messages.Requests.SFSyncCredential>());
                    continue;
                }
                // Starting at index1 and skipping the equal index visits each pair once, so every
                // password is shared by exactly two devices.
                for (int index2 = index1; index2 < gatewaysOfPlant.Count; index2++)
                {
                    ByMeGateway d2 = gatewaysOfPlant[index2];
                    String uid2 = d2.DeviceUID;
                    if (index1 == index2)
                    {
                        continue;
                    }
                    String password = LibIpConnector.Service.RandomGeneratorService.GeneratePassword();
                    var cip1 = new LibIpConnector.Messages.Requests.SFSyncCredential(d1.Model, uid1, d1.DisplayName, d1.IpAddress, password);
                    var cip2 = new LibIpConnector.Messages.Requests.SFSyncCredential(d2.Model, uid2, d2.DisplayName, d2.IpAddress, password);

                    List<LibIpConnector.Messages.Requests.SFSyncCredential> credentials1;
                    if (plantCredentials.ContainsKey(uid1))
                    {
                        credentials1 = plantCredentials[uid1];
                    }
                    else
                    {
                        credentials1 = new List<LibIpConnector.Messages.Requests.SFSyncCredential>();
                        plantCredentials.Add(uid1, credentials1);
                    }
                    credentials1.Add(cip2);

                    List<LibIpConnector.Messages.Requests.SFSyncCredential> credentials2;
                    if (plantCredentials.ContainsKey(uid2))
                    {
                        credentials2 = plantCredentials[uid2];
                    }
                    else
                    {
                        credentials2 = new List<LibIpConnector.Messages.Requests.SFSyncCredential>();
                        plantCredentials.Add(uid2, credentials2);
                    }
                    credentials2.Add(cip1);
                }
            }
            return plantCredentials;
        }

        /// <summary>
        /// Sends one device's credential list, such as a value from GeneratePlantSyncCredentials,
        /// as a single JSON action. Returns DoAction's reply, or null when anything throws.
        /// </summary>
        public string SynchronizePlantCredentials(LibIpConnector.Model.BaseIpConnectorConnection connection, List<LibIpConnector.Messages.Requests.SFSyncCredential> plantCredentials)
        {
            try
            {
                List<LibIpConnector.Messages.Requests.SFActionRequest> actionRequests = CreateSynchronizePlantCredentialsActionRequests(connection, plantCredentials);
                return connection.DoAction(actionRequests, 30000);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Serializes the credentials into one SFE_Cmd_CredentialAssociation action. CleanGateway
        /// also uses it, passing an empty list.
        /// </summary>
        private List<LibIpConnector.Messages.Requests.SFActionRequest> CreateSynchronizePlantCredentialsActionRequests(LibIpConnector.Model.BaseIpConnectorConnection connection, List<LibIpConnector.Messages.Requests.SFSyncCredential> plantCredentials)
        {
            String credentialsJson = JsonConvert.SerializeObject(plantCredentials);
            long sfId = connection.GetSFIds("SF_Association", "SFE_Cmd_CredentialAssociation").FirstOrDefault();
            LibIpConnector.Messages.Requests.SFActionRequest associationActionRequest = new LibIpConnector.Messages.Requests.SFActionRequest(sfId, "SFE_Cmd_CredentialAssociation", credentialsJson);
            return new List<LibIpConnector.Messages.Requests.SFActionRequest> { associationActionRequest };
        }

        /// <summary>
        /// True when the current user's queue is non-empty. Any exception reads as false.
        /// </summary>
        public bool AreTherePendingSyncOperations()
        {
            try
            {
                ApplicationUser user = AuthenticationManager.User;
                return repositorySource.OperationQueueRepository.GetOperations(user).Count != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replays queued operations for the current user strictly in queue order. After each
        /// success the queue is re-read from the repository, so the loop ends only when the
        /// repository returns no operations. The first failure stops the replay with false and
        /// leaves the remaining operations untouched. With no signed-in user it returns false.
        /// </summary>
        public async Task<bool> StartSynchronization()
        {
            PCLLogger.Info("ByMeHelper.StartSynchronization: looking for pending cloud operations...");

            VCloudDataService dataService = VCloudDataService.Instance;
            // Offline mode is cleared before the replay, even when no user is signed in.
            dataService.OfflineMode = false;

            ApplicationUser user = AuthenticationManager.User;
            if (user != null)
            {
                List<Operation> pendingOperations = repositorySource.OperationQueueRepository.GetOperations(user);
                if (pendingOperations.Count > 0)
                {
                    PCLLogger.Debug("ByMeHelper.StartSynchronization: there are " + pendingOperations.Count + " pending operations");
                    PrintPendingOperationsItems(pendingOperations);
                }
                else
                {
                    PCLLogger.Debug("ByMeHelper.StartSynchronization: no pending operations");
                }
                while (pendingOperations.Count > 0)
                {
                    Operation operation = pendingOperations.FirstOrDefault();
                    // Only the first operation is performed on each pass, and the list is reloaded
                    // rather than trimmed locally.
                    if (await operation.Perform(this.repositorySource))
                    {
                        pendingOperations = repositorySource.OperationQueueRepository.GetOperations(user);
                    }
                    else
                    {
                        PCLLogger.Warn("ByMeHelper.StartSynchronization: cannot sync operations. Aborting...");
                        return false;
                    }
                }
                if (pendingOperations.Count == 0)
                {
                    PCLLogger.Info("ByMeHelper.StartSynchronization: sync completed successfully");
                }
                return true;
            }
            return false;
        }

        private void PrintPendingOperationsItems(List<Operation> pendingOperations)
        {
        }

        /// <summary>
        /// Sets each plant's Reachability from its stored gateways, then sorts the list with
        /// Plant's own ordering. A plant with no gateways, or with any gateway discovered on the
        /// LAN, is Local. Otherwise it is Remote if any gateway has an online association while
        /// offline mode is off, and NotReachable if not. Uses the repositorySource parameter, not
        /// the field.
        /// </summary>
        public void SortPlants(List<Plant> plants, IRepositorySource repositorySource)
        {
            foreach (Plant plant in plants)
            {
                ApplicationUser user = AuthenticationManager.User;
                List<ByMeGateway> plantDevices = repositorySource.GatewayRepository.GetGateways(user, plant.PlantUID);
                if (plantDevices.Count == 0)
                {
                    plant.Reachability = GatewayReachability.Local;
                    continue;
                }
                bool isPresentInPlant = false, isAvailableInCloud = false;
                foreach (ByMeGateway device in plantDevices)
                {
                    isPresentInPlant = isPresentInPlant || IpConnectorManager.Instance.IsDiscovered(device.DeviceUID);
                    try
                    {
                        // Once one gateway is known online, the || stops further association
                        // lookups. A missing association is therefore detected only for gateways
                        // checked before that point.
                        isAvailableInCloud = isAvailableInCloud || (!VCloudDataService.Instance.OfflineMode && repositorySource.AssociationRepository.GetAssociation(user, device.DeviceUID).IsOnline)
                            ;
                    }
                    catch (Exception e)
                    {
                        // A gateway without a stored association is removed from the local gateway
                        // repository and the loop moves on. Its isPresentInPlant contribution,
                        // computed before the lookup, still counts.
                        PCLLogger.Error(e);
                        PCLLogger.Warn("Association not found for gateway with UID " + device?.DeviceUID + ". This is due to a misaligned GatewayRepository. Forcing (local) deletion");
                        repositorySource.GatewayRepository.Remove(user, device?.DeviceUID);
                    }
                }
                if (isPresentInPlant)
                {
                    plant.Reachability = GatewayReachability.Local;
                }
                else if (isAvailableInCloud)
                {
                    plant.Reachability = GatewayReachability.Remote;
                }
                else
                {
                    plant.Reachability = GatewayReachability.NotReachable;
                }
            }
            plants.Sort();
        }

        /// <summary>
        /// Sorts the list in place. Ties within a class, and any pair of classes not listed, fall
        /// back to String.Compare on DisplayName, which is culture-sensitive and places a null name
        /// before any string.
        /// </summary>
        public void SortGatewaysByModelClass(List<ByMeGateway> gatewaysToSort)
        {
            // Order: Ag first, then Bluetooth, Saig, Vg, Other, then the remaining classes, with
            // Mts last. Devices of the same class are ordered by DisplayName.
            gatewaysToSort.Sort((g1, g2) => g1.DeviceClass == g2.DeviceClass ? String.Compare(g1.DisplayName, g2.DisplayName) :
                    g1.DeviceClass == BaseByMeGateway.ModelClass.Ag ? -1 : g2.DeviceClass == BaseByMeGateway.ModelClass.Ag ? 1 :
                    g1.DeviceClass == BaseByMeGateway.ModelClass.Bluetooth ? -1 : g2.DeviceClass == BaseByMeGateway.ModelClass.Bluetooth ? 1 :
                    g1.DeviceClass == BaseByMeGateway.ModelClass.Saig ? -1 : g2.DeviceClass == BaseByMeGateway.ModelClass.Saig ? 1 :
                    g1.DeviceClass == BaseByMeGateway.ModelClass.Vg ? -1 : g2.DeviceClass == BaseByMeGateway.ModelClass.Vg ? 1 :
                    g1.DeviceClass == BaseByMeGateway.ModelClass.Other ? -1 : g2.DeviceClass == BaseByMeGateway.ModelClass.Other ? 1 :
                    g1.DeviceClass == BaseByMeGateway.ModelClass.Mts ? 1 : g2.DeviceClass == BaseByMeGateway.ModelClass.Mts ? -1 :
                    String.Compare(g1.DisplayName, g2.DisplayName));
        }

        /// <summary>
        /// Returns the discovered plants not yet stored for the current user, in input order. Uses
        /// the repositorySource parameter rather than the field.
        /// </summary>
        public List<Plant> FilterDiscoveredPlants(List<Plant> discoveredPlants, IRepositorySource repositorySource)
        {
            List<Plant> plantsToTry = new List<Plant>();
            PlantRepository plantRepo = repositorySource.PlantRepository;

            foreach (Plant plant in discoveredPlants)
            {
                if (!plantRepo.Contains(AuthenticationManager.User, plant.PlantUID))
                {
                    plantsToTry.Add(plant);
                }
            }

            return plantsToTry;
        }
    }
}
