/*
 * Release details like IAvailableUpdatePackage's, with InstalledLocation in place of DownloadUrl.
 */
namespace Lorriro.ClientUpdate
{
    public interface IReadiedUpdatePackage
    {
        string InstalledLocation { get; }

        int VersionCode { get; }

        string VersionName { get; }

        string Description { get; }

        bool IsPrompt { get; }
    }
}
