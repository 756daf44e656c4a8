/*
 * Operations of the core that UpdateCoreFactory.Create returns: the main program's recorded run
 * time, fetching and installing an offered package, starting the updater, and waiting for the main
 * program to exit.
 */
using System;
using System.Diagnostics;

namespace Lorriro.ClientUpdate
{
    public interface IUpdateCore
    {
        DateTime GetMainApplicationRecentRunTime();

        bool SetMainApplicationRecentRunTime(DateTime time);

        IAvailableUpdatePackage GetAvailableUpdatePackage();

        UpdateErrorCode ProcessAvailableUpdatePackage();

        Process StartUpdatorProcess(bool startByMainExe);

        bool IsMainApplicationRunning();

        void WaitMainApplicationTermiated();
    }
}
