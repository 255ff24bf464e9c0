/*
 * Tests the installer's dongle check and its update routine against a fresh folder tree that each
 * test builds under the system temp directory. The constructor lays out an install folder, a
 * config folder, the runtime installer and a password-protected update archive. Each test changes
 * that state, then calls RunUpdate, which drives UpdateProgram on its own STA thread and collects
 * the text of every message box it shows. The tests share environment variables, the registry and
 * open forms, so the assembly attribute below turns parallel runs off.
 */
using Ionic.Zip;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace A10_Setup.Tests
{
    public class ProgramTests : IDisposable
    {
        private const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string RUNTIME_X64 = "Microsoft Visual C++ 2017 Redistributable (x64)";

        /// <summary>
        /// A random name per test-class instance keeps each test's tree apart. xUnit builds a new
        /// instance for every test, and Dispose removes the tree afterwards.
        /// </summary>
        private readonly string temp_path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string main_path;
        private readonly string app_data;
        private readonly string pgm_path;

        //-----------------------------------------------------------------------    
        // Method     : ProgramTests  
        /// <summary>
        /// 업데이트가 끝까지 진행되는 상태 준비 (설치 폴더, 업데이트 zip, VS Runtime 설치 스텁).
        /// </summary>
        public ProgramTests()
        {
            main_path = Directory.CreateDirectory(Path.Combine(temp_path, "main")).FullName;
            app_data = Directory.CreateDirectory(Path.Combine(temp_path, "config")).FullName;
            // Pointing SystemDrive and XDG_CONFIG_HOME into temp_path is what lets the assertions
            // on pgm_path and app_data observe where UpdateProgram installs and extracts.
            Environment.SetEnvironmentVariable("SystemDrive", temp_path);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", app_data);

            pgm_path = $"{temp_path}\\VALDANIX\\Vibro-Data_Manager";
            Directory.CreateDirectory(pgm_path);
            // "old" marks the file the update must overwrite. settings.ini has no archive entry,
            // so the copy test expects its "keep" text to survive.
            File.WriteAllText(Path.Combine(pgm_path, "Vibro-Data Manager.exe"), "old");
            File.WriteAllText(Path.Combine(pgm_path, "settings.ini"), "keep");

            // UpdateProgram receives main_path, so the runtime installer is placed beside the
            // archive there. The runtime test relies on it re-creating the registry entry.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vc_redist.x64.exe"), Path.Combine(main_path, "vc_redist.x64.exe"));

            using (var zip = new ZipFile())
            {
                zip.Password = "<UPDATE_ZIP_PASSWORD_64>";
                // Entries sit under Update_64/ and map onto the install folder. For example,
                // Update_64/lib/data.txt is expected at pgm_path/lib/data.txt.
                zip.AddEntry("Update_64/Vibro-Data Manager.exe", "new");
                zip.AddEntry("Update_64/lib/data.txt", "data");
                // This entry's path climbs above the archive root. The copy test asserts that no
                // outside.txt appears in temp_path.
                zip.AddEntry("../outside.txt", "outside");
                zip.Save(Path.Combine(main_path, "Update_64.zip"));
            }
        }

        public void Dispose()
        {
            Directory.Delete(temp_path, true);
        }

        [Fact]
        public void CheckUSBAuthentication_RefusesWithoutDongle()
        {
            // Only a Fail result from VerifyDongle can make this return false.
            Assert.False(Program.CheckUSBAuthentication());
        }

        [Fact]
        public void UpdateProgram_InstallsRuntime_ThenStopsWhenNotInstalled()
        {
            // Removes every matching runtime entry and the install folder. UpdateProgram must then
            // run the installer, which brings the key back, and stop with the install-state
            // caution.
            var runtime_keys = RuntimeKeys();
            using (var uninstall = Registry.LocalMachine.OpenSubKey(UNINSTALL_KEY, true))
            {
                foreach (var name in runtime_keys)
                    uninstall.DeleteSubKeyTree(name);
            }
            Directory.Delete(pgm_path, true);

            var messages = RunUpdate();

            Assert.NotEmpty(RuntimeKeys());
            Assert.Equal(new[] { Properties.Resources.MSG_CAUTION_INSTALL_STATE }, messages);
            Assert.False(Directory.Exists(Path.Combine(app_data, "Update_64")));
        }

        [Fact]
        public void UpdateProgram_StopsWhileManagerRuns()
        {
            var fake_manager = Path.Combine(temp_path, "Vibro-Data Manager");
            // A copy of sleep under the manager's file name keeps a process of that name alive for
            // 60 seconds while the update runs.
            File.Copy("/bin/sleep", fake_manager);
            using (var manager = Process.Start(new ProcessStartInfo(fake_manager, "60") { UseShellExecute = false }))
            {
                try
                {
                    var messages = RunUpdate();

                    Assert.Equal(new[] { Properties.Resources.MSG_CAUTION_RUNNING }, messages);
                    Assert.Equal("old", File.ReadAllText(Path.Combine(pgm_path, "Vibro-Data Manager.exe")));
                    Assert.False(Directory.Exists(Path.Combine(app_data, "Update_64")));
                }
                finally
                {
                    // Killing in finally stops the sleep process from outliving a failed
                    // assertion.
                    manager.Kill();
                }
            }
        }

        [Fact]
        public void UpdateProgram_CopiesUpdateOverInstallFolder()
        {
            var messages = RunUpdate();

            Assert.Equal(new[] { Properties.Resources.MSG_COMPLETE_UPDATE }, messages);
            Assert.Equal("new", File.ReadAllText(Path.Combine(pgm_path, "Vibro-Data Manager.exe")));
            Assert.Equal("data", File.ReadAllText(Path.Combine(pgm_path, "lib", "data.txt")));
            Assert.Equal("keep", File.ReadAllText(Path.Combine(pgm_path, "settings.ini")));
            Assert.False(File.Exists(Path.Combine(temp_path, "outside.txt")));
            Assert.False(Directory.Exists(Path.Combine(app_data, "Update_64")));
        }

        [Fact]
        public void UpdateProgram_ReportsFailedCopy()
        {
            File.WriteAllText(Path.Combine(pgm_path, "lib"), "not a folder");

            var messages = RunUpdate();

            Assert.Single(messages);
            Assert.StartsWith(Properties.Resources.MSG_FAIL_UPDATE, messages[0]);
        }

        //-----------------------------------------------------------------------    
        // Method     : RuntimeKeys  
        /// <summary>
        /// 레지스트리의 VS 2017 x64 Runtime 항목 이름.
        /// </summary>
        private static string[] RuntimeKeys()
        {
            // CreateSubKey rather than OpenSubKey makes sure the Uninstall key exists on an empty
            // registry, so uninstall is never null here.
            using (var uninstall = Registry.LocalMachine.CreateSubKey(UNINSTALL_KEY))
            {
                // Matches on DisplayName, falling back to the key name when that value is missing.
                // For example, a key with no DisplayName counts only if its own name contains
                // RUNTIME_X64.
                return uninstall.GetSubKeyNames()
                    .Where(n => (uninstall.OpenSubKey(n).GetValue("DisplayName") ?? n).ToString().Contains(RUNTIME_X64))
                    .ToArray();
            }
        }

        //-----------------------------------------------------------------------    
        // Method     : RunUpdate  
        /// <summary>
        /// UpdateProgram 실행, 표시된 메시지 박스를 닫고 그 내용을 돌려줌.
        /// </summary>
        private List<string> RunUpdate()
        {
            var messages = new List<string>();
            // Reads the private text field of the message-box form type by reflection, because the
            // shown box offers no public way to read its text.
            var msgbox_text = typeof(Form).Assembly.GetType("System.Windows.Forms.MessageBox+MessageBoxForm")
                .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            Exception error = null;

            // UpdateProgram 의 Application.Exit() 가 다음 메시지 박스를 끝내지 않도록 매번 새 스레드에서 실행.
            var thread = new Thread(() =>
            {
                using (var timer = new System.Windows.Forms.Timer() { Interval = 100 })
                {
                    timer.Tick += (sender, e) =>
                    {
                        // Every 100 ms, each open form has its text recorded and is then closed.
                        // Closing lets a modal MessageBox call inside UpdateProgram return instead
                        // of blocking the thread.
                        foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                        {
                            messages.Add((string)msgbox_text.GetValue(form));
                            form.Close();
                        }
                    };
                    timer.Start();
                    try { Program.UpdateProgram(main_path); }
                    catch (Exception ex) { error = ex; }
                }
            });
            // WinForms message loops and timers need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // After Join, only this thread touches messages.
            thread.Join();

            Assert.Null(error);
            return messages;
        }
    }
}
