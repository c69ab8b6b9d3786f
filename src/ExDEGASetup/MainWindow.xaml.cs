/*
 * Installs the add-in from a background worker that starts when the window loads. It prepares a
 * folder under the user's roaming AppData and removes leftover installer files. It adds a registry
 * zone entry for the download host. It then gets data.zip, either by copying a bundled archive or
 * by downloading version.info and the matching archive, and extracts it. Next it runs placer.bat
 * elevated and then setup.exe, waiting on each, deletes the installer files and closes. The static
 * directoryPath, set first in DoWork, is the base for every other file helper.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;

namespace ExDEGASetup
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
		/// <summary>
		/// Ends with a backslash, because every helper appends file names to it directly.
		/// </summary>
		private static string directoryPath;
        /// <summary>
        /// Trimmed contents of version.info; for example "1.2" yields the archive name "ExPADA
        /// 1.2.zip".
        /// </summary>
        private static string version;

        private const string urlInfo = "https://www.setup-files.example/downloads/ExPADA/version.info";
        /// <summary>
        /// Ends with a space, so appending the version and ".zip" gives the archive URL.
        /// </summary>
        private const string urlExDEGA = "https://www.setup-files.example/downloads/ExPADA/ExPADA ";

        public MainWindow()
        {
            InitializeComponent();
        }

        private void SetupFileDownload(string path)
        {
            using (WebClient webClient = new WebClient())
            {
                // Set process-wide before either download, so both requests use TLS 1.2.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // version.info is fetched first because the archive URL depends on its contents.
                webClient.DownloadFile(urlInfo, path + "version.info");
                version = File.ReadAllText(path + "version.info").Trim();
                string downloadUrl = urlExDEGA + version + ".zip";
                string zipPath = path + "data.zip";
                webClient.DownloadFile(downloadUrl, zipPath);
            }
        }

        private void RunSetupFile()
        {
            // setup.exe is expected in directoryPath because DoWork extracts the archive there
            // beforehand.
            ProcessStartInfo StartInfo = new ProcessStartInfo();
            StartInfo.FileName = directoryPath + "setup.exe";
            StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            StartInfo.CreateNoWindow = true;

            using (Process process = Process.Start(StartInfo))
            {
                // Runs on the worker thread, so blocking here does not freeze the window.
                process.WaitForExit();

                // "함께 제공된 응용 프로그램 프레임워크 버전을 찾을 수 없기 때문에...." 오류 방지
                Process[] processList = Process.GetProcessesByName("VSTOInstaller");
                // Only the first matching process is waited on; if none is running, cleanup starts
                // immediately.
                if (processList.Length >= 1)
                {
                    processList[0].WaitForExit();
                }
                RemoveApplicationFiles();
                RemoveSetupFile();
                // This runs on the background thread, so Close is marshalled to the UI thread.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    this.Close();
                }
                ));
            }
        }

        private static void RemoveDownloadFile()
        {
            // File.Delete does not throw when the file is absent, so this is safe to repeat.
            File.Delete(directoryPath + "version.info");
            File.Delete(directoryPath + "data.zip");
        }

        private static void RemoveSetupFile()
        {
            File.Delete(directoryPath + "setup.exe");
            File.Delete(directoryPath + "ExPADA.vsto");
        }

        private static void RemoveApplicationFiles()
        {
            // On a first install the folder does not exist, so there is nothing to remove.
            DirectoryInfo folder = new DirectoryInfo(directoryPath + "Application Files");
            if (!folder.Exists)
                return;
            foreach (FileInfo file in folder.GetFiles())
            {
                file.Delete();
            }
            foreach (DirectoryInfo subDirectory in folder.GetDirectories())
            {
                subDirectory.Delete(true);
            }
            // The files and subfolders were removed above, so this non-recursive delete finds the
            // folder empty.
            Directory.Delete(directoryPath + "Application Files");
        }
        private void OnLoaded(object sender, RoutedEventArgs args)
        {
            // The install does blocking I/O and process waits, so it runs off the UI thread.
            BackgroundWorker bgWorker = new BackgroundWorker();
            bgWorker.DoWork += new DoWorkEventHandler(DoWork);
            bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);
            bgWorker.RunWorkerAsync();
        }

        private void WorkerCompleted(object sender, RunWorkerCompletedEventArgs args)
        {
            // Runs on the UI thread after DoWork returns, including after a caught error, so the
            // window closes either way.
            this.Close();
        }

        private void DoWork(object sender, DoWorkEventArgs args)
        {
            try
            {
                // 폴더 확인, 삭제, 생성
                directoryPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\lordalor\\ExPADA\\";
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                // Clears files from an earlier run, because ZipFile.ExtractToDirectory throws if a
                // target file already exists.
                RemoveApplicationFiles();
                RemoveSetupFile();

                // 인터넷 옵션 - 신뢰할 수 있는 사이트 목록에 추가
                using (Microsoft.Win32.RegistryKey domains = Microsoft.Win32.Registry.CurrentUser.CreateSubKey
                                        (@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains"))
                using (Microsoft.Win32.RegistryKey site = domains.CreateSubKey("setup-files.example"))
                using (Microsoft.Win32.RegistryKey excludeProtect = site.CreateSubKey("www"))
                {
                    // Keys nest host then subdomain, so this value covers only www and only the
                    // http scheme.
                    excludeProtect.SetValue("http", 2);
                }

                // A bundled archive beside the executable is preferred; downloading can raise the
                // WebException caught below.
                if (FindSetupFile())
                {
                    CopySetupFile(directoryPath);
                }
                else
                {
                    SetupFileDownload(directoryPath);
                }

                ZipFile.ExtractToDirectory(directoryPath + "data.zip", directoryPath);
                RemoveDownloadFile();

                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                }
                ));
                // placer.bat finishes before setup.exe starts, because each call waits for its
                // process.
                RunBatchScript();
                RunSetupFile();
            }
            catch (WebException)
            {
                MessageBox.Show("인터넷 환경이 원활하지 않습니다. 인터넷 연결을 확인해 주세요.", "lanvator");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        private void RunBatchScript()
        {
            try
            {
                string placerPath = System.AppDomain.CurrentDomain.BaseDirectory + "placer.bat";

                ProcessStartInfo StartInfo = new ProcessStartInfo();
                StartInfo.CreateNoWindow = true;
                StartInfo.FileName = "cmd.exe";
                // The runas verb requests elevation; if the user declines, Start throws and the
                // catch shows the error.
                StartInfo.Verb = "runas";
                // The outer quotes keep a path with spaces intact under cmd /C, for example: /C
                // ""C:\My App\placer.bat"".
                StartInfo.Arguments = "/C \"\"" + placerPath + "\"\"";
                using (Process process = new Process())
                {
                    process.StartInfo = StartInfo;
                    process.Start();
                    process.WaitForExit();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        private void CopySetupFile(string setupPath)
        {
            string assemblyLocation = System.AppDomain.CurrentDomain.BaseDirectory + @"Data\";
            version = File.ReadAllText(assemblyLocation + @"version.info").Trim();
            // Overwrite is allowed, so a data.zip left by an interrupted run is replaced.
            File.Copy(assemblyLocation + @"ExPADA " + version + ".zip", setupPath + "data.zip", true);
        }

        /// <summary>
        /// Returns true only when the Data folder, its version.info and the matching archive all
        /// exist.
        /// </summary>
        private bool FindSetupFile()
        {
            string assemblyLocation = System.AppDomain.CurrentDomain.BaseDirectory + @"Data\";
            if (!Directory.Exists(assemblyLocation))
                return false;
            if (!File.Exists(assemblyLocation + @"version.info"))
                return false;
            string currentVersion = File.ReadAllText(assemblyLocation + @"version.info").Trim();
            // The name is built the same way as the download name, so either source yields the
            // same data.zip content.
            if (!File.Exists(assemblyLocation + @"ExPADA " + currentVersion + ".zip"))
                return false;
        
            return true;
        }
    }
}
