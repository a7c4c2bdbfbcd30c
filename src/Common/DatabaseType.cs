namespace TrackIt.Deployment.Common
{
    /// <summary>
    /// The database systems the system runs on.
    /// </summary>
    public enum DatabaseType
    {
        /// <summary>PostgreSQL.</summary>
        PostgreSql
    }
}
