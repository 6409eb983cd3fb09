using System;
using System.Runtime.InteropServices;

using EnvDTE;
using EnvDTE80;
using Microsoft.Win32;


namespace VSToolboxInstaller
{
    class Program : IOleMessageFilter
    {
        private static string tabName = "Measurement Studio";
        private static string vsDTE = Environment.GetEnvironmentVariable("VSDTE") ?? "VisualStudio.DTE.8.0";

        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        /// <summary>
        /// STAThread is required because COM message filters only apply in a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // With no arguments the helper exits at once, and any argument other than -Install
                // or -UnInstall does nothing.
                if (args.Length < 1)
                {
                    Environment.Exit(0);
                }

                Program ComObject = new Program();
                ComObject.Register();

                if (args[0].Equals("-Install", StringComparison.CurrentCultureIgnoreCase))
                {
                    //Install the controls in the Visual Studio toolbox
                    ComObject.InstallControl();
                }

                else if (args[0].Equals("-UnInstall", StringComparison.CurrentCultureIgnoreCase))
                {
                    //Uninstall the controls in the Visual Studio toolbox
                    ComObject.UninstallControl();
                }

                ComObject.Revoke();
                // Forcing collection and finalization releases leftover runtime wrappers for the
                // automation objects so the background environment can shut down.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            catch (Exception)
            {
            }
        }

