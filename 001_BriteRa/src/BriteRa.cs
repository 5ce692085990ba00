using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;

namespace BriteRa
{
    class BriteRa
    {
        public BriteRa()
        {

        }
    }

    class UnmanagedAccess
    {
        /// <summary>
        /// This is the Win32 function that activates the specified window. 
        /// </summary>
        [DllImport("User32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Starts the cross-platform Selection program, sets its startup info, passes it the given path,
        /// tries to make the program the foreground window, and waits until the user is done with it.
        /// </summary>
        /// <returns>Always 1.</returns>
        public static Int32 DSTY_Select(string path)
        {
            // This block of code sets up the computer's environment to be able to run the appropriate
            // cross platform library binaries, and to run the Selection form.

            // Get the directory this application is running out of
            // https://support.microsoft.com/en-us/help/837908/how-to-programmatically-retrieve-the-location-of-your-executable-file-by-using-the-.net-framewor
            Assembly app_ass = Assembly.GetExecutingAssembly();
            string app_path = System.IO.Path.GetDirectoryName(app_ass.Location);

            // Hook-up the main executable to run
            Process p_selectform = new Process();
            p_selectform.StartInfo.FileName = "DSTY_Select";

            // Set the command line arguments to the desired language option (SVE, ENU, ...)
            p_selectform.StartInfo.Arguments = "ENU";

            // Set some startup options
            p_selectform.StartInfo.UseShellExecute = false;
            p_selectform.StartInfo.RedirectStandardInput = true;

            // Set the starting directory to the application's directory
            p_selectform.StartInfo.WorkingDirectory = app_path;

            p_selectform.Start();

            // Write the path to the input stream
            p_selectform.StandardInput.Write(string.Format("{0}\n", path));

            // Inform the input stream that the list has terminated with the "" (empty) string
            p_selectform.StandardInput.Write(string.Format("{0}\n", ""));

            // Hack to make sure the program is activated (https://stackoverflow.com/questions/6312639/set-focus-to-another-process-by-process-name)
            ActivateApp(p_selectform.StartInfo.FileName);

            // Wait until the user has finished with the selection process
            // https://docs.microsoft.com/en-us/dotnet/api/system.diagnostics.process.hasexited?view=netframework-4.7.2
            do
            {
                p_selectform.WaitForExit(1000);
            } while (p_selectform.HasExited == false);

            try
            {
                p_selectform.Close();
            }
            catch (Exception)
            {

            }

            return 1;
        }

        private static void ActivateApp(string processName)
        {
            var p = Process.GetProcessesByName(processName);

            // Activate the first application we find with this name
            if (p.Length > 0) SetForegroundWindow(p[0].MainWindowHandle);
        }
    }
}
