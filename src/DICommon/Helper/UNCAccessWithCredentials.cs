using System;
using System.Runtime.InteropServices;

namespace DICommon.Helper
{
    /// <summary>
    /// Connects to a Windows share with credentials through the Windows networking API (mpr.dll);
    /// the connection is released on Dispose. Off Windows, stubs/mpr stands in for mpr.
    /// </summary>
    public class UNCAccessWithCredentials : IDisposable
    {
        private const int RESOURCETYPE_DISK = 1;
        private string connectedPath;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr", CharSet = CharSet.Unicode, EntryPoint = "WNetAddConnection2W")]
        private static extern int WNetAddConnection2(ref NETRESOURCE netResource, string password, string username, int flags);

        [DllImport("mpr", CharSet = CharSet.Unicode, EntryPoint = "WNetCancelConnection2W")]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// Connects to the share uncPath as domain\user; false when the connection is refused.
        /// </summary>
        public bool NetUseWithCredentials(string uncPath, string user, string domain, string password)
        {
            NETRESOURCE resource = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpRemoteName = uncPath };
            string userName = string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
            int result = WNetAddConnection2(ref resource, password, userName, 0);
            if (result != 0)
            {
                LogManager.Warn(string.Format("Connection to {0} refused, error {1}", uncPath, result), typeof(UNCAccessWithCredentials));
                return false;
            }
            connectedPath = uncPath;
            return true;
        }

        public void Dispose()
        {
            if (connectedPath != null)
            {
                WNetCancelConnection2(connectedPath, 0, true);
                connectedPath = null;
            }
        }
    }
}
