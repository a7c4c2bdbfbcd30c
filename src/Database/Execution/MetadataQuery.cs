namespace TrackIt.Deployment.Database.Execution
{
    /// <summary>
    /// A query whose first value is read, with its parameters in the order of $1, $2 and so on.
    /// </summary>
    public class MetadataQuery
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataQuery"/> class.
        /// </summary>
        public MetadataQuery(string commandText, params object[] parameterValues)
        {
            CommandText = commandText;
            ParameterValues = parameterValues;
        }

        /// <summary>Gets the query text.</summary>
        public string CommandText { get; private set; }

        /// <summary>Gets the parameter values.</summary>
        public object[] ParameterValues { get; private set; }
    }
}
