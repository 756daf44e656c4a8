/*
 * Keeps per-program settings under the current user's Software hive and seeds them at startup.
 * ProgramRegistry opens or creates the key chain down to a Settings key and is disposed after each
 * use, so every read or write reopens the chain. InitializeProgramRegistry, called from the
 * constructor, records the install path and stores a version code only when none exists yet. It
 * also loads the last startup time, stored as text in yyyy-MM-dd HH:mm:ss form, and repairs that
 * value when it is missing or cannot be parsed.
 */
using System;
using Microsoft.Win32;

namespace Lorriro.ClientUpdate.Internal
{
    internal partial class UpdateCoreImpl
    {
        private const string RKEY_NAME_UPDATE_CODE = "UpdatableVerCode";
        private const string RKEY_NAME_UPDATE_NAME = "UpdatableVerName";
        private const string RKEY_NAME_UPDATE_EXE = "UpdatableExe";
        private const string RKEY_NAME_UPDATE_DESC = "UpdatableDesc";
        private const string RKEY_NAME_UPDATE_FORCE = "UpdatableForce";
        private const string RKEY_NAME_VERSION = "VersionCode";             // DWORD

        /// <summary>
        /// Returns false only when the key chain cannot be opened. GetValue and SetValue calls here
        /// are not wrapped, so their exceptions reach the caller.
        /// </summary>
        private bool InitializeProgramRegistry()
        {
            using (var progRegHelper = new ProgramRegistry(_progRegistryItemName))
            {
                if (progRegHelper.IsValid)
                {
                    var installLoc = progRegHelper.SettingsKey.GetValue("InstallPath");
                    // GetValue returns an object, so Equals compares the stored value with the
                    // string. Any difference, including case, rewrites InstallPath.
                    if (installLoc == null || !installLoc.Equals(_progInstallLocation))
                    {
                        progRegHelper.SettingsKey.SetValue("InstallPath", _progInstallLocation);
                    }

                    var verCode = progRegHelper.SettingsKey.GetValue(RKEY_NAME_VERSION);
                    // An existing version code is left alone here. It is rewritten only after an
                    // update has been applied.
                    if (verCode == null)
                    {
                        progRegHelper.SettingsKey.SetValue(RKEY_NAME_VERSION, _mainAppExeVersionCode, RegistryValueKind.DWord);
                    }

                    var startTime = progRegHelper.SettingsKey.GetValue("RecentStartupTime");
                    if (startTime == null || startTime.Equals(""))
                    {
                        progRegHelper.SettingsKey.SetValue("RecentStartupTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                        _mainAppRecentStartTime = DateTime.Now;
                    }
                    // The value is re-read even after seeding, so both the freshly seeded case and
                    // the pre-existing case go through the same parse below.
                    startTime = progRegHelper.SettingsKey.GetValue("RecentStartupTime");
                    try
                    {
                        _mainAppRecentStartTime = Convert.ToDateTime(startTime);
                    }
                    catch (Exception)
                    {
                        // An unparsable value is replaced by the current time, so the next start
                        // parses successfully.
                        progRegHelper.SettingsKey.SetValue("RecentStartupTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                        _mainAppRecentStartTime = DateTime.Now;
                    }

                    return true;
                }
            }
            return false;
        }

        // ReSharper disable once InconsistentNaming
        private class ProgramRegistry : IDisposable
        {
            /// <summary>
            /// Every level of the chain is kept open so that Dispose can close it. Only SettingsKey
            /// and ProgramKey are exposed.
            /// </summary>
            private readonly RegistryKey _regCurrentUser;
            private readonly RegistryKey _regSoftware;
            private readonly RegistryKey _regLanbetec;

            public bool IsValid
            {
                // False whenever the constructor stopped early. Callers must check this before
                // touching SettingsKey.
                get { return ProgramKey != null && SettingsKey != null; }
            }

            public RegistryKey SettingsKey { get; private set; }
            public RegistryKey ProgramKey { get; private set; }

            /// <summary>
            /// Walks down from the current user root and stops at the first level that cannot be
            /// obtained, leaving deeper levels null. Any level missing below Software is created
            /// rather than opened.
            /// </summary>
            public ProgramRegistry(string programMainName)
            {
                _regCurrentUser = RegistryHelper.RegOpenCurrentUser();
                if (_regCurrentUser == null)
                {
                    return;
                }

                _regSoftware = RegistryHelper.RegOpenSubKey(_regCurrentUser, "Software");
                if (_regSoftware == null)
                {
                    return;
                }

                if (!RegistryHelper.TestHasSubRegKey(_regSoftware, "LANBETEC"))
                {
                    // Creation failures throw out of the constructor rather than yielding null,
                    // unlike the opening branch.
                    _regLanbetec = _regSoftware.CreateSubKey("LANBETEC");
                }
                else
                {
                    _regLanbetec = RegistryHelper.RegOpenSubKey(_regSoftware, "LANBETEC");
                }

                if (_regLanbetec == null)
                {
                    return;
                }

                if (!RegistryHelper.TestHasSubRegKey(_regLanbetec, programMainName))
                {
                    ProgramKey = _regLanbetec.CreateSubKey(programMainName);
                }
                else
                {
                    ProgramKey = RegistryHelper.RegOpenSubKey(_regLanbetec, programMainName);
                }

                if (ProgramKey == null)
                {
                    return;
                }

                if (!RegistryHelper.TestHasSubRegKey(ProgramKey, "Settings"))
                {
                    SettingsKey = ProgramKey.CreateSubKey("Settings");
                }
                else
                {
                    SettingsKey = RegistryHelper.RegOpenSubKey(ProgramKey, "Settings");
                }
            }

            public void Dispose()
            {
                // Closes the keys from the deepest level upward, skipping levels the constructor
                // never reached.
                if (SettingsKey != null)
                    SettingsKey.Dispose();
                if (ProgramKey != null)
                    ProgramKey.Dispose();
                if (_regLanbetec != null)
                    _regLanbetec.Dispose();
                if (_regSoftware != null)
                    _regSoftware.Dispose();
                if (_regCurrentUser != null)
                    _regCurrentUser.Dispose();
            }
        }
    }
}
