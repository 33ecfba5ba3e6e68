/*
 * Decides whether the updater should open in the background and remembers the newer version it
 * found, so GetOpeningVersionAsync can reuse it instead of fetching again.
 */
using System;
using System.Threading.Tasks;

namespace NORSAVAN.Updater
{
    internal sealed class VersionCheck
    {
        private readonly Func<Task<Version>> fetchLatest;
        private Version backgroundUpdate;

        internal VersionCheck(Func<Task<Version>> fetchLatest)
        {
            this.fetchLatest = fetchLatest;
        }

        /// <summary>
        /// Repair needs no network, and otherwise any fetch or parse failure counts as no update.
        /// </summary>
        internal bool ShouldOpenInBackground(InstalledState state)
        {
            if (state.NeedsRepair) return true;
            if (!state.Installed) return false;
            try
            {
                var latest = fetchLatest().GetAwaiter().GetResult();
                if (latest <= Policy.ParseVersion(state.Version)) return false;
                backgroundUpdate = latest;
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal Task<Version> GetOpeningVersionAsync()
        {
            // backgroundUpdate is never cleared, so once it is set, every later call returns it.
            return backgroundUpdate != null ? Task.FromResult(backgroundUpdate) : RefreshAsync();
        }

        internal Task<Version> RefreshAsync()
        {
            return fetchLatest();
        }
    }
}
