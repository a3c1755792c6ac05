/*
 * Keeps a per-package count of documents in progress, keyed by package Guid. IncreaseCount and
 * DecreaseCount move one package's count by one and return the new value. GetCount reads a single
 * package and GetTotalCount adds up all packages. Every call logs its entry and exit values at
 * debug level, including the count before and after the change. TransferPoint and the upload
 * consumers call it from their own threads, so every access takes the dictionary's lock.
 */
using System.Reflection;

namespace PribeTix.Model
{
    public class DocumentOfPackageInProgress
    {
        /// <summary>
        /// Holds only packages whose count is at least one: a key is added with 1 and removed when
        /// it drops to 0, so a missing key means a count of 0.
        /// </summary>
        private Dictionary<Guid, int> _documentOfPackageInProgressCount = new();

        public int IncreaseCount(Guid packageGuid)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                $"event=METHOD_ENTRY " +
                $"packageGuid={packageGuid}");
            int countOnEntry = 0;
            int count = 0;
            lock (_documentOfPackageInProgressCount)
            {
                // Example: the first call for a package adds it with 1, logs countOnEntry=0 and
                // returns 1; a second call logs countOnEntry=1 and returns 2.
                if (_documentOfPackageInProgressCount.ContainsKey(packageGuid))
                {
                    countOnEntry = _documentOfPackageInProgressCount[packageGuid];
                    _documentOfPackageInProgressCount[packageGuid] += 1;
                }
                else
                {
                    _documentOfPackageInProgressCount.Add(packageGuid, 1);
                }
                count = _documentOfPackageInProgressCount[packageGuid];
            }
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                $"event=METHOD_EXIT " +
                $"packageGuid={packageGuid} " +
                $"countOnEntry={countOnEntry} " +
                $"countOnExit={count}");
            return count;
        }

        public int DecreaseCount(Guid packageGuid)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                $"event=METHOD_ENTRY " +
                $"packageGuid={packageGuid}");
            int countOnEntry = 0;
            int count = 0;
            lock (_documentOfPackageInProgressCount)
            {
                // An unknown package is left alone and 0 is returned, so decreasing never creates a
                // key, and a stored count never goes below zero.
                if (_documentOfPackageInProgressCount.ContainsKey(packageGuid))
                {
                    countOnEntry = _documentOfPackageInProgressCount[packageGuid];
                    _documentOfPackageInProgressCount[packageGuid] -= 1;
                    count = _documentOfPackageInProgressCount[packageGuid];
                    // Removing the key at zero keeps the dictionary free of empty entries, so
                    // GetTotalCount only adds packages that still have documents in progress.
                    if (count == 0)
                    {
                        _documentOfPackageInProgressCount.Remove(packageGuid);
                    }
                }
            }
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                $"event=METHOD_EXIT " +
                $"packageGuid={packageGuid} " +
                $"countOnEntry={countOnEntry} " +
                $"countOnExit={count}");
            return count;
        }

        public int GetTotalCount()
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name}" +
                $" event=METHOD_ENTRY");
            // Adds the stored counts; an empty dictionary gives 0.
            int totalCount;
            lock (_documentOfPackageInProgressCount)
            {
                totalCount = _documentOfPackageInProgressCount.Values.Sum();
            }
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                $"event=METHOD_EXIT " +
                $"totalCount={totalCount}");
            return totalCount;
        }

        public int GetCount(Guid packageGuid)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                $"event=METHOD_ENTRY " +
                $"packageGuid={packageGuid}");
            int count = 0;
            lock (_documentOfPackageInProgressCount)
            {
                if (_documentOfPackageInProgressCount.ContainsKey(packageGuid))
                {
                    count = _documentOfPackageInProgressCount[packageGuid];
                }
            }
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                $"event=METHOD_EXIT " +
                $"packageGuid={packageGuid} " +
                $"count={count}");
            return count;
        }
    }
}
