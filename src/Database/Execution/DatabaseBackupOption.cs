namespace TrackIt.Deployment.Database.Execution
{
    /// <summary>
    /// How the database dump is written.
    /// </summary>
    public enum DatabaseBackupOption
    {
        /// <summary>A compressed dump.</summary>
        Compressed,
        /// <summary>An uncompressed dump.</summary>
        Uncompressed
    }
}
