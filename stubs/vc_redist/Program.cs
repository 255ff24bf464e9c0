// 스텁(stand-in): Microsoft Visual C++ 2017 재배포 패키지 설치 프로그램(vc_redist.x64.exe / vc_redist.x86.exe) 대신 쓰는 대체 프로그램.
// 런타임은 설치하지 않고, 설치 프로그램이 남기는 Uninstall 레지스트리 항목(DisplayName)만 추가한다.
using Microsoft.Win32;
using System.IO;
using System.Reflection;

namespace vc_redist
{
    static class Program
    {
        //-----------------------------------------------------------------------    
        // Method     : Main  
        /// <summary>
        /// 자신의 파일 이름(x64 / x86)에 맞는 VS 2017 Runtime 항목을 등록.
        /// </summary>
        static void Main()
        {
            var file_name = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            var architecture = file_name.Contains("x86") == true ? "x86" : "x64";
            var display_name = $"Microsoft Visual C++ 2017 Redistributable ({architecture})";

            using (var reg_app = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + display_name))
            {
                reg_app.SetValue("DisplayName", display_name);
            }
        }
    }
}