        void InstallControl()
        {
            // Create an instance of Visual Studio 2005
            Type dteType = Type.GetType(vsDTE) ?? Type.GetTypeFromProgID(vsDTE);
            // Starting the environment by ProgID launches a separate background process, so every
            // later automation call crosses process boundaries and depends on the message filter
            // registered in Main.
            DTE objApp = (DTE)Activator.CreateInstance(dteType, true);
            try
            {
                //Create a C# project and insert the controls
                //Get path of temporary directory where we would create a C# Project
                string tempFile = System.IO.Path.GetTempFileName();
                string filename = System.IO.Path.GetFileNameWithoutExtension(tempFile);
                // Only the unique name is wanted, so the empty file made for it goes at once.
                System.IO.File.Delete(tempFile);
                string tempDirPath = String.Format(@"{0}{1}", System.IO.Path.GetTempPath(), filename);

                //Get the C# template file path and instantiate a project
                Solution2 soln = objApp.Solution as Solution2;
                // The template path includes the environment's locale ID, so it resolves only when a
                // template for that locale is installed.
                string path = soln.GetProjectTemplate(@"Windows\" + objApp.LocaleID + @"\WindowsApplication.zip", "CSharp");
                // A solution with a project must be open before the toolbox will accept .NET
                // components, so a throwaway Windows Application project is created in a fresh temp
                // folder only to host the toolbox changes.
                soln.AddFromTemplate(path, tempDirPath, "dummyproj", false);

                //Get the toolbox window
                Window window = objApp.Windows.Item(Constants.vsWindowKindToolbox);
                ToolBox objToolBox = (ToolBox)window.Object;

                //Get the tab of interest
                ToolBoxTab objTab = null;
                try
                {
                    // Item throws ArgumentException when no tab has this name. That case is
                    // swallowed so the tab can be created below.
                    objTab = objToolBox.ToolBoxTabs.Item(tabName);
                }
                catch (ArgumentException)
                {}

                //Create a new tab if it is not found
                if (objTab == null)
                {
                    objTab = objToolBox.ToolBoxTabs.Add(tabName);
                }

                //Determine if the control is already in the tab
                bool itemPresent = false;

                //Iterate through all the components in the tab
                foreach (ToolBoxItem item in objTab.ToolBoxItems)
                {
                    // Checking for the item first keeps repeated installs from adding a duplicate
                    // ImageViewer entry.
                    if (item.Name == "ImageViewer")
                    {
                        itemPresent = true;
                        break;
                    }
                }

                if (!itemPresent)
                {
                    // add the USER CONTROLS

                    //Activate the tab
                    objTab.Activate();

                    //Add the control to the Visual Studio toolbox
                    //Add the reference to NationalInstruments.Vision.Common.dll

                    string vsVersion = "2005";
                    string assembliesFolder = "c:\\Program Files\\National Instruments\\MeasurementStudioVS" + vsVersion + "\\DotNET\\Assemblies\\Current\\";

                    try
                    {
                        // A registry entry, when present, overrides the default install path. A
                        // missing key, or a read that throws, leaves the default in place.
                        using (RegistryKey assemblyFolderKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\AssemblyFolders\NIVisionAssembly" + vsVersion))
                        {
                            if (assemblyFolderKey != null)
                            {
                                // The key's default (unnamed) value holds the assemblies folder.
                                assembliesFolder = (string)assemblyFolderKey.GetValue(null);
                            }
                        }
                    }
                    catch (Exception)
                    {}

                    objTab.ToolBoxItems.Add("ImageViewer", System.IO.Path.Combine(assembliesFolder, "NationalInstruments.Vision.Common.dll"), vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);
                }

                //Close the solution
                objApp.Solution.Close(false);
            }
            finally
            {
                //Release Visual Studio instance as a COM object
                Marshal.ReleaseComObject(objApp);
            }
        }

        void UninstallControl()
        {
            string vsVersion = "2005";

            // If this key exists, a separate installer registered the control and will remove it
            // itself, so the toolbox is left untouched.
            RegistryKey assemblyFolderKey = null;
            try
            {
                assemblyFolderKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\AssemblyFolders\NIVisionAssembly" + vsVersion);
            }
            catch (Exception)
            {}

            // if AssemblyFolders registry value exists, control was installed via MSI so let MSI uninstall it
            if (assemblyFolderKey != null)
            {
                assemblyFolderKey.Close();
                return;
            }

            // Create an instance of Visual Studio 2005
            Type dteType = Type.GetType(vsDTE) ?? Type.GetTypeFromProgID(vsDTE);
            DTE objApp = (DTE)Activator.CreateInstance(dteType, true);
            try
            {
                //Get the toolbox window
                Window window = objApp.Windows.Item(Constants.vsWindowKindToolbox);
                ToolBox objToolBox = (ToolBox)window.Object;

                //Get the tab of interest
                try
                {
                    // A missing tab throws ArgumentException, which means there is nothing to remove.
                    ToolBoxTab objTab = objToolBox.ToolBoxTabs.Item(tabName);

                    //Activate the tab
                    objTab.Activate();

                    //Iterate through all the components in the tab
                    foreach (ToolBoxItem item in objTab.ToolBoxItems)
                    {
                        if (item.Name == "ImageViewer")
                        {
                            item.Delete();
                            // Only the first matching item is deleted. Stopping after deleting also
                            // avoids continuing to enumerate a collection that has just changed.
                            break;
                        }
                    }
                }

                catch (ArgumentException)
                {}
            }
            finally
            {
                //Release Visual Studio instance as a COM object
                Marshal.ReleaseComObject(objApp);
            }
        }

        void Register()
        {
            IOleMessageFilter oldFilter = null;
            // The previous filter is not kept, so Revoke restores no filter rather than whatever
            // was registered before.
            CoRegisterMessageFilter(this, out oldFilter);
        }

        void Revoke()
        {
            IOleMessageFilter oldFilter = null;
            CoRegisterMessageFilter(null, out oldFilter);
        }

        #region IOleMessageFilter Members
        public int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            // Accept all incoming calls (SERVERCALL_ISHANDLED)
            return 0;
        }

        /// <summary>
        /// Without this retry, calls made while the environment is still starting fail with "call
        /// was rejected by callee" errors.
        /// </summary>
        public int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // Value 2 is SERVERCALL_RETRYLATER, returned while the environment is busy starting or
            // loading. Returning 200 retries after 200 ms, and -1 cancels the call, which surfaces
            // as a COM exception caught in Main.
            if (dwRejectType == 2)
            // flag = SERVERCALL_RETRYLATER
            {
                // Retry the call after 200 milliseconds
                return 200;
            }
            // Too busy Cancel call
            return -1;
        }

        public int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            // Returning 2 (PENDINGMSG_WAITDEFPROCESS) lets pending messages be processed normally
            // while an outgoing call waits.
            return 2;
        }
        #endregion
    }

    /// <summary>
    /// This is the standard COM IMessageFilter interface, and its methods return raw HRESULT-style
    /// codes via PreserveSig.
    /// </summary>
    [ComImport(),
   Guid("00000016-0000-0000-C000-000000000046"),
   InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IOleMessageFilter
    {
        [PreserveSig]
        int HandleInComingCall(
              int dwCallType,
              IntPtr hTaskCaller,
              int dwTickCount,
              IntPtr lpInterfaceInfo);

        [PreserveSig]
        int RetryRejectedCall(
         IntPtr hTaskCallee,
         int dwTickCount,
         int dwRejectType);

        [PreserveSig]
        int MessagePending(
         IntPtr hTaskCallee,
         int dwTickCount,
         int dwPendingType);
    }
}
