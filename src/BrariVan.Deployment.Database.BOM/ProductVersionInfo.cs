using System;

namespace BrariVan.Deployment.Database.BOM
{
    /// <summary>
    /// The version of a BrariVan! release.
    /// </summary>
    public class ProductVersionInfo : IComparable<ProductVersionInfo>
    {
        /// <summary>
        /// Initializes a new instance of the ProductVersionInfo class: version 0.0.0.0.
        /// </summary>
        public ProductVersionInfo()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ProductVersionInfo class.
        /// </summary>
        public ProductVersionInfo(int majorNumber, int minorNumber, int revisionNumber, int buildNumber, string productName, string releaseName, ReleaseType releaseType, int releaseNumber)
        {
            MajorNumber = majorNumber;
            MinorNumber = minorNumber;
            RevisionNumber = revisionNumber;
            BuildNumber = buildNumber;
            ProductName = productName;
            ReleaseName = releaseName;
            ReleaseType = releaseType;
            ReleaseNumber = releaseNumber;
        }

        /// <summary>Gets or sets the product name.</summary>
        public string ProductName { get; set; }

        /// <summary>Gets or sets the release name.</summary>
        public string ReleaseName { get; set; }

        /// <summary>Gets or sets the release type.</summary>
        public ReleaseType ReleaseType { get; set; }

        /// <summary>Gets or sets the number of the pre-release or patch.</summary>
        public int ReleaseNumber { get; set; }

        /// <summary>Gets or sets the major number.</summary>
        public int MajorNumber { get; set; }

        /// <summary>Gets or sets the minor number.</summary>
        public int MinorNumber { get; set; }

        /// <summary>Gets or sets the revision number.</summary>
        public int RevisionNumber { get; set; }

        /// <summary>Gets or sets the build number.</summary>
        public int BuildNumber { get; set; }

        /// <summary>
        /// Gets the version as a string that sorts in version order, such as 08.0.000.0003.
        /// </summary>
        public string VersionNameSortString
        {
            get { return string.Format("{0:00}.{1:0}.{2:000}.{3:0000}", MajorNumber, MinorNumber, RevisionNumber, BuildNumber); }
        }

        /// <summary>
        /// Gets the version as a string, such as 8.0.0.3.
        /// </summary>
        public string VersionNameString
        {
            get { return string.Format("{0}.{1}.{2}.{3}", MajorNumber, MinorNumber, RevisionNumber, BuildNumber); }
        }

        /// <summary>
        /// Compares the version numbers with those of another version.
        /// </summary>
        /// <param name="other">The other version.</param>
        /// <returns>Less than 0 when this version is lower, 0 when equal, more than 0 when higher.</returns>
        public int CompareTo(ProductVersionInfo other)
        {
            // Only the four numbers take part, so versions that differ only in name, release type
            // or release number compare equal. A null other throws, and System.Version throws for
            // a negative number.
            return new Version(MajorNumber, MinorNumber, RevisionNumber, BuildNumber).CompareTo(new Version(other.MajorNumber, other.MinorNumber, other.RevisionNumber, other.BuildNumber));
        }

        /// <summary>
        /// Returns the product, release and version.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1} {2} ({3})", ProductName, ReleaseName, VersionNameString, ReleaseType);
        }
    }
}
