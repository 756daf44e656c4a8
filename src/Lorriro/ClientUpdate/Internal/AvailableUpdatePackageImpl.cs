/*
 * Holds the five values of an offered release, set once by the constructor; the private setters
 * leave no way to change them from outside the class.
 */
namespace Lorriro.ClientUpdate.Internal
{
    internal class AvailableUpdatePackageImpl : IAvailableUpdatePackage
    {
        /// <summary>
        /// Arguments map in order: newVerCode to VersionCode, newVersion to VersionName, newVerDesc
        /// to Description and promptUpdate to IsPrompt.
        /// </summary>
        public AvailableUpdatePackageImpl(int newVerCode, string newVersion,
                                          string downloadUrl, string newVerDesc,
                                          bool promptUpdate)
        {
            VersionCode = newVerCode;
            VersionName = newVersion;
            DownloadUrl = downloadUrl;
            Description = newVerDesc;
            IsPrompt = promptUpdate;
        }

        public int VersionCode { get; private set; }

        public string VersionName { get; private set; }

        public string DownloadUrl { get; private set; }

        public string Description { get; private set; }

        public bool IsPrompt { get; private set; }
    }
}
