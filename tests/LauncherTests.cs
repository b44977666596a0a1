/*
 * Runs the view model against a local HTTP server that serves a temporary catalogue of zips, each
 * holding an exe and a data file whose text is the product and version, such as "eee 10". The
 * server is reached through WebRequest.DefaultWebProxy. Each test gets its own current directory,
 * so installs land in relative folders, and Dispose stops the server and restores the directory.
 * Installs finish in the background, so tests poll with WaitFor. Parallel runs are turned off
 * because the current directory and the default proxy are shared by the whole process.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evdaVik.Tests
{
    /// <summary>
    /// Drives MainWindowViewModel as the window does, in a fresh current directory, with
    /// WebRequest.DefaultWebProxy pointed at the CDN stand-in over a catalogue folder made here.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// The relative folder that an eee Release install lands in, under the per-test current
        /// directory. The Play test's error message shows the view model using this same backslash
        /// form.
        /// </summary>
        private const string InstallFolder = "installs\\eee\\Release";
        private readonly string oldDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// Kept apart from the working directory, so its zips are not counted by the search for
        /// leftover zips, which only looks under ".".
        /// </summary>
        private readonly string catalogue = NewFolder();
        /// <summary>
        /// Set only by Serve, so it stays null in the test that runs without a server; hence the
        /// null check in Dispose.
        /// </summary>
        private CdnServer.CdnServer server;

        public LauncherTests()
        {
            // xUnit builds a new instance for each test, so every test starts in an empty folder
            // of its own.
            Directory.SetCurrentDirectory(NewFolder());
        }

        public void Dispose()
        {
            server?.Dispose();
            Directory.SetCurrentDirectory(oldDirectory);
        }

        [Fact]
        public void WithoutTheApiNothingIsAvailableOrOffered()
        {
            // The proxy points at a port that was just freed and has no listener, so every
            // catalogue request fails to connect.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", FreePort());
            var vm = new MainWindowViewModel();
            Assert.Equal(3, vm.LeftHandMenus.Count);
            Assert.Empty(vm.Versions);

            vm.SelectedItem = vm.LeftHandMenus[0];

            Assert.Equal("selbevex 3.0", vm.Body.Title);
            Assert.Equal("Not available", vm.VersionAvailable);
            Assert.Equal("Not installed", vm.VersionInstalled);
            Assert.False(vm.OfferInstall);
            Assert.False(vm.OfferUpdate);
            Assert.False(vm.OfferPlay);
        }

        [Fact]
        public void LoadReadsTheVersionsOfBothProductsAndAllBranches()
        {
            var vm = Serve();

            // The expected order puts 2 before 10, which holds only if VersionNumber orders as a
            // number and not as text. Branches come back lowercase, as their folder names.
            Assert.Equal(new[]
            {
                "eee beta 11 http://fastcdn.launcher-products.example/eee/beta/eee_11.zip",
                "eee release 2 http://fastcdn.launcher-products.example/eee/release/eee_2.zip",
                "eee release 10 http://fastcdn.launcher-products.example/eee/release/eee_10.zip",
                "emp release 5 http://fastcdn.launcher-products.example/emp/release/emp_5.zip",
            }, vm.Versions
                .OrderBy(v => v.App).ThenBy(v => v.Branch).ThenBy(v => v.VersionNumber)
                .Select(v => v.App + " " + v.Branch + " " + v.VersionNumber + " " + v.Url));
        }

        [Fact]
        public void PickingProductAndBranchShowsItsNewestVersion()
        {
            var vm = Serve();

            vm.SelectedItem = vm.LeftHandMenus[0];
            // Within the release branch, 10 is newer than 2. Beta 11 is not counted because it
            // belongs to another branch.
            Assert.Equal("10", vm.VersionAvailable);
            Assert.Equal("Not installed", vm.VersionInstalled);
            Assert.True(vm.OfferInstall);
            Assert.False(vm.OfferUpdate);
            Assert.False(vm.OfferPlay);

            // The catalogue has no alpha folder, so nothing is available and nothing is offered.
            vm.SelectedBranch = "Alpha";
            Assert.Equal("Not available", vm.VersionAvailable);
            Assert.False(vm.OfferInstall);
            Assert.False(vm.OfferUpdate);
            Assert.False(vm.OfferPlay);

            // The branch is set back to Release before switching products, so the second product's
            // release version 5 is the one shown.
            vm.SelectedBranch = "Release";
            vm.SelectedItem = vm.LeftHandMenus[1];
            Assert.Equal("selbevex pro", vm.Body.Title);
            Assert.Equal("5", vm.VersionAvailable);
        }

        [Fact]
        public void InstallUnpacksTheNewestVersionAndOffersPlay()
        {
            var vm = Serve();
            vm.SelectedItem = vm.LeftHandMenus[0];

            // A download that fails says so and leaves Install offered.
            string zip = Path.Combine(catalogue, "eee", "release", "eee_10.zip");
            // The file list was already read at load, so version 10 is still listed, but its
            // download now gets a 404 from the server.
            File.Move(zip, zip + ".away");
            vm.Install();
            WaitFor(() => vm.InstallMessage == "Download failed");
            Assert.True(vm.ShowInstallMessage);
            Assert.True(vm.OfferInstall);
            File.Move(zip + ".away", zip);

            // With the zip back in place, the same install succeeds.
            Install(vm);

            Assert.Equal("eee 10", File.ReadAllText(Path.Combine(InstallFolder, "selbevex3.0.exe")));
            Assert.Equal("eee 10", File.ReadAllText(Path.Combine(InstallFolder, "data", "level.txt")));
            // The downloaded zip must be gone after unpacking.
            Assert.Empty(Directory.GetFiles(".", "*.zip", SearchOption.AllDirectories));
            Assert.Equal("10", File.ReadAllText(InstallFolder + "\\version.txt"));
            Assert.Equal(vm.VersionAvailable, vm.VersionInstalled);
            Assert.True(vm.OfferPlay);
            Assert.False(vm.OfferInstall);
            Assert.False(vm.OfferUpdate);
            // Progress may reach 100 only after the message hides, so it is waited for separately.
            WaitFor(() => vm.InstallAmount == 100);
        }

        [Fact]
        public void RefreshOffersANewerVersionAsUpdate()
        {
            var vm = Serve();
            vm.SelectedItem = vm.LeftHandMenus[0];
            Install(vm);
            // The new zip is not seen until the catalogue is read again.
            AddZip("eee", "release", 12);

            // Load re-reads the catalogue and UpdateVersions recomputes the shown fields; this
            // test calls both, in this order.
            vm.Load();
            vm.UpdateVersions();
            Assert.Equal("12", vm.VersionAvailable);
            Assert.Equal("10", vm.VersionInstalled);
            Assert.True(vm.OfferUpdate);
            Assert.False(vm.OfferInstall);
            Assert.False(vm.OfferPlay);

            Install(vm);
            Assert.Equal("12", vm.VersionInstalled);
            Assert.Equal("eee 12", File.ReadAllText(Path.Combine(InstallFolder, "data", "level.txt")));
            Assert.True(vm.OfferPlay);

            // An installed version whose branch is gone from the catalogue offers nothing.
            Directory.Delete(Path.Combine(catalogue, "eee", "release"), true);
            // The server answers GetDirectory for a missing folder with an empty list.
            vm.Load();
            vm.UpdateVersions();
            Assert.Equal("Not available", vm.VersionAvailable);
            Assert.False(vm.OfferUpdate);
            Assert.False(vm.OfferPlay);
        }

        [Fact]
        public void PlayStartsTheExeInItsInstallFolder()
        {
            var vm = Serve();
            vm.SelectedItem = vm.LeftHandMenus[0];
            Install(vm);

            // The path is a Windows one, so on this machine the start fails and names what it tried.
            var e = Assert.Throws<Win32Exception>(() => vm.Play());
            // The "packs" folder exists even though starting the exe threw.
            Assert.True(Directory.Exists("packs"));
            Assert.Contains("ApplicationName='" + InstallFolder + "\\selbevex3.0.exe'", e.Message);
            Assert.Contains("CurrentDirectory='" + InstallFolder + "'", e.Message);
        }

        private MainWindowViewModel Serve()
        {
            // Builds eee release 2 and 10, eee beta 11 and emp release 5.
            AddZip("eee", "release", 2);
            AddZip("eee", "release", 10);
            AddZip("eee", "beta", 11);
            AddZip("emp", "release", 5);
            int port = FreePort();
            server = new CdnServer.CdnServer(catalogue, port);
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            // The proxy is set before the view model is built, so the view model's catalogue
            // requests go through this server.
            return new MainWindowViewModel();
        }

        private void AddZip(string product, string branch, int version)
        {
            string folder = Path.Combine(catalogue, product, branch);
            Directory.CreateDirectory(folder);
            using (ZipArchive zip = ZipFile.Open(Path.Combine(folder, product + "_" + version + ".zip"), ZipArchiveMode.Create))
            {
                foreach (string name in new[] { "selbevex3.0.exe", "data/level.txt" })
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write(product + " " + version);
                }
            }
        }

        private static void Install(MainWindowViewModel vm)
        {
            vm.Install();
            // The install message hides once the install is done, whether it succeeded or not.
            WaitFor(() => !vm.ShowInstallMessage);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for up to 30 seconds. The assert fails the test with "timed out"
            // once the deadline passes.
            DateTime deadline = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(20);
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick a free port. The listener is stopped so the server can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }
    }
}
