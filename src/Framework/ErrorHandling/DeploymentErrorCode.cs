namespace TrackIt.Framework.ErrorHandling
{
    /// <summary>
    /// The errors a deployment can stop with.
    /// </summary>
    public enum DeploymentErrorCode
    {
        /// <summary>The backup set's version is not the target's version.</summary>
        BackupSetVersionDoesNotMatchTargetVersion,
        /// <summary>The database holds no product version.</summary>
        DatabaseVersionNotFound,
        /// <summary>A database tool or command failed.</summary>
        DatabaseCommandFailed
    }
}
