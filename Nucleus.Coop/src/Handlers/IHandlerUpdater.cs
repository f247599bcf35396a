using System.Threading;
using System.Threading.Tasks;
using Nucleus.Bridge.Contracts;

namespace Nucleus.Coop.Services.Handlers
{
    /// <summary>Version checks and package updates.</summary>
    public interface IHandlerUpdater
    {
        /// <summary>True when the hub has something newer for a handler the user installed from it.</summary>
        bool IsUpdateAvailable(string gameId);

        /// <summary>The version the hub has right now; null before the first check of this session.</summary>
        int? LatestVersion(string gameId);

        /// <summary>
        /// Asks the hub for one game and updates the marker. Null means no answer could be read.
        /// </summary>
        Task<bool?> CheckAsync(string gameId, CancellationToken cancellationToken);

        /// <summary>
        /// Replaces the handler package.
        /// </summary>
        Task<InstallResult> UpdateAsync(string gameId, CancellationToken cancellationToken);
    }
}
