/*
 * Public entry point that hides the internal UpdateCoreImpl behind IUpdateCore, passing its five
 * arguments through unchanged and in the same order.
 */
using Lorriro.ClientUpdate.Internal;

namespace Lorriro.ClientUpdate
{
    public static class UpdateCoreFactory
    {
        /// <summary>
        /// Each call builds a new core; the tests show that creating one already records install
        /// path, version code and startup time in the user's registry.
        /// </summary>
        public static IUpdateCore Create(string mainAppExeFileName, string updatorExeFileName,
                                         string progInstallLocation, string appDataLocation,
                                         string webServiceUrl)
        {
            return new UpdateCoreImpl(mainAppExeFileName, updatorExeFileName, progInstallLocation,
                                      appDataLocation, webServiceUrl);
        }
    }
}
