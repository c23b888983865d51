/*
 * Wraps the Windows service control manager API from advapi32 through P/Invoke. GetService and
 * CreateService each open a short-lived manager handle, use it to open or create the service, and
 * close it again on return. The instance they hand back owns only the service handle. Description,
 * Delete and Dispose act on that handle, and after Dispose any member that reads Handle throws
 * ObjectDisposedException. A failing Win32 call surfaces as a Win32Exception built from the
 * thread's last error, except a missing service in GetService, which yields null.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Privobex.WindowsServices
{
    /// <summary>
    /// An installed Windows service, opened through the service control manager: looked up by name,
    /// created with its command line and account, given a description, or deleted.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class WindowsService : IDisposable
    {
        /// <summary>
        /// Rights and configuration values passed to the native calls below; they must equal the
        /// Win32 constants of the same names, so changing one changes what the manager grants or
        /// creates.
        /// </summary>
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SC_MANAGER_CREATE_SERVICE = 0x0002;
        private const uint SERVICE_ALL_ACCESS = 0xF01FF;
        private const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        private const uint SERVICE_AUTO_START = 0x00000002;
        private const uint SERVICE_ERROR_NORMAL = 0x00000001;
        private const uint SERVICE_CONFIG_DESCRIPTION = 1;
        /// <summary>
        /// The last-error code OpenService reports when no service has the given name; GetService
        /// turns it into null instead of an exception.
        /// </summary>
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;

        /// <summary>
        /// The owned service handle; it is zero once disposed, which is how Handle and Dispose tell
        /// a live instance from a closed one.
        /// </summary>
        private IntPtr handle;

        /// <summary>
        /// Instances come only from GetService or CreateService, which pass a handle already opened
        /// with SERVICE_ALL_ACCESS.
        /// </summary>
        private WindowsService(string name, IntPtr handle)
        {
            this.Name = name;
            this.handle = handle;
        }

        public string Name { get; }

        /// <summary>Sets the description shown in the services list.</summary>
        public string Description
        {
            set
            {
                // The struct marshals its string as a Unicode pointer, which matches the wide
                // ChangeServiceConfig2W entry point.
                var desc = new SERVICE_DESCRIPTION { lpDescription = value };
                if (!ChangeServiceConfig2(this.Handle, SERVICE_CONFIG_DESCRIPTION, ref desc))
                    throw new Win32Exception();
            }
        }

        /// <summary>
        /// Native calls go through this guard, so a disposed instance fails with
        /// ObjectDisposedException instead of passing a zero handle to Windows.
        /// </summary>
        private IntPtr Handle => this.handle != IntPtr.Zero ? this.handle : throw new ObjectDisposedException(nameof(WindowsService));

        /// <summary>The installed service of this name, or null when there is none.</summary>
        public static WindowsService GetService(string name)
        {
            // The manager handle is needed only to open the service; the using declaration closes
            // it on return, while the service handle lives on in the returned instance.
            using var scm = OpenManager(SC_MANAGER_CONNECT);
            var svc = OpenService(scm.Value, name, SERVICE_ALL_ACCESS);
            if (svc == IntPtr.Zero)
            {
                // The error is read straight after the failing call, before anything else can
                // overwrite the thread's last Win32 error; SetLastError on the import is what
                // keeps it available.
                int error = Marshal.GetLastWin32Error();
                if (error == ERROR_SERVICE_DOES_NOT_EXIST)
                    return null;
                throw new Win32Exception(error);
            }

            return new WindowsService(name, svc);
        }

        /// <summary>
        /// Installs an automatically started service that runs <paramref name="binaryPathName"/> as
        /// <paramref name="userName"/> (null for LocalSystem).
        /// </summary>
        public static WindowsService CreateService(string name, string displayName, string binaryPathName, string userName, string password)
        {
            using var scm = OpenManager(SC_MANAGER_CONNECT | SC_MANAGER_CREATE_SERVICE);
            // Passes null for the load order group and dependencies and zero for the tag pointer;
            // when the name is taken or the rights are missing, the call returns zero and a
            // Win32Exception follows.
            var svc = CreateServiceW(scm.Value, name, displayName, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, binaryPathName, null, IntPtr.Zero, null, userName, password);
            if (svc == IntPtr.Zero)
                throw new Win32Exception();

            return new WindowsService(name, svc);
        }

        /// <summary>Marks the service for deletion; it goes once it is stopped and every handle is closed.</summary>
        public void Delete()
        {
            // The handle stays open here, and the caller still has to dispose the instance before
            // the deletion can complete.
            if (!DeleteService(this.Handle))
                throw new Win32Exception();
        }

        public void Dispose()
        {
            // Zeroing the field after closing makes a second Dispose do nothing, and it makes
            // later reads of Handle throw.
            if (this.handle != IntPtr.Zero)
            {
                CloseServiceHandle(this.handle);
                this.handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Throws instead of returning a zero handle, so callers can use Value without checking it.
        /// </summary>
        private static ScHandle OpenManager(uint access)
        {
            var scm = OpenSCManager(null, null, access);
            if (scm == IntPtr.Zero)
                throw new Win32Exception();
            return new ScHandle(scm);
        }

        /// <summary>
        /// A value-type owner of the manager handle, disposed by the using declarations above;
        /// copies of this readonly struct share one handle, so only the copy in the using should be
        /// disposed.
        /// </summary>
        private readonly struct ScHandle(IntPtr value) : IDisposable
        {
            public IntPtr Value { get; } = value;
            public void Dispose() => CloseServiceHandle(this.Value);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_DESCRIPTION
        {
            public string lpDescription;
        }

        /// <summary>
        /// With null machine and database names, OpenSCManagerW opens the default service database
        /// of the local computer.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenSCManagerW")]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenServiceW")]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateServiceW(IntPtr scManager, string serviceName, string displayName, uint desiredAccess, uint serviceType, uint startType, uint errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password);

        /// <summary>
        /// DeleteService and CloseServiceHandle take no strings, so they need no CharSet.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "ChangeServiceConfig2W")]
        private static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref SERVICE_DESCRIPTION info);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);
    }
}
