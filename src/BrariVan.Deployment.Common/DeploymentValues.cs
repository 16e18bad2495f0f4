using System.Xml;

namespace BrariVan.Deployment.Common
{
    /// <summary>
    /// The values of a deployment that the application's DataAccess configuration file holds.
    /// </summary>
    public class DeploymentValues
    {
        /// <summary>
        /// Gets or sets the DataAccess XML file that <see cref="UpdateDataAccessConfiguration"/> writes.
        /// </summary>
        public string DataAccessXmlFileName { get; set; }

        /// <summary>
        /// Gets or sets the encrypted password of the system database logins.
        /// </summary>
        public string EncryptedSystemDatabasePassword { get; set; }

        /// <summary>
        /// Gets or sets the environment suffix of the database logins.
        /// </summary>
        public string EnvironmentSuffix { get; set; }

        /// <summary>
        /// Gets or sets the name of the database.
        /// </summary>
        public string DatabaseName { get; set; }

        /// <summary>
        /// Gets or sets the name of the database server.
        /// </summary>
        public string DatabaseServerName { get; set; }

        /// <summary>
        /// Writes the values into every connection of the DataAccess XML file.
        /// </summary>
        public void UpdateDataAccessConfiguration()
        {
            XmlDocument dataAccessXml = new XmlDocument();
            dataAccessXml.XmlResolver = null;
            dataAccessXml.Load(DataAccessXmlFileName);

            foreach (XmlElement connection in dataAccessXml.SelectNodes("//configuration/rampComponent/section[@name='DatabaseConnections']/*"))
            {
                SetAttribute(connection, "server", DatabaseServerName);
                SetAttribute(connection, "database", DatabaseName);
                SetAttribute(connection, "environmentSuffix", EnvironmentSuffix);
                SetAttribute(connection, "password", EncryptedSystemDatabasePassword);
            }

            dataAccessXml.Save(DataAccessXmlFileName);
        }

        private static void SetAttribute(XmlElement connection, string name, string value)
        {
            if (value != null)
            {
                connection.SetAttribute(name, value);
            }
        }
    }
}
