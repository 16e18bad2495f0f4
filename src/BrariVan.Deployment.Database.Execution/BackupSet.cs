using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BrariVan.Deployment.Database.Execution
{
    /// <summary>
    /// A backup of a database: the folder that holds the backup file, and the properties of the backup,
    /// kept in that folder beside it.
    /// </summary>
    public class BackupSet
    {
        /// <summary>
        /// The file in the backup set's folder that holds its properties.
        /// </summary>
        public const string PropertiesFileName = "BackupSet.properties";

        /// <summary>
        /// Initializes a new instance of the BackupSet class over a folder, reading the properties it holds.
        /// </summary>
        /// <param name="databaseDirectory">The folder of the backup set.</param>
        public BackupSet(DirectoryInfo databaseDirectory)
        {
            DatabaseDirectory = databaseDirectory;
            Properties = new BackupSetProperties(Path.Combine(databaseDirectory.FullName, PropertiesFileName));
        }

        /// <summary>
        /// Gets the folder of the backup set.
        /// </summary>
        public DirectoryInfo DatabaseDirectory { get; private set; }

        /// <summary>
        /// Gets the properties of the backup set.
        /// </summary>
        public BackupSetProperties Properties { get; private set; }
    }

    /// <summary>
    /// The properties of a backup set, saved to its properties file as each is added.
    /// </summary>
    public class BackupSetProperties
    {
        private const string BackupSetCreatedDateKey = "BackupSetCreatedDate";

        private readonly string _fileName;

        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        /// <summary>
        /// Initializes a new instance of the BackupSetProperties class, reading the file when it exists.
        /// </summary>
        /// <param name="fileName">The properties file.</param>
        public BackupSetProperties(string fileName)
        {
            _fileName = fileName;
            if (File.Exists(fileName))
            {
                foreach (string line in File.ReadAllLines(fileName).Where(l => l.Contains('=')))
                {
                    _properties[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                }
            }
        }

        /// <summary>
        /// Gets the value of a property, or null when the backup set does not have it.
        /// </summary>
        /// <param name="key">The name of the property.</param>
        public string this[string key]
        {
            get
            {
                string value;
                return _properties.TryGetValue(key, out value) ? value : null;
            }
        }

        /// <summary>
        /// Gets the time the backup set was created; a new backup set takes the current time.
        /// </summary>
        public DateTime BackupSetCreatedDate
        {
            get
            {
                if (this[BackupSetCreatedDateKey] == null)
                {
                    Add(BackupSetCreatedDateKey, DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
                }

                return DateTime.Parse(this[BackupSetCreatedDateKey], CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Sets a property and saves the properties.
        /// </summary>
        /// <param name="key">The name of the property.</param>
        /// <param name="value">The value.</param>
        public void Add(string key, string value)
        {
            _properties[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(_fileName));
            File.WriteAllLines(_fileName, _properties.Select(p => p.Key + "=" + p.Value));
        }
    }
}
