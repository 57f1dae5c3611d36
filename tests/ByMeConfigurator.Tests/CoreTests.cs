/*
 * Checks the app core's local storage and firmware handling without a device: encrypted plant and
 * gateway repositories, extracting zip packages into the firmware folder, and reading a package's
 * firmware metadata. The constructor points BYME_DATA_DIR at a fresh temp folder, so every file
 * the repositories and FileRepository write lands there, and Dispose deletes that folder. SignedIn
 * builds an Account whose access token is a JWT-shaped string carrying the user id as its sub
 * claim. Restart clears a repository singleton, so the next GetInstanceAsync builds a new instance
 * from the file on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ByMeConfigurator.Common;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.Service;
using Xamarin.Auth;
using Xunit;

namespace ByMeConfigurator.Tests
{
    /// <summary>
    /// The app core's local rules: encrypted repositories, firmware packages.
    /// Each test gets its own data folder through BYME_DATA_DIR.
    /// </summary>
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own
        /// random folder name.
        /// </summary>
        private readonly string dataDir = Path.Combine(Path.GetTempPath(), "byme-core-" + Guid.NewGuid().ToString("N"));

        public CoreTests()
        {
            // This runs before the test body, so the variable is set before any repository or
            // FileRepository is first used in that test.
            Environment.SetEnvironmentVariable("BYME_DATA_DIR", dataDir);
        }

        public void Dispose()
        {
            try
            {
                // The delete is recursive, so it also removes the repositories and firmware
                // subfolders; only IOException is swallowed.
                Directory.Delete(dataDir, true);
            }
            catch (IOException)
            {
                // The logger may still be writing its file.
            }
        }

        /// <summary>
        /// Base64url without padding, the encoding of JWT segments: "a" gives "YQ==" in Base64 and
        /// "YQ" here, and '+' and '/' become '-' and '_'.
        /// </summary>
        private static string Base64Url(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static Account SignedIn(string userUID)
        {
            // The expiry is one hour ahead, so the token's exp claim lies in the future for the
            // whole test.
            long exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            // The token has the usual header.payload.signature form, but the last segment is
            // literal text rather than a real signature.
            string token = Base64Url("{\"alg\":\"RS256\"}") + "." + Base64Url($"{{\"sub\":\"{userUID}\",\"email\":\"{userUID}@example.com\",\"exp\":{exp}}}") + ".signature";
            // The refresh token is per user as well, so two users never share one.
            return new Account(string.Empty, new Dictionary<string, string> { { "access_token", token }, { "refresh_token", "refresh-" + userUID } });
        }

        /// <summary>
        /// What an app restart does to a repository singleton: a new instance that reads its file.
        /// </summary>
        private static Task<T> Restart<T>(Func<Task<T>> getInstance)
        {
            // T must declare a private static field named exactly _instance; otherwise GetField
            // returns null and SetValue throws NullReferenceException.
            typeof(T).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            return getInstance();
        }

        [Fact]
        public async Task PlantRepository_ReadsBackAfterRestartOnlyForItsUser()
        {
            var alice = new ApplicationUser(SignedIn("alice"));
            var bob = new ApplicationUser(SignedIn("bob"));
            // Two separately built ApplicationUsers for the same user must produce the same
            // password, because reopening the file after a restart depends on it.
            Assert.Equal(alice.CreateRepositoryPassword(), new ApplicationUser(SignedIn("alice")).CreateRepositoryPassword());

            PlantRepository repository = await Restart(() => PlantRepository.GetInstanceAsync(alice.CreateRepositoryPassword()));
            await repository.Update(alice, new Plant { PlantUID = "plant-1", PlantName = "Villa Rossi" });
            // The plant name must not appear as plain text in the file, which shows that the
            // contents are encrypted.
            Assert.DoesNotContain("Villa Rossi", File.ReadAllText(Path.Combine(dataDir, "repositories", "plants.json")));

            repository = await Restart(() => PlantRepository.GetInstanceAsync(alice.CreateRepositoryPassword()));
            Assert.Equal("Villa Rossi", repository.GetPlant(alice, "plant-1")?.PlantName);
            Assert.Empty(repository.GetPlants(bob));

            // Opened with bob's password, the repository shows no plants to either user.
            repository = await Restart(() => PlantRepository.GetInstanceAsync(bob.CreateRepositoryPassword()));
            Assert.Empty(repository.GetPlants(alice));
            Assert.Empty(repository.GetPlants(bob));
        }

        [Fact]
        public async Task PlantRepository_OpensAndWritesAgainAfterAFailure()
        {
            var alice = new ApplicationUser(SignedIn("alice"));
            // A single-space password must make opening fail; Restart clears the singleton first
            // so the failing attempt actually reads the file.
            await Assert.ThrowsAnyAsync<Exception>(() => Restart(() => PlantRepository.GetInstanceAsync(" ")));
            // The next open must not stay stuck on the failed attempt; WaitAsync turns a hang into
            // a TimeoutException after 10 seconds.
            PlantRepository repository = await PlantRepository.GetInstanceAsync(alice.CreateRepositoryPassword()).WaitAsync(TimeSpan.FromSeconds(10));

            string file = Path.Combine(dataDir, "repositories", "plants.json");
            // A directory placed at the file's path makes the write fail; once it is deleted, the
            // same instance must be able to write again.
            Directory.CreateDirectory(file);
            await Assert.ThrowsAnyAsync<Exception>(() => repository.Update(alice, new Plant { PlantUID = "plant-1", PlantName = "Villa Rossi" }));
            Directory.Delete(file);
            await repository.Update(alice, new Plant { PlantUID = "plant-1", PlantName = "Villa Rossi" }).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(File.Exists(file));
        }

        [Fact]
        public async Task GatewayRepository_KeepsTheOtherUsersGatewaysWhenOneSignsOut()
        {
            var alice = new ApplicationUser(SignedIn("alice"));
            var bob = new ApplicationUser(SignedIn("bob"));
            ByMeGatewayRepository repository = await Restart(() => ByMeGatewayRepository.GetInstanceAsync());
            await repository.Update(alice, new ByMeGateway { DeviceUID = "GW-A" });
            await repository.Update(bob, new ByMeGateway { DeviceUID = "GW-B" });

            // Only alice's entries should go; the restart that follows checks that the file itself
            // no longer holds them.
            await repository.RemoveAllUserData(alice);

            repository = await Restart(() => ByMeGatewayRepository.GetInstanceAsync());
            Assert.Null(repository.GetGateway(alice, "GW-A"));
            Assert.NotNull(repository.GetGateway(bob, "GW-B"));
        }

        [Fact]
        public async Task UnzipFile_ReplacesAnOlderFileAndFailsOnABrokenArchive()
        {
            string folder = Path.Combine(dataDir, FileRepository.DefaultFWUpdateFilesFolderName);
            Directory.CreateDirectory(folder);
            // This older file at the same path must be overwritten by the archive entry of the
            // same name.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "the notes of the older firmware");
            var package = new MemoryStream();
            // leaveOpen is true, so disposing the archive writes its central directory but leaves
            // the MemoryStream usable for reading.
            using (var archive = new ZipArchive(package, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("notes.txt").Open()))
            {
                writer.Write("new notes");
            }
            package.Position = 0;

            await FileRepository.Instance.UnzipFile(package, FileRepository.DefaultFWUpdateFilesFolderName);

            Assert.Equal("new notes", File.ReadAllText(Path.Combine(folder, "notes.txt")));
            // Bytes that are not a zip archive must make extraction throw.
            await Assert.ThrowsAnyAsync<Exception>(() => FileRepository.Instance.UnzipFile(new MemoryStream(Encoding.UTF8.GetBytes("not an archive")), FileRepository.DefaultFWUpdateFilesFolderName));
        }

        [Fact]
        public async Task FirmwareMetadata_IsReadFromThePackage()
        {
            var package = new MemoryStream();
            using (var archive = new ZipArchive(package, ZipArchiveMode.Create, true))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("firmware.zip").Open()))
                {
                    writer.Write("payload");
                }
                using (var writer = new StreamWriter(archive.CreateEntry("metadata.json").Open()))
                {
                    writer.Write("{\"model\":\"MTS7\",\"version\":\"2.1.0\",\"type\":\"firmware\"}");
                }
            }
            package.Position = 0;

            FirmwareMetadata metadata = await FileRepository.Instance.ExtractFirmwareMetadata(package);

            Assert.Equal("MTS7", metadata.Model);
            Assert.Equal("2.1.0", metadata.Version);
            var gateway = new ByMeGateway { Model = "MTS7" };
            gateway.DeviceInfo.AdditionalInfo.Specific.FirmwareVersion = "2.0.4";
            // Package model MTS7 at 2.1.0, gateway MTS7 at 2.0.4: accepted when the second
            // argument is false, refused with ArgumentException when it is true.
            metadata.RaiseIfIncompatible(gateway, false);
            Assert.Throws<ArgumentException>(() => metadata.RaiseIfIncompatible(gateway, true));
            // A different model (MTS10) is refused.
            Assert.Throws<ArgumentException>(() => metadata.RaiseIfIncompatible(new ByMeGateway { Model = "MTS10" }, false));
            gateway.DeviceInfo.AdditionalInfo.Specific.FirmwareVersion = "2.2.0";
            // A gateway already at 2.2.0, newer than the package's 2.1.0, is refused.
            Assert.Throws<ArgumentException>(() => metadata.RaiseIfIncompatible(gateway, false));
        }
    }
}
