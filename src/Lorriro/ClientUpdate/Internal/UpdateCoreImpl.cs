/*
 * Checks a web service for a newer client build, installs it into a staging folder and moves the
 * staged files over the installation. The constructor reads the main executable's version code and
 * seeds the registry. GetAvailableUpdatePackage queries the service and caches a positive answer,
 * and ProcessAvailableUpdatePackage must follow it. That method downloads and silently runs the
 * installer, then replaces files between optional pre- and post-update scripts and records the new
 * version code. Other members start the updater, store the last startup time, and detect or wait
 * for the main application.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;
using Lorriro.Http;

namespace Lorriro.ClientUpdate.Internal
{
    internal partial class UpdateCoreImpl : IUpdateCore
    {
        private readonly string _mainAppExeFileName;
        private readonly string _updatorExeFileName;
        private readonly string _progInstallLocation;
        private readonly string _appDataLocation;
        private readonly string _webServiceUrl;
        /// <summary>
        /// Fourth part of the main executable's file version, e.g. 45 for 1.2.3.45. It is sent to
        /// the service and seeded into the registry.
        /// </summary>
        private readonly int _mainAppExeVersionCode;
        /// <summary>
        /// Main executable name with ".exe" removed. It serves both as the registry key name and as
        /// the process name to look for.
        /// </summary>
        private readonly string _progRegistryItemName;

        private DateTime _mainAppRecentStartTime;
        private IReadiedUpdatePackage _readiedPackage;
        /// <summary>
        /// Set only by a positive service answer and never cleared.
        /// </summary>
        private IAvailableUpdatePackage _availablePackage;

        public UpdateCoreImpl(string mainAppExeFileName, string updatorExeFileName, 
                              string progInstallLocation, string appDataLocation,
                              string webServiceUrl)
        {
            _mainAppExeFileName = mainAppExeFileName;
            _updatorExeFileName = updatorExeFileName;
            _progInstallLocation = progInstallLocation;
            _appDataLocation = appDataLocation;
            _webServiceUrl = webServiceUrl;
            // Replace removes every ".exe" occurrence and is case-sensitive, so "Client.exe"
            // becomes "Client" while "Client.EXE" is left unchanged.
            _progRegistryItemName = _mainAppExeFileName.Replace(".exe", "");

            var filePath = Path.Combine(_progInstallLocation, _mainAppExeFileName);
            // The main executable must already exist in the install location. Its version is read
            // once here and stays fixed for this instance.
            var verInfo = FileVersionInfo.GetVersionInfo(filePath);
            _mainAppExeVersionCode = verInfo.FilePrivatePart;

            // If the key chain cannot be opened, the recent start time stays at DateTime's default
            // value.
            InitializeProgramRegistry();
        }

        public DateTime GetMainApplicationRecentRunTime()
        {
            // Returns the value loaded at construction or the last one set here; the registry is
            // not re-read.
            return _mainAppRecentStartTime;
        }

        public bool SetMainApplicationRecentRunTime(DateTime time)
        {
            using (var progRegHelper = new ProgramRegistry(_progRegistryItemName))
            {
                if (progRegHelper.IsValid)
                {
                    try
                    {
                        // Uses the same text format as the seeding code so Convert.ToDateTime can
                        // read it on the next start. The cached time changes only after the write
                        // succeeds.
                        progRegHelper.SettingsKey.SetValue("RecentStartupTime", time.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                        _mainAppRecentStartTime = time;
                        return true;
                    }
                    catch (System.Exception)
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        public IAvailableUpdatePackage GetAvailableUpdatePackage()
        {
            // Only a positive answer is cached, so after a failed or negative call the next call
            // asks the service again.
            if (_availablePackage != null)
            {
                return _availablePackage;
            }

            var request = new ws.ClientUpdateReq.Builder();
            request.SetClientId(_mainAppExeFileName);
            request.SetClientVerCode(_mainAppExeVersionCode);
            var returnValue = CallWebService(request.Build(), _webServiceUrl);
            // Null means the call or the parse failed, and a false Result is treated the same way,
            // as no update available.
            if (returnValue != null && returnValue.Result)
            {
                // newVerCode, newVersion, downloadUrl, newVerDesc, promptUpdate
                _availablePackage = new AvailableUpdatePackageImpl(returnValue.NewVerCode, returnValue.NewVersion, returnValue.DownloadUrl,
                                                                   returnValue.NewVersionDesc, returnValue.PromptUpdate);
                return _availablePackage;
            }
            return null;
        }

        public UpdateErrorCode ProcessAvailableUpdatePackage()
        {
            // GetAvailableUpdatePackage must have returned a package first.
            if (_availablePackage == null)
            {
                return UpdateErrorCode.ErrUnknown;
            }

            var doc = new XmlDocument();
            // The embedded HTTP configuration is loaded and applied on every call, so the download
            // strategy named below must be defined in it.
            using (var stream = typeof(IUpdateCore).Assembly.GetManifestResourceStream(@"Lorriro.ClientUpdate.http_config.xml"))
            {
                doc.Load(stream);
            }
            Lorriro.Http.Configurator.Config(doc);

            var manager = Lorriro.Http.Configurator.GetManager();
            var download = manager.CreateDownload("OverrideDownloadStrategy");
            // The file name depends only on the version code, so an earlier download of the same
            // version is deleted first.
            string localFileToWrite = OpenReadiedUpdatePackageFileToWrite(_availablePackage.VersionCode);
            bool result = download(_availablePackage.DownloadUrl, localFileToWrite, CancellationToken.None);
            if (!result)
            {
                // Download failed
                return UpdateErrorCode.ErrDownloadFailed;
            }

            var installArgs = "/sp- /verysilent /norestart";
            try
            {
                var process = new Process();
                process.StartInfo = new ProcessStartInfo(localFileToWrite);
                process.StartInfo.Arguments = installArgs;
                process.StartInfo.WorkingDirectory = _appDataLocation;
                // With no shell and no window the installer runs hidden, and WaitForExit blocks
                // this thread until it finishes.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = false;
                process.Start();
                process.WaitForExit();
                var exitCode = process.ExitCode;
                process.Close();

                // The installer is deleted only after a zero exit code. On a non-zero code or an
                // exception it stays in the data folder.
                if (exitCode != 0)
                {
                    // Install new version failed
                    return UpdateErrorCode.ErrInstallFailed;
                }

                File.Delete(localFileToWrite);
            }
            catch (Exception)
            {
                // Install new version failed
                return UpdateErrorCode.ErrInstallFailed;
            }

            // The installer must have placed the application under the data folder's Applications
            // directory. That directory is the staging root that is later mapped onto the install
            // location.
            var installedMainExePath = Path.Combine(_appDataLocation, "Applications", _mainAppExeFileName);
            if (!File.Exists(installedMainExePath))
            {
                // Invalid Installed Package
                return UpdateErrorCode.ErrInstallFailed;
            }
            var updatePackage = new ReadiedUpdatePackageImpl(_availablePackage.VersionCode,
                                                             _availablePackage.VersionName,
                                                             _availablePackage.Description,
                                                             installedMainExePath,
                                                             _availablePackage.IsPrompt);

            return ProcessReadiedUpdatePackageInternal(updatePackage);
        }

        public Process StartUpdatorProcess(bool startByMainExe)
        {
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(_progInstallLocation, _updatorExeFileName);
            if (startByMainExe)
            {
                // Marks a start requested by the main executable. The returned Process belongs to
                // the caller.
                startInfo.Arguments = "bymain";
            }
            startInfo.WorkingDirectory = _progInstallLocation;
            return Process.Start(startInfo);
        }

        public bool IsMainApplicationRunning()
        {
            // Any process with the trimmed name counts, wherever it was started from.
            var procList = Process.GetProcessesByName(_progRegistryItemName);
            return procList != null && procList.Length > 0;
        }

        public void WaitMainApplicationTermiated()
        {
            var procList = Process.GetProcessesByName(_progRegistryItemName);
            if (procList != null && procList.Length > 0)
            {
                // Only the first match is awaited, with no timeout, so other instances may still
                // be running when this returns.
                procList[0].WaitForExit();
                procList[0].Dispose();
            }
        }

        /// <summary>
        /// Any exception, including a missing resource or a parse error, and any empty response
        /// become null, which callers read as no update.
        /// </summary>
        private ws.ClientUpdateReturn CallWebService(ws.ClientUpdateReq request, string webServiceUrl)
        {
            try
            {
                var doc = new XmlDocument();
                using (var stream = typeof(IUpdateCore).Assembly.GetManifestResourceStream(@"Lorriro.ClientUpdate.http_config.xml"))
                {
                    doc.Load(stream);
                }
                Lorriro.Http.Configurator.Config(doc);

                var manager = Lorriro.Http.Configurator.GetManager();
                var service = manager.CreateWebService("WebServiceStrategy");

                var requestData = request.ToByteArray();
                var responseData = service(webServiceUrl, requestData);
                if (responseData == null || responseData.Length == 0)
                {
                    return null;
                }

                return ws.ClientUpdateReturn.ParseFrom(responseData);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private string OpenReadiedUpdatePackageFileToWrite(int newVersionCode)
        {
            // For the name "Client" and version 45 this yields Client_Update_v45.exe in the data
            // folder.
            var fileName = _progRegistryItemName + "_Update_v" + newVersionCode + ".exe";
            var localFileToWrite = Path.Combine(_appDataLocation, fileName);
            if (File.Exists(localFileToWrite))
            {
                File.Delete(localFileToWrite);
            }
            return localFileToWrite;
        }

        /// <summary>
        /// Runs the steps in a fixed order. It requires OVbScript.dll, runs PreUpdate.vbs, moves
        /// every staged file, runs PostUpdate.vbs, then stores the installed version code. Failures
        /// set retCode without stopping later steps, and a later failure overwrites an earlier one.
        /// </summary>
        private UpdateErrorCode ProcessReadiedUpdatePackageInternal(IReadiedUpdatePackage package)
        {
            var retCode = UpdateErrorCode.Succeed;
            var packageRoot = new DirectoryInfo(Path.GetDirectoryName(package.InstalledLocation));
            var preUpdateScript = Path.Combine(packageRoot.FullName, "PreUpdate.vbs");
            var postUpdateScript = Path.Combine(packageRoot.FullName, "PostUpdate.vbs");

            var vbScriptLibPath = Path.Combine(_progInstallLocation, "OVbScript.dll");
            if (!File.Exists(vbScriptLibPath))
            {
                // Lacking of OVbScript.dll, update fail.
                return UpdateErrorCode.ErrInstallFailed;
            }

            // A failing pre-script does not abort the update. A false result still deletes the
            // script, but an exception leaves it in place, and the walk below then moves it like
            // any other file.
            if (File.Exists(preUpdateScript))
            {
                try
                {
                    if (!NativeMethods.ExecuteVBScript(preUpdateScript))
                    {
                        retCode = UpdateErrorCode.ErrPreScriptFailed;
                    }
                    File.Delete(preUpdateScript);
                }
                catch (System.Exception)
                {
                    retCode = UpdateErrorCode.ErrPreScriptFailed;
                }
            }

            // Iterative depth-first walk: each popped directory's subdirectories are pushed, then
            // its files are moved before the next pop. Emptied directories remain in staging.
            var dirStack = new Stack<DirectoryInfo>();
            var fileList = new List<FileInfo>();
            dirStack.Push(packageRoot);
            while (dirStack.Count > 0)
            {
                var currentDir = dirStack.Pop();
                foreach (var childDir in currentDir.EnumerateDirectories())
                {
                    dirStack.Push(childDir);
                }

                foreach (var fileInfo in currentDir.EnumerateFiles())
                {
                    // PostUpdate.vbs stays in staging so it can be run from there after every file
                    // has moved.
                    if (fileInfo.Name.Equals("PostUpdate.vbs"))
                        continue;
                    fileList.Add(fileInfo);
                }

                foreach (var fileInfo in fileList)
                {
                    // Textual, case-sensitive prefix swap, e.g. <data>\Applications\bin\a.dll
                    // becomes <install>\bin\a.dll. A path without that exact prefix keeps the
                    // source path as its target.
                    var mayTargetPath = fileInfo.FullName.Replace(Path.Combine(_appDataLocation, "Applications"), _progInstallLocation);
                    if (!SwitchFile(fileInfo.FullName, mayTargetPath))
                    {
                        // One failed file marks the result, but every remaining file is still
                        // attempted.
                        retCode = UpdateErrorCode.ErrReplaceFailed;
                    }
                }

                fileList.Clear();
            }

            if (File.Exists(postUpdateScript))
            {
                try
                {
                    // The post-script's result is ignored; the script file is removed afterwards
                    // either way.
                    NativeMethods.ExecuteVBScript(postUpdateScript);
                    File.Delete(postUpdateScript);
                }
                catch (System.Exception)
                {
                }
            }

            // 更新注册表VersionCode
            var filePath = Path.Combine(_progInstallLocation, _mainAppExeFileName);
            // Reading the file now in the install location makes the registry reflect what
            // actually landed there, not what the service advertised.
            var verInfo = FileVersionInfo.GetVersionInfo(filePath);
            var verCode = verInfo.FilePrivatePart;
            using (var progRegHelper = new ProgramRegistry(_progRegistryItemName))
            {
                if (progRegHelper.IsValid)
                {
                    progRegHelper.SettingsKey.SetValue(RKEY_NAME_VERSION, verCode, RegistryValueKind.DWord);
                }
            }

            return retCode;
        }

        /// <summary>
        /// Returns true once the source file sits at the target path. A direct replace is tried
        /// first.
        /// </summary>
        private bool SwitchFile(string sourceFile, string targetFile)
        {
            // MF_REPLACE_EXISTING | MF_COPY_ALLOWED
            var targetDir = Path.GetDirectoryName(targetFile);
            // MoveFileEx does not create directories, so missing target folders are made first.
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            bool moveSucceed = false;
            try
            {
                // A false return and an exception both fall through to the rename fallback.
                moveSucceed = NativeMethods.MoveFileEx(sourceFile, targetFile, 0x1 | 0x2);
            }
            catch (Exception)
            {
            }

            if (moveSucceed)
            {
                // Replacement done
                return moveSucceed;
            }
            
            // 无法直接替换，说明有进程锁定了目标文件，采用临时替换法，先将目标文件改名为一个临时文件名，再将新文件移入。
            // 直接尝试将即将被替换的目标文件改名
            if (File.Exists(targetFile))
            {
                // A 32-hex-digit GUID name in the same directory keeps the rename on one volume.
                var tmpTargetFile = string.Format("{0}\\{1}", Path.GetDirectoryName(targetFile), Guid.NewGuid().ToString("N"));
                // Neither result is checked. If the rename fails, the target still exists and
                // File.Move below fails. The renamed file is removed only at the next reboot.
                try
                {
                    // MF_COPY_ALLOWED
                    NativeMethods.MoveFileEx(targetFile, tmpTargetFile, 0x2);

                    // MF_DELAY_UNTIL_REBOOT
                    NativeMethods.MoveFileEx(tmpTargetFile, null, 0x4);
                }
                catch (Exception)
                {
                }
            }

            try
            {
                // File.Move does not overwrite, so this succeeds only when the target was absent
                // or has been renamed away.
                File.Move(sourceFile, targetFile);
            }
            catch
            {
                return false;
            }
            // Replacement done
            return true;
        }
    }
}
