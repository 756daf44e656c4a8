/*
 * Static helpers for opening, writing, probing and recursively deleting registry keys. Most
 * helpers turn exceptions into a null or false result, and RegSetValue silently drops them, so
 * callers check return values instead of catching. Keys that are returned must be disposed by the
 * caller.
 */
using System;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace Lorriro.ClientUpdate.Internal
{
    internal class RegistryHelper
    {
        public static RegistryKey RegOpenLocalMachine()
        {
            // Try to open the 64-bit local machine registry key.
            var regLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // The 64-bit view is requested first, and the 32-bit view is opened only when that
            // call yields null.
            if (regLocalMachine == null)
            {
                // If RegistryKey is null then try to open the 32-bit local machine registry key.
                regLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }
            return regLocalMachine;
        }

        public static RegistryKey RegOpenCurrentUser()
        {
            // Try to open the 64-bit current user registry key.
            var regCurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            if (regCurrentUser == null)
            {
                // If RegistryKey is null then try to open the 32-bit current user registry key.
                regCurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            }
            return regCurrentUser;
        }

        public static RegistryKey RegOpenSubKey(RegistryKey root, string path)
        {
            try
            {
                // Opens the key writable with full control over the subtree. A missing key yields
                // null, and any exception, such as denied access, is also reported as null.
                return root.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void RegSetValue(RegistryKey registryKey, string name, object value)
        {
            try
            {
                // Write failures are swallowed, so the caller cannot tell whether the value was
                // stored.
                registryKey.SetValue(name, value);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the children depth-first before the key itself, because DeleteSubKey refuses a
        /// key that still has subkeys. The first failure stops the walk and returns false, which
        /// can leave a partly deleted tree.
        /// </summary>
        public static bool RecurseDeleteRegKey(RegistryKey keyParent, string subKeyName)
        {
            using (var subkey = RegOpenSubKey(keyParent, subKeyName))
            {
                if (subkey == null)
                {
                    return false;
                }

                var subsubKeys = subkey.GetSubKeyNames();
                if (subsubKeys != null)
                {
                    foreach (var subsubKey in subsubKeys)
                    {
                        if (!RecurseDeleteRegKey(subkey, subsubKey))
                        {
                            return false;
                        }
                    }
                }
            }

            // By this point the using block has closed this method's handle to the subkey, and
            // only then does the parent delete it.
            try
            {
                keyParent.DeleteSubKey(subKeyName);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static bool TestHasSubRegKey(RegistryKey parent, string keyName)
        {
            string[] subkeyNames = null;
            try
            {
                subkeyNames = parent.GetSubKeyNames();
            }
            catch (Exception)
            {
                return false;
            }

            if (subkeyNames != null)
            {
                foreach (var subkey in subkeyNames)
                {
                    // String == is ordinal and case-sensitive, so a name that differs only in case
                    // is reported as absent.
                    if (keyName == subkey)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
