/*
 * Finds a display name for the current user in two ways. One is the user name of the active
 * console session, read through WTS32 calls. The other is the full name of the current Windows
 * account from WMI's Win32_UserAccount, falling back to the login name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace garvafen.Model
{
    public class GetAccountFullName
    {
        public static string GetUserNameFromWTS()
        {
            IntPtr buffer = IntPtr.Zero;
            uint bytesReturned = 0;
            string s = "";

            try
            {
                uint sessionId = WTS32.WTSGetActiveConsoleSessionId();
                // First check is in case there is no active session
                if (WTS32.WTSQuerySessionInformationW(IntPtr.Zero, sessionId, WTS32.WTS_INFO_CLASS.WTSUserName, out buffer, out bytesReturned)
                    && bytesReturned > 1)
                {
                    // The buffer is read as a UTF-16 string up to its terminator before it is
                    // freed.
                    s = Marshal.PtrToStringUni(buffer);

                    WTS32.WTSFreeMemory(buffer);
                }
            }
            finally
            {
                
            }

            return s;
        }

        public static string GetFullNameFromWmi()
        {
            string strFullName = Environment.UserName;

            ManagementObjectSearcher query = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_UserAccount");
            System.Management.ManagementObjectCollection users = query.Get();

            // "*" query string not working!? Have to cast and traversal
            System.Collections.Generic.IEnumerable<System.Management.ManagementObject> usersCast = users.Cast<System.Management.ManagementObject>().Where(
                u => (bool)u["LocalAccount"] == true &&
                (bool)u["Disabled"] == false &&
                (bool)u["Lockout"] == false &&
                int.Parse(u["SIDType"].ToString()) == 1 &&
                u["Name"].ToString() != "HomeGroupUser$"
            );

            foreach (var item in usersCast)
            {
                SecurityIdentifier sid = WindowsIdentity.GetCurrent().User;
                // The current user's SID is compared as text, and the first matching account's
                // FullName is taken.
                if (sid.ToString() == item["SID"].ToString())
                {
                    strFullName = item["FullName"].ToString();
                    break;
                }
            }
            users.Dispose();
            query.Dispose();

            // Covers a matching account whose FullName is empty. When the current user is not a
            // local account, nothing matches and Environment.UserName is returned unchanged.
            if (string.IsNullOrEmpty(strFullName))
            {
                strFullName = Environment.UserName;
            }

            return strFullName;
        }
    }
}
