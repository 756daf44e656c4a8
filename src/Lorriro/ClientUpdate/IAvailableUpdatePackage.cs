/*
 * Read-only description of a newer release, as GetAvailableUpdatePackage returns it.
 */
namespace Lorriro.ClientUpdate
{
    public interface IAvailableUpdatePackage
    {
        int VersionCode { get; }

        string VersionName { get; }

        string DownloadUrl { get; }

        string Description { get; }

        bool IsPrompt { get; }
    }
}
