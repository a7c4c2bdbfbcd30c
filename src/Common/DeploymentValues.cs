using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

using TrackIt.Utility.Common;

namespace TrackIt.Deployment.Common
{
    /// <summary>
    /// The values of one deployed system, all kept in <see cref="Values"/> under their own names.
    /// </summary>
    public class DeploymentValues
    {
        /// <summary>The version that needs the TL946551 patch level checked on restore.</summary>
        public const string ThurstonVersionNumber = "9.0.0";

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentValues"/> class.
        /// </summary>
        public DeploymentValues()
        {
            Values = new NameValueCollection();
        }

        /// <summary>Gets all values by name.</summary>
        public NameValueCollection Values { get; private set; }

        /// <summary>Gets or sets the deployment catalog package file.</summary>
        public FileInfo DeploymentCatalogPackageFile
        {
            get { return Values[nameof(DeploymentCatalogPackageFile)] == null ? null : new FileInfo(Values[nameof(DeploymentCatalogPackageFile)]); }
            set { Values[nameof(DeploymentCatalogPackageFile)] = value.FullName; }
        }

        /// <summary>Gets or sets the folder the Server component is deployed to.</summary>
        public DirectoryInfo SystemRoot
        {
            get { return ToDirectory(Values[nameof(SystemRoot)]); }
            set { Values[nameof(SystemRoot)] = value.FullName; }
        }

        /// <summary>Gets or sets the folder the Web component is deployed to.</summary>
        public DirectoryInfo WebRoot
        {
            get { return ToDirectory(Values[nameof(WebRoot)]); }
            set { Values[nameof(WebRoot)] = value.FullName; }
        }

        /// <summary>Gets or sets the database type.</summary>
        public DatabaseType DatabaseType
        {
            get { return Enum.Parse<DatabaseType>(Values[nameof(DatabaseType)]); }
            set { Values[nameof(DatabaseType)] = value.ToString(); }
        }

        /// <summary>Gets or sets the database server name.</summary>
        public string DatabaseServerName
        {
            get { return Values[nameof(DatabaseServerName)]; }
            set { Values[nameof(DatabaseServerName)] = value; }
        }

        /// <summary>Gets or sets the database name.</summary>
        public string DatabaseName
        {
            get { return Values[nameof(DatabaseName)]; }
            set { Values[nameof(DatabaseName)] = value; }
        }

        /// <summary>Gets or sets the environment suffix of the schema owner's user name.</summary>
        public string EnvironmentSuffix
        {
            get { return Values[nameof(EnvironmentSuffix)]; }
            set { Values[nameof(EnvironmentSuffix)] = value; }
        }

        /// <summary>Gets or sets the system culture name, such as en-US.</summary>
        public string SystemCultureName
        {
            get { return Values[nameof(SystemCultureName)]; }
            set { Values[nameof(SystemCultureName)] = value; }
        }

        /// <summary>Gets or sets the schema owner's password, encrypted.</summary>
        public string EncryptedSystemDatabasePassword
        {
            get { return Values[nameof(EncryptedSystemDatabasePassword)]; }
            set { Values[nameof(EncryptedSystemDatabasePassword)] = value; }
        }

        /// <summary>Gets or sets the TL946551 patch level; 0 where unset.</summary>
        public int Update946551
        {
            get { return Values[nameof(Update946551)] == null ? 0 : int.Parse(Values[nameof(Update946551)]); }
            set { Values[nameof(Update946551)] = value.ToString(); }
        }

        /// <summary>Gets the database info.</summary>
        public DatabaseInfo DatabaseInfo
        {
            get { return new DatabaseInfo(DatabaseType, DatabaseServerName, DatabaseName); }
        }

        /// <summary>Gets the schema owner's database user name.</summary>
        public string SchemaOwnerDatabaseUser
        {
            get { return DeploymentConstants.SchemaOwnerDatabaseUserPrefix + EnvironmentSuffix; }
        }

        /// <summary>Gets the search index folder under the system root.</summary>
        public DirectoryInfo SearchIndexDirectory
        {
            get { return new DirectoryInfo(Path.Combine(SystemRoot.FullName, "SearchIndex")); }
        }

        /// <summary>Gets a new collection of the components deployed on this machine.</summary>
        public DeployableComponentCollection LocallyDeployedComponents
        {
            get
            {
                DeployableComponentCollection components = new DeployableComponentCollection();
                components.AddRange(Enum.GetValues<DeployableComponent>().Where(IsLocallyDeployed));

                return components;
            }
        }

        /// <summary>
        /// Gets the name a component's version number is stored under.
        /// </summary>
        public string GetComponentVersionNumberKey(DeployableComponent component)
        {
            return component + "VersionNumber";
        }

        /// <summary>
        /// Gets the deployed version number of a component.
        /// </summary>
        public string GetComponentVersionNumber(DeployableComponent component)
        {
            return Values[GetComponentVersionNumberKey(component)];
        }

        /// <summary>
        /// Sets the deployed version number of a component.
        /// </summary>
        public void SetComponentVersionNumber(DeployableComponent component, string versionNumber)
        {
            Values[GetComponentVersionNumberKey(component)] = versionNumber;
        }

        /// <summary>
        /// Determines whether the component is deployed on this machine.
        /// </summary>
        public bool IsLocallyDeployed(DeployableComponent component)
        {
            return ValueUtility.IsNotEmptyOrNullString(GetComponentVersionNumber(component));
        }

        /// <summary>
        /// Gets the folder a component is deployed to.
        /// </summary>
        public DirectoryInfo GetComponentDirectory(DeployableComponent component)
        {
            return component == DeployableComponent.Server ? SystemRoot : WebRoot;
        }

        /// <summary>
        /// Marks the values as those of a development environment.
        /// </summary>
        public void SetDevelopmentEnvironmentValues()
        {
            Values["IsDevelopmentEnvironment"] = bool.TrueString;
        }

        /// <summary>
        /// Writes all values to DevelopmentEnvironment.values under the system root.
        /// </summary>
        public void WriteDevelopmentEnvironmentValues()
        {
            WriteValues(Values, new FileInfo(Path.Combine(SystemRoot.FullName, "DevelopmentEnvironment.values")));
        }

        /// <summary>
        /// Writes values as name=value lines.
        /// </summary>
        internal static void WriteValues(NameValueCollection values, FileInfo file)
        {
            File.WriteAllLines(file.FullName, values.AllKeys.Select(name => name + "=" + values[name]));
        }

        private static DirectoryInfo ToDirectory(string path)
        {
            return path == null ? null : new DirectoryInfo(path);
        }
    }
}
