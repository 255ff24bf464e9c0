/*
 * Updates an installed desktop program from a USB key. Main first requires a dongle licence check
 * to pass and then hands off to UpdateProgram. UpdateProgram installs the Visual C++ 2017 runtime
 * when the registry shows it missing. It then confirms the target program is installed and not
 * running, and extracts a password-protected update archive into the roaming AppData folder.
 * Finally it copies the extracted folder over the program folder and deletes the extracted copy.
 * Every path out of the flow shows a message box and calls Application.Exit.
 */
using Dongle;
using Ionic.Zip;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace A10_Setup
{
    static class Program
    {
        /// <summary>
        /// 해당 응용 프로그램의 주 진입점입니다.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // StartupPath is the folder holding this executable; the runtime installers and update
            // archives are looked up there, not in the current directory changed on the next line.
            var main_path = Application.StartupPath;
            // GetLogicalDrives returns roots such as "C:\", so relative paths resolve against the
            // first drive root from here on.
            Environment.CurrentDirectory = Environment.GetLogicalDrives()[0];

            //---------------------------------------------
            // USB 인증 체크.
            if (CheckUSBAuthentication() == false)
            {
                MessageBox.Show(Properties.Resources.MSG_CAUTION_USB_KEY, Application.ProductName);
                // No message loop is running, so returning from Main after Exit is what actually
                // ends the process.
                Application.Exit();
                return;
            }

            UpdateProgram(main_path);
        }

        //-----------------------------------------------------------------------    
        // Method     : UpdateProgram  
        // Parameters : string main_path
        /// <summary>
        /// USB 인증 후 업데이트 진행 (VS Runtime 설치, 설치/실행 확인, 파일 복사).
        /// </summary>
        internal static void UpdateProgram(string main_path)
        {
            //---------------------------------------------
            // Visual Studio Runtime 설치.
            var vs_runtimes = GetVisualStudioRuntimeList();
            // The runtime check matches on the architecture suffix in the display name, so an x86
            // runtime on a 64-bit system does not satisfy it.
            var visual_run_installer = string.Empty;
            if (Environment.Is64BitOperatingSystem == true)
            {
                if (vs_runtimes.Any(n => n.Contains("Microsoft Visual C++ 2017 Redistributable (x64)")) == false)
                {
                    visual_run_installer = Path.Combine(main_path, "vc_redist.x64.exe");
                    var params_visual_run = $"/i /q";

                    Process runVisualRun = new Process()
                    {
                        StartInfo = new ProcessStartInfo(visual_run_installer)
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            CreateNoWindow = false,
                            Arguments = params_visual_run
                        }
                    };
                    runVisualRun.Start();
                    // Waiting keeps the runtime install finished before the program files that may
                    // depend on it are replaced; the installer's exit code is not read.
                    runVisualRun.WaitForExit();
                }
            }
            else
            {
                if (vs_runtimes.Any(n => n.Contains("Microsoft Visual C++ 2017 Redistributable (x86)")) == false)
                {
                    visual_run_installer = Path.Combine(main_path, "vc_redist.x86.exe");
                    var params_visual_run = $"/i /q";

                    Process runVisualRun = new Process()
                    {
                        StartInfo = new ProcessStartInfo(visual_run_installer)
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            CreateNoWindow = false,
                            Arguments = params_visual_run
                        }
                    };
                    runVisualRun.Start();
                    runVisualRun.WaitForExit();
                }
            }

            //---------------------------------------------
            // 실행파일이 설치되어있는지 확인.
            var pgm_path = $"{Environment.GetEnvironmentVariable("SystemDrive")}\\VALDANIX\\Vibro-Data_Manager";
            // The program folder is fixed under the system drive, e.g. "C:" gives
            // "C:\VALDANIX\Vibro-Data_Manager".
            var executable_path = Path.Combine(pgm_path, "Vibro-Data Manager.exe");
            // Both the folder and the executable must exist; this tool only updates an existing
            // install and never creates one.
            if (Directory.Exists(pgm_path) == false || File.Exists(executable_path) == false)
            {
                MessageBox.Show(Properties.Resources.MSG_CAUTION_INSTALL_STATE, Application.ProductName);
                Application.Exit();
                return;
            }

            //---------------------------------------------
            // 실행파일 확인
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable_path)).Length > 0)
            {
                // GetProcessesByName takes the name without ".exe", so "Vibro-Data Manager"
                // matches running instances of the installed program.
                MessageBox.Show(Properties.Resources.MSG_CAUTION_RUNNING, Application.ProductName);
                Application.Exit();
                return;
            }

            //---------------------------------------------
            // 업데이트 파일 설정
            var update_zip   = string.Empty;
            var sys_app_data = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var update_pswd  = string.Empty;
            var unzip_path = string.Empty;
            if(Environment.Is64BitOperatingSystem == true)
            {
                update_zip = Path.Combine(main_path, "Update_64.zip");
                update_pswd = "<UPDATE_ZIP_PASSWORD_64>";
                // The archive is extracted into AppData itself, so unzip_path only exists
                // afterwards if the archive's entries sit under a top-level "Update_64" folder.
                unzip_path = Path.Combine(sys_app_data, "Update_64");
            }
            else
            {
                update_zip = Path.Combine(main_path, "Update_32.zip");
                update_pswd = "<UPDATE_ZIP_PASSWORD_32>";
                unzip_path = Path.Combine(sys_app_data, "Update_32");
            }

            // Removing a previous extraction first keeps files from an older update out of this
            // copy.
            if (Directory.Exists(unzip_path) == true)
                Directory.Delete(unzip_path, true);

            using (ZipFile zip = ZipFile.Read(update_zip))
            {
                zip.Password = update_pswd;
                zip.ExtractExistingFile = ExtractExistingFileAction.OverwriteSilently;

                foreach (ZipEntry entry in zip)
                {
                    // Entries whose resolved path would land outside AppData, such as ones
                    // containing "..", are skipped rather than extracted.
                    if (IsPathInsideFolder(sys_app_data, entry.FileName) == false)
                        continue;

                    entry.Extract(sys_app_data);
                }
            }
            try
            {
                //---------------------------------------------
                // 파일 복사
                DirectoryCopy(unzip_path, pgm_path, true);
                // DirectoryCopy throws DirectoryNotFoundException when the expected top-level
                // folder was not in the archive, which lands in the catch below.
                MessageBox.Show(Properties.Resources.MSG_COMPLETE_UPDATE, Application.ProductName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Properties.Resources.MSG_FAIL_UPDATE + Environment.NewLine + ex.Message, Application.ProductName);
            }
            // The extracted copy is deleted whether the copy succeeded or failed.
            Directory.Delete(unzip_path, true);
            
            Application.Exit();
        }

        /// <summary>
        /// USB 인증.
        /// </summary>
        public static bool CheckUSBAuthentication()
        {
            // Starts false so that an early return or any exception inside the try reports
            // failure.
            bool authentication = false;

            try
            {
                string public_key = "<RSAKeyValue><Modulus>zUAM/75Uj5JTjoIoPjxN6SuRzdi8MjPRHTnEnRDhbWwpJYg1VVrBnlhWIY5S9X4zo0gEbV4UpUl9RUeNR7uGcQaP6B87tiQXn7dzKJP/7Z8ha71Zkw9aXpGzrlGLimb1zt3W49KTIfU6ZPDVg4L+yvJYuGajbNXrtGkQXdR93JE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
                string licence_file = "4d6ecde2a2a048478ea23b725ffda19f.ath";

                // Only a VerifyState of Success counts; any other state returns false, and an
                // exception thrown by the dongle library is swallowed, which also yields false.
                if (DongleUtility.VerifyDongle(public_key, licence_file).VerifyState != VerifyState.Success)
                    return authentication;

                authentication = true;
            }
            catch { }

            return authentication;
        }

        //-----------------------------------------------------------------------    
        // Method     : DirectoryCopy  
        // Parameters : string sourceDirName
        //            : string destDirName
        //            : bool copySubDirs
        /// <summary>
        /// 폴더 COPY.
        /// </summary>
        private static void DirectoryCopy(
            string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Copies files and, when asked, subfolders recursively, overwriting same-named files
            // in the destination; destination files absent from the source are left in place.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: " + sourceDirName);
            }
            // Subfolders are listed before the destination is created, so this also works when the
            // destination is nested inside the source.
            DirectoryInfo[] dirs = dir.GetDirectories();

            Directory.CreateDirectory(destDirName);

            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, true);
            }

            // With copySubDirs false only the top-level files are copied; the recursion passes the
            // flag on so the whole tree is copied when it is true.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        //-----------------------------------------------------------------------    
        // Method     : IsPathInsideFolder  
        /// <summary>
        /// 압축 항목 경로가 대상 폴더 안에 있는지 확인.
        /// </summary>
        private static bool IsPathInsideFolder(string baseDir, string entryName)
        {
            // The trailing separator is added so that a sibling like "...\Roaming2\x" cannot pass
            // as inside "...\Roaming".
            var base_full = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                            + Path.DirectorySeparatorChar;
            // GetFullPath collapses "..", e.g. base "C:\U\AppData\Roaming\" with entry "../x.dll"
            // gives "C:\U\AppData\x.dll", which fails the prefix test; "Update_64/a.dll" resolves
            // inside and passes.
            var target_full = Path.GetFullPath(Path.Combine(base_full, entryName));
            // Comparison ignores case because Windows paths are case-insensitive.
            return target_full.StartsWith(base_full, StringComparison.OrdinalIgnoreCase);
        }

        //-----------------------------------------------------------------------    
        // Method     : GetVisualStudioRuntimeList  
        /// <summary>
        /// VS Runtime List.
        /// </summary>
        private static string[] GetVisualStudioRuntimeList()
        {
            //---------------------------------------------------
            // Check registry Keys.
            var vs_registry_list = new List<string>();
            var registry_key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // Opened read-only under HKEY_LOCAL_MACHINE; if the key cannot be opened, the method
            // returns an empty array and every runtime counts as missing.
            RegistryKey regUninstall = Registry.LocalMachine.OpenSubKey(registry_key, false);

            // 하위 항목 이름을 가져옴
            if (regUninstall != null)
            {
                foreach (var subKey in regUninstall.GetSubKeyNames())
                {
                    string regDisplayName = null;

                    // 하위 항목 열기 
                    RegistryKey regApp = Registry.LocalMachine.OpenSubKey(registry_key + "\\" + subKey, false);
                    
                    // DisplayName 키가 있는 경우만 가져옴 (즉, 프로그램 리스트에 표시되는 항목)
                    if (regApp.GetValue("DisplayName") != null)
                        regDisplayName = regApp.GetValue("DisplayName").ToString();
                    else
                        regDisplayName = subKey;

                    // Keeps every 2017 redistributable regardless of architecture; the caller
                    // picks x64 or x86 by substring.
                    if (regDisplayName.Contains("Microsoft Visual C++ 2017 Redistributable"))
                    {
                        vs_registry_list.Add(regDisplayName);
                    }
                }
            }
            return vs_registry_list.ToArray();
        }

    }
}
