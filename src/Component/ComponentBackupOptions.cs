using System;

namespace TrackIt.Deployment.Component
{
    /// <summary>
    /// Options for backing up components.
    /// </summary>
    [Flags]
    public enum ComponentBackupOptions
    {
        /// <summary>Back up every file.</summary>
        None = 0,
        /// <summary>Leave out the search index folder.</summary>
        ExcludeSearchIndex = 1
    }
}
