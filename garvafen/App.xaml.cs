using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using garvafen.Model;
using static garvafen.Model.User32;
using System.Windows.Threading;
using System.Globalization;
using System.Resources;
using System.Runtime.InteropServices.ComTypes;

namespace garvafen
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// base.OnStartup raises the Startup event, so AppStartupMainAQJ has finished before the
        /// language dictionary is swapped.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            SwitchLanguage(System.Globalization.CultureInfo.CurrentUICulture.Name);
        }
        /// <summary>
        /// Maps a culture name to a dictionary file and replaces the current Cultures dictionary
        /// with it. Example: zh-HK becomes zh-TW and loads Cultures\StringResources.zh-TW.xaml,
        /// while en-GB is kept as is and asks for StringResources.en-GB.xaml.
        /// </summary>
        private void SwitchLanguage(string languageValue)
        {
            Console.WriteLine("Start switch language: " + languageValue);

            // Picks the first merged dictionary whose source path contains Cultures; that is the
            // one replaced below.
            var oldLang = Application.Current.Resources.MergedDictionaries
                .Where(x => x.Source.OriginalString.Contains("Cultures")).FirstOrDefault();
            var newLang = new ResourceDictionary();
            var langDictionary = languageValue;

            try 
            {
                // Chinese culture names fold onto two dictionary names: Simplified variants to
                // zh-CN, Traditional variants to zh-TW.
                if (languageValue == "zh-CN" || languageValue == "zh-MO" || languageValue == "zh-SG" || languageValue == "zh-CHS")
                    langDictionary = "zh-CN";
                else if (languageValue == "zh-TW" || languageValue == "zh-HK" || languageValue == "zh-CHT")
                    langDictionary = "zh-TW";

                // Assigning Source loads the dictionary, so if loading throws, the catch loads the
                // English dictionary instead.
                newLang.Source = new Uri($"Cultures\\StringResources.{langDictionary}.xaml",
                           UriKind.Relative);
                Console.WriteLine("Succeeded to switch language: " + langDictionary);
            }
            catch
            {
                newLang.Source = new Uri("Cultures\\StringResources.en-US.xaml",
                           UriKind.Relative);
                Console.WriteLine("Failed to switch language: " + langDictionary);
            }

            Console.WriteLine($"Old language: {oldLang.Source}");
            // Removing the old dictionary stops its keys from answering lookups that the new
            // dictionary does not define.
            Application.Current.Resources.MergedDictionaries.Remove(oldLang);
            Console.WriteLine($"New language: {newLang.Source}");
            Application.Current.Resources.MergedDictionaries.Add(newLang);
            Console.WriteLine("End switch language");
        }
        /// <summary>
        /// Startup handler wired in App.xaml. args[0] is the program path, so a second element
        /// means a file was passed. Only an argument ending in .aqj (case-sensitive) is acted on;
        /// any other argument does nothing here.
        /// </summary>
        private void AppStartupMainAQJ(object sender, StartupEventArgs e)
        {

            string[] args = Environment.GetCommandLineArgs();

            if (args.GetLength(0) > 1)
            { //AQJ

                if (args[1].EndsWith(".aqj"))
                {
                    var filepath = args[1];

                    if (isFileAQJValid(filepath))
                    {
                        // get IP from AQJ file
                        string aqj_ip = AQJManager.getAQJIP(filepath);
                        // A missing address and a format error both end up as an empty string,
                        // which is still sent below as a message holding only the terminator.
                        if (string.IsNullOrEmpty(aqj_ip) || AQJManager.AQJResult == AQJManager.AqjResult.eFormatError)
                        {
                            aqj_ip = string.Empty;
                        }

                        Process current = Process.GetCurrentProcess();  //current process
                        // The list includes this process itself, which the loop below skips by
                        // comparing Id.
                        Process[] processes = Process.GetProcessesByName(current.ProcessName);

                        if (processes.Length == 0) return;
                        Kernel32.CopyDataStruct cds = new Kernel32.CopyDataStruct();

                        //get all windows handles by pid
                        try
                        {
                            cds.cbData = (aqj_ip.Length + 1) * 2;
                            cds.lpData = Kernel32.LocalAlloc(0x0040, cds.cbData);
                            Marshal.Copy(aqj_ip.ToCharArray(), 0, cds.lpData, aqj_ip.Length);
                            cds.dwData = (IntPtr)1;

                            if (processes.Length >= 1)
                            {

                                foreach (Process proces in processes)
                                {
                                    if (proces.Id != current.Id)
                                    {
                                        List<IntPtr> all = GetWindowHwndFromPid(proces.Id);
                                        // SendMessage waits until each window has handled the
                                        // message, so the buffer is still valid for
                                        // every window and is released only in the finally block,
                                        // even if a send throws.
                                        foreach (IntPtr hwnd in all)
                                        {
                                            //send command line to the windows
                                            int res = SendMessage(hwnd, Kernel32.WM_COPYDATA, 0, ref cds);
                                        }
                                    }

                                }
                            }
                        }
                        finally
                        {
                            cds.Dispose();

                        }
                    }
                }
            }
            else
            {
                //If there is no args, it means to start program via double click app icon
                var current = Process.GetCurrentProcess();
                var otherProcess = Process.GetProcesses().Where(process => process.Id != current.Id && process.ProcessName.Equals(current.ProcessName, StringComparison.Ordinal)).FirstOrDefault();

                if (otherProcess != null)
                {
                    List<IntPtr> all = GetWindowHwndFromPid(otherProcess.Id);
                    foreach (IntPtr hwnd in all)
                    {
                        //send command line to the windows
                        Kernel32.CopyDataStruct cds = new Kernel32.CopyDataStruct();
                        string param = "127.0.0.1";
                        cds.cbData = (param.Length + 1) * 2;
                        cds.lpData = Kernel32.LocalAlloc(0x0040, cds.cbData);
                        Marshal.Copy(param.ToCharArray(), 0, cds.lpData, param.Length);
                        cds.dwData = (IntPtr)1;
                        int res = SendMessage(hwnd, Kernel32.WM_COPYDATA, 0, ref cds);
                        // Each window gets its own buffer, disposed as soon as its send returns.
                        cds.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true for every path, so every .aqj argument goes on to be read.
        /// </summary>
        private bool isFileAQJValid(string filePath) 
        {
            return true;
        }

        /// <summary>
        /// Keeps the handles returned by GetChildWindows(IntPtr.Zero) that belong to process pid.
        /// The list can be empty, and then nothing is sent.
        /// </summary>
        private List<IntPtr> GetWindowHwndFromPid(int pid)
        {
            IntPtr lastHandle = IntPtr.Zero;
            List<IntPtr> childHandles = GetChildWindows(IntPtr.Zero);
            List<IntPtr> allHwnds = new List<IntPtr>();
            foreach (var child in childHandles)
            {
                // The out value of GetWindowThreadProcessId is the owning process id; the return
                // value is discarded.
                User32.GetWindowThreadProcessId(child, out uint processId); //get process id from window handle
                if (processId == pid)
                {
                    allHwnds.Add(child);
                }
            }
            return allHwnds;
        }
    }
}
