/*
 * Holds a package that has been downloaded and installed into the staging folder. The constructor
 * copies all five values, and the private setters keep them fixed afterwards.
 */
namespace Lorriro.ClientUpdate.Internal
{
    internal class ReadiedUpdatePackageImpl : IReadiedUpdatePackage
    {
        public ReadiedUpdatePackageImpl(int updatableVerCode, string updatableVerName,
                                        string updatableDescr, string updatableInstallLoc,
                                        bool updatableIsPrompt)
        {
            InstalledLocation = updatableInstallLoc;
            VersionCode = updatableVerCode;
            VersionName = updatableVerName;
            Description = updatableDescr;
            IsPrompt = updatableIsPrompt;
        }

        /// <summary>
        /// Full path of the staged main executable. The directory that contains it is the root of
        /// the files that get moved into place.
        /// </summary>
        public string InstalledLocation { get; private set; }

        public int VersionCode { get; private set; }

        public string VersionName { get; private set; }

        public string Description { get; private set; }

        public bool IsPrompt { get; private set; }
    }
}
