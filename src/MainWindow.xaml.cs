/*
 * Runs a launcher window that lists product versions from a remote directory service, then
 * installs or starts the chosen one. The window's handlers forward to MainWindowViewModel, whose
 * Load builds the menu and a Version list from JSON fetched per product and branch. Picking a menu
 * item sets productSelected and Body. Changing Body or SelectedBranch reruns UpdateVersions, which
 * compares the newest remote version with the local version.txt to set the Offer flags. Install
 * downloads and unpacks a zip into installs\product\branch, and Play starts the executable there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Newtonsoft.Json;

namespace evdaVik
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The cast needs DataContext to be a MainWindowViewModel, or it throws
        /// InvalidCastException. The view model constructor has already run Load once, so this
        /// fetches the lists a second time.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((MainWindowViewModel)DataContext).Load();
        }

        private void InstallClicked(object sender, MouseButtonEventArgs e)
        {
            ((MainWindowViewModel)DataContext).Install();
        }

        private void Play(object sender, MouseButtonEventArgs e)
        {
            ((MainWindowViewModel)DataContext).Play(); 
        }

        /// <summary>
        /// Load replaces Versions first, so UpdateVersions then recomputes the Offer flags against
        /// the freshly fetched list.
        /// </summary>
        private void RefreshClicked(object sender, MouseButtonEventArgs e)
        {
            ((MainWindowViewModel)DataContext).Load();
            ((MainWindowViewModel)DataContext).UpdateVersions();
        }
    }

    public class MainWindowViewModel : BaseViewModel
    {
        /// <summary>
        /// UpdateVersions leaves at most one of offerInstall, offerUpdate and offerPlay true, and
        /// none when no remote version exists.
        /// </summary>
        private bool offerInstall;
        private bool offerPlay;

        public bool OfferInstall
        {
            get { return offerInstall; }
            set { Set(ref offerInstall, value); }
        }

        public bool OfferPlay
        {
            get { return offerPlay; }
            set { Set(ref offerPlay, value); }
        }


        private string installMessage = "Installing...";
        private float installAmount = 50;
        private bool showInstallMessage;
        private bool offerUpdate;

        public string InstallMessage
        {
            get { return installMessage; }
            set { Set(ref installMessage, value); }
        }

        public float InstallAmount
        {
            get { return installAmount; }
            set { Set(ref installAmount, value); }
        }

        public bool ShowInstallMessage
        {
            get { return showInstallMessage; }
            set
            {
                Set(ref showInstallMessage, value);
            }
        }

        public bool OfferUpdate
        {
            get { return offerUpdate; }
            set { Set(ref offerUpdate, value); }
        }

        /// <summary>
        /// These names are capitalised, while Version.Branch comes lower-case from the server path,
        /// so lookups lower-case SelectedBranch. The install folder keeps the capitalised name.
        /// </summary>
        public List<string> SoftwareBranches { get; set; } = new List<string> { "Release", "Beta", "Alpha" };

        /// <summary>
        /// It stays empty until a product menu item is chosen. Until then, paths get an empty
        /// segment and no Version matches, so UpdateVersions reports "Not available".
        /// </summary>
        private string productSelected = "";
        private string selectedBranch = "Release";

        public string SelectedBranch
        {
            get { return selectedBranch; }
            set
            {
                Set(ref selectedBranch, value);
                // The Offer flags are recomputed on every assignment, even when Set found the
                // value unchanged.
                UpdateVersions();
            }
        }

        /// <summary>
        /// Starts the installed executable with its own install folder as the working directory.
        /// The relative "packs" folder is created first because Install points packs.txt at it.
        /// </summary>
        internal void Play()
        {
            Directory.CreateDirectory("packs");

            string installPath = "installs\\" + productSelected + "\\" + SelectedBranch;
            string exeName = "selbevex3.0.exe";

            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.WorkingDirectory = installPath;
            proc.StartInfo.FileName = installPath + "\\" + exeName;
            proc.StartInfo.CreateNoWindow = true;
            proc.Start();
        }

        /// <summary>
        /// Recursively copies a folder, overwriting files of the same name at the destination. It
        /// throws DirectoryNotFoundException when the source is missing.
        /// </summary>
        static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = System.IO.Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, true);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = System.IO.Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// VersionAvailable must be a number matching a Version for the current product and
        /// lower-cased branch. Otherwise int.Parse or First throws; UpdateVersions hides install
        /// and update in that case. For eee, Release and version 12, the zip is saved as
        /// installs\eee\Release\eee_12.zip.
        /// </summary>
        internal void Install()
        {
            ShowInstallMessage = true;
            InstallMessage = "Installing " + productSelected + "\\" + SelectedBranch;
            string fullPath = "installs\\" + productSelected + "\\" + SelectedBranch;
            Directory.CreateDirectory(fullPath);

            var url = Versions.First(x => x.App == productSelected && x.Branch == SelectedBranch.ToLower() && x.VersionNumber == int.Parse(VersionAvailable)).Url;

            string zipPath = fullPath + "\\" + productSelected + "_" + this.VersionAvailable + ".zip";

            WebClient client = new WebClient();
            client.DownloadProgressChanged += client_DownloadProgressChanged;
            // This handler runs once the async download ends. It disposes the client, then on
            // success extracts, copies, records the version and refreshes the flags.
            client.DownloadFileCompleted += (sender, e) =>
            {
                client.Dispose();
                if (e.Error != null || e.Cancelled)
                {
                    InstallMessage = "Download failed";
                    return;
                }

                // ExtractToDirectory fails when a target file already exists, so any earlier temp
                // folder is removed first.
                if (Directory.Exists("temp"))
                {
                    Directory.Delete("temp", true);
                }
                Directory.CreateDirectory("temp");

                InstallMessage = "Extracting...";
                ZipFile.ExtractToDirectory(zipPath, "temp");

                // Extracted files overwrite those of an earlier install in the same branch folder.
                // Files absent from the new zip are left in place.
                DirectoryCopy("temp", fullPath, true);

                File.Delete(zipPath);
                try
                {
                    Directory.Delete("temp", true);
                }
                catch { }

                // UpdateVersions compares this text exactly with VersionAvailable, so a matching
                // version then offers Play.
                File.WriteAllText(fullPath + "\\version.txt", this.VersionAvailable);
                File.WriteAllText(fullPath + "\\packs.txt", Directory.GetCurrentDirectory() + "\\packs");

                UpdateVersions();

                ShowInstallMessage = false;
            };
            url = url.Replace("oldcdn", "fastcdn");
            url = url.Replace("http://cdn", "http://fastcdn");
            client.DownloadFileAsync(new Uri(url), zipPath);
        }

        /// <summary>
        /// The percentage is truncated to a whole number, so 512 of 2048 bytes gives 25.
        /// </summary>
        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            double bytesIn = e.BytesReceived;
            double totalBytes = e.TotalBytesToReceive;
            double percentage = bytesIn / totalBytes * 100;
            InstallAmount = (int)percentage;
        }

        private string versionInstalled;

        public string VersionInstalled
        {
            get { return versionInstalled; }
            set { Set(ref versionInstalled, value); }
        }
        private string versionAvailable;

        public string VersionAvailable
        {
            get { return versionAvailable; }
            set { Set(ref versionAvailable, value); }
        }

        /// <summary>
        /// Picks the highest VersionNumber for the current product and branch, then sets the flags.
        /// By default Install is offered. A readable version.txt switches this to Update, and an
        /// equal version string switches it to Play only. With no remote version, Install and
        /// Update are both withheld.
        /// </summary>
        public void UpdateVersions()
        {
            var latestV = Versions
                .Where(x => x.App == productSelected && x.Branch == SelectedBranch.ToLower())
                .OrderByDescending(p => p.VersionNumber)
                .FirstOrDefault();

            VersionAvailable = latestV?.VersionNumber.ToString();
            if (string.IsNullOrWhiteSpace(VersionAvailable))
            {
                VersionAvailable = "Not available";
            }

            string localVersion = "Not installed";
            OfferUpdate = false;
            OfferInstall = true;
            OfferPlay = false;

            try
            {
                // A missing file or folder throws, which leaves "Not installed" and the Install
                // offer in place.
                localVersion = File.ReadAllText("installs\\" + productSelected + "\\" + SelectedBranch + "\\version.txt");
                OfferUpdate = true;
                OfferInstall = false;
            }
            catch { }
            this.VersionInstalled = localVersion;

            if (VersionAvailable == VersionInstalled)
            {
                OfferPlay = true;
                OfferInstall = false;
                OfferUpdate = false;
            }

            if (VersionAvailable == "Not available")
            {
                OfferInstall = false;
                OfferUpdate = false;
            }
        }

        private ObservableCollection<LeftHandMenuItems> leftHandMenus = new ObservableCollection<LeftHandMenuItems>();

        public ObservableCollection<LeftHandMenuItems> LeftHandMenus
        {
            get => leftHandMenus;
            set => Set(ref leftHandMenus, value);
        }

        private LeftHandMenuItems selectedItem;

        /// <summary>
        /// OnSelect runs only when the selection really changes. Items without an action, such as
        /// settings, do nothing.
        /// </summary>
        public LeftHandMenuItems SelectedItem
        {
            get => selectedItem;
            set
            {
                if (Set(ref selectedItem, value))
                    value?.OnSelect?.Invoke();
            }
        }

        private string title;

        public MainWindowViewModel()
        {
            // Fetching runs here, so the view model is filled before the window binds to it.
            Load();
        }

        public string Title
        {
            get { return title; }
            set { Set(ref title, value); }
        }

        /// <summary>
        /// Menu actions evaluate GetEEEBody or GetEMPBody before this setter runs, so
        /// productSelected is already updated when UpdateVersions filters by it.
        /// </summary>
        public BodyContent Body
        {
            get => body;
            set
            {
                Set(ref body, value);
                UpdateVersions();
            }
        }

        private BodyContent body;
        private ObservableCollection<Version> versions;

        public ObservableCollection<Version> Versions
        {
            get { return versions; }
            set { Set(ref versions, value); }
        }

        /// <summary>
        /// Replaces the menu items and rebuilds Versions from six folder requests: eee and emp,
        /// each with alpha, beta and release. The requests run one after another on the calling
        /// thread. A folder whose request fails contributes no entries.
        /// </summary>
        internal void Load()
        {
            LeftHandMenus = new ObservableCollection<LeftHandMenuItems>
            {
                new LeftHandMenuItems
                {
                    Title = "selbevex 3.0",
                    ImageLocation = "http://www.launcher-products.example/content/products/09216086-1728-4B81-8FB6-FAA05E959608.png",
                    SubText = "enhanced. evolved.",
                    OnSelect = () => Body = GetEEEBody()
                },
                new LeftHandMenuItems
                {
                    Title = "selbevex pro",
                    ImageLocation = "http://www.launcher-products.example/content/products/47878FBA-F3F1-4AF7-8D4F-9FFE7A52EEE1.png",
                    SubText = "the next generation",
                    OnSelect = () => Body = GetEMPBody()
                },
                             new LeftHandMenuItems
             {
                 Title = "settings"
             }
            };

            List<Version> verList = new List<Version>();
            foreach (string product in new string[] { "eee", "emp" })
            {
                foreach (string branch in new string[] { "alpha", "beta", "release" })
                {
                    verList.AddRange(GetVersions(product + "/" + branch + "/"));
                }
            }
            Versions = new ObservableCollection<Version>(verList);
        }

        /// <summary>
        /// The folder's slashes are escaped in the query, so "eee/alpha/" is sent as
        /// "eee%2Falpha%2F". A failed request yields an empty list. Parsing errors after the
        /// download are not caught.
        /// </summary>
        public List<Version> GetVersions(string folder)
        {
            List<Version> versions = new List<Version>();

            string reqString = "http://api.launcher-products.example/Cloud/Cloud/GetDirectory?folder=" + folder.Replace("/", "%2F");
            string responseBody;
            using (WebClient w = new WebClient())
            {
                responseBody = "";
                try
                {
                    responseBody = w.DownloadString(reqString);
                }
                catch
                {
                    return new List<Version>();
                }

                // Each file name must look like app_number.ext. For example, "eee_12.zip" gives
                // App "eee" and VersionNumber 12. Branch is the second non-empty FullPath segment,
                // so "/eee/alpha/eee_12.zip" gives "alpha".
                var files = JsonConvert.DeserializeObject<List<CDNFileDetails>>(responseBody);
                foreach (var file in files)
                {
                    versions.Add(new Version
                    {
                        Url = "http://fastcdn.launcher-products.example" + file.FullPath,
                        VersionNumber = int.Parse(file.Name.Split('_')[1].Split('.').First()),
                        App = file.Name.Split('_').First(),
                        Branch = file.FullPath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries)[1],
                        Released = file.DateModified,
                        Size = file.Size.ToString()
                    });
                }
            }

            return versions;
        }


        /// <summary>
        /// Setting productSelected here is a side effect that Install, Play and UpdateVersions all
        /// depend on.
        /// </summary>
        public BodyContent GetEEEBody()
        {
            productSelected = "eee";
            return new BodyContent
            {
                Title = "selbevex 3.0",
                SubTitle = "enhanced. evolved.",
                BodyText = "The next evolution of the selbevex+ line of products, we've taken the original engine, reworked the entire UI system, increased its power in every way and made it available on the PC",
                BackgroundImage = "http://www.launcher-products.example/content/rave.jpg",
                IsSoftware = true,
            };
        }

        public BodyContent GetEMPBody()
        {
            productSelected = "emp";
            return new BodyContent
            {
                Title = "selbevex pro",
                SubTitle = "the next generation",
                BodyText = "What we always believed selbevex could be, realized.",
                BackgroundImage = "https://images.example/2013/03/street-lights-wallpaper.jpg",
                IsSoftware = true,
            };
        }

        /// <summary>
        /// A plain menu entry with no change notification. OnSelect is the action SelectedItem
        /// invokes when the entry is chosen.
        /// </summary>
        public class LeftHandMenuItems
        {
            public string Title { get; set; }
            public string ImageLocation { get; set; }
            public string SubText { get; set; }
            public Action OnSelect { get; set; }
        }

        /// <summary>
        /// The page content shown for the selected product, with each property raising change
        /// notification through Set.
        /// </summary>
        public class BodyContent : BaseViewModel
        {
            private bool isSoftware;

            public ObservableCollection<BodyContent> BodyItems
            {
                get => bodyItems;
                set => Set(ref bodyItems, value);
            }

            private ObservableCollection<BodyContent> bodyItems = new ObservableCollection<BodyContent>();
            private string title;
            private string subTitle;
            private string bodyText;
            private string backgroundImage;

            public string Title
            {
                get => title;
                set => Set(ref title, value);
            }

            public string SubTitle
            {
                get => subTitle;
                set => Set(ref subTitle, value);
            }

            public string BodyText
            {
                get => bodyText;
                set => Set(ref bodyText, value);
            }

            public string BackgroundImage
            {
                get => backgroundImage;
                set => Set(ref backgroundImage, value);
            }

            public bool IsSoftware
            {
                get => isSoftware;
                set => Set(ref isSoftware, value);
            }
        }

        /// <summary>
        /// The shape of each JSON element returned by the directory service. Newtonsoft maps fields
        /// onto these properties by name.
        /// </summary>
        public class CDNFileDetails
        {
            public string FullPath { get; set; }
            public string Name { get; set; }
            public long Size { get; set; }
            public string Hash { get; set; }
            public DateTime DateModified { get; set; }
        }

        /// <summary>
        /// One downloadable build. Size holds the byte count as text, and Branch is the lower-case
        /// segment taken from the file path.
        /// </summary>
        public class Version
        {
            public string App { get; set; }
            public string Url { get; set; }
            public int VersionNumber { get; set; }
            public DateTime Released { get; set; }
            public string Size { get; set; }
            public string Branch { get; set; }
        }
    }
}
