using System;

namespace TrackIt.Deployment.Common
{
    /// <summary>
    /// A product version, such as 1.1.0.
    /// </summary>
    public class ProductVersionInfo : IComparable<ProductVersionInfo>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProductVersionInfo"/> class.
        /// </summary>
        public ProductVersionInfo(string versionNameString)
        {
            VersionNameString = versionNameString;
        }

        /// <summary>Gets the dotted version number.</summary>
        public string VersionNameString { get; private set; }

        /// <summary>
        /// Compares the version numbers; every version is greater than null.
        /// </summary>
        public int CompareTo(ProductVersionInfo other)
        {
            if (other == null)
            {
                return 1;
            }

            return Version.Parse(VersionNameString).CompareTo(Version.Parse(other.VersionNameString));
        }

        /// <summary>
        /// Determines whether the other object is a version with the same version number.
        /// </summary>
        public override bool Equals(object obj)
        {
            ProductVersionInfo other = obj as ProductVersionInfo;

            return other != null && VersionNameString == other.VersionNameString;
        }

        /// <summary>
        /// Gets the hash code of the version number.
        /// </summary>
        public override int GetHashCode()
        {
            return VersionNameString.GetHashCode();
        }
    }
}
