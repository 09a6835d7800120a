using System;

using System.Windows.Forms;

using Microsoft.Win32;

namespace XnRemote
{
    /// <summary>
    /// autostart application
    /// </summary>
    public static class AutoStarter
    {   
        //select startup mode
        public static Mode StartMode = Mode.StartupFolder;

        // The path to the key where Windows looks for startup applications
        private const string RUN_LOCATION = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        // The name of the value the application is stored under
        private const string VALUE_NAME = "XnRemote";

        /// <summary>
        /// enable autotstart
        /// </summary>
        public static void Enable()
        {            
            // Any mode other than Registry uses the Startup folder shortcut.
            switch (StartMode)
            {
                case Mode.Registry: EnableRegistryStartup(); break;
                default: EnableFolderStartup(); break;
            }
        }

        /// <summary>
        /// Reports only the currently selected mode. A leftover entry from the other mode is not
        /// detected.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                switch (StartMode)
                {
                    case Mode.Registry: return IsRegistryStartupEnabled;
                    default: return IsFolderStartupEnabled;
                }
            }
        }

        public static void Disable()
        {
            switch (StartMode)
            {
                case Mode.Registry: DisableRegistryStartup(); break;
                default: DisableFolderStartup(); break;
            }            
        }

       

        /// <summary>
        /// Add application to registry to autostart    
        /// </summary>
        private static void EnableRegistryStartup()
        {
            // Written under HKCU, so startup applies to the current user only and needs no
            // elevation.
            using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(RUN_LOCATION, true))
            {
                // The path is quoted so that spaces in it survive as one command.
                string executablePath = "\"" + System.Windows.Forms.Application.ExecutablePath + "\"";
                runKey.SetValue(VALUE_NAME, executablePath);
            }
        }



        /// <summary>
        /// check if registry enabled
        /// </summary>
        private static bool IsRegistryStartupEnabled
        {
            get
            {
                using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(RUN_LOCATION, true))
                {
                    string executablePath = "\"" + System.Windows.Forms.Application.ExecutablePath + "\"";

                    //key not exists
                    if (runKey == null)
                    {
                        return false;
                    }

                    string value = (string)runKey.GetValue(VALUE_NAME);

                    //autostart not configured
                    if (value == null)
                    {
                        return false;
                    }

                    // Counts as enabled only when the stored value equals this executable's quoted
                    // path. An entry written by a copy in another location reads as disabled.
                    return (value == executablePath);
                }
            }
        }



        /// <summary>
        /// Remove the value from the registry, so it no longer starts
        /// </summary>
        private static void DisableRegistryStartup()
        {
            using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(RUN_LOCATION, true))
            {
                // A missing value is no error, so Disable can be called repeatedly.
                runKey.DeleteValue(VALUE_NAME, false);
            }
        }

        /// <summary>
        /// enable autostart with folder
        /// </summary>
        private static void EnableFolderStartup()
        {
            IWshRuntimeLibrary.WshShell wsh = new IWshRuntimeLibrary.WshShell(); 
            // Each folder method builds the same shortcut path, so Enable, IsEnabled and Disable
            // stay consistent only while the name matches in all three.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\XnRemote.lnk";

            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(path);
            shortcut.Description = "Start XnRemote on system startup.";
            shortcut.TargetPath = System.Windows.Forms.Application.ExecutablePath;
            shortcut.Save();
        }

        /// <summary>
        /// check if folder autostart enabled
        /// </summary>
        private static bool IsFolderStartupEnabled
        {
            get
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\XnRemote.lnk";
                return System.IO.File.Exists(path);
            }
        }

        /// <summary>
        /// disable autostart with folder
        /// </summary>
        private static void DisableFolderStartup()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\XnRemote.lnk";
            // Deleting is skipped when the shortcut is absent, so Disable can be called
            // repeatedly.
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }

        public enum Mode
        {
            Registry,
            StartupFolder
        }
    }
}
