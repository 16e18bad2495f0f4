using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace BrariVan.Deployment.Database.Execution
{
    using BrariVan.Deployment.Common;
    using BrariVan.Deployment.Database.BOM;
    using BrariVan.Utility.Common;
    using BrariVan.Utility.Common.Logging;
    using BrariVan.Framework.ErrorHandling;

    /// <summary>
    /// This class represents a common library of deployment functionality.
    /// </summary>
    public class DeploymentLibrary
    {

        /// <summary>
        /// This flag will tell us what kind of parameter file we want 
        /// </summary>
        [FlagsAttribute]
        public enum ParameterFileType
        {
            /// <summary>
            /// Backup is 0, and the switch in GetParameterFileName matches single values only, so a
            /// combined value such as DatabaseConnectionInfo | ProductVersionInfo (3) reaches its
            /// default and throws.
            /// </summary>
            Backup,
            DatabaseConnectionInfo,
            ProductVersionInfo
        }

        #region constants
        /// <summary>
        /// Matched case-sensitively anywhere in any line, including inside a SQL comment. One hit
        /// drops the whole file unless the target version's sort string equals Current.
        /// </summary>
        private const string PackageIfCurrentMarker = "PACKAGE ONLY IF CURRENT";
        /// <summary>
        /// Used both as the goal part of upgrade script file names and as the sort string that lets
        /// marked files be packaged.
        /// </summary>
        private const string Current = "Current";
        #endregion

        #region properties
        #region private

        private string _rootDirectory;
        private string _upgradeDeploymentScriptsDirectory;
        private string _cleanInstallScriptsDirectory;
        private string _parameterFilesRootDirectory;
        private TargetDBMS _targetDBMS;
        private string _backupFilesDirectory;
        private string _databaseConnectionInfosDirectory;
        private string _productVersionInfosDirectory;
        private string _sourceScriptsDirectory;
        private string _targetVersion;
        #endregion
        #region public

        /// <summary>
        /// Root look-up directory for executing things.
        /// </summary>
        public string RootDirectory
        {
            get
            {
                return _rootDirectory;
            }
            set
            {
                // Every directory setter stores the value with a trailing separator. The file name
                // builders below rely on this because they concatenate without adding one. An
                // empty value stays empty and a null value throws.
                _rootDirectory = FileHelper.FixDirectoryName(value);
            }
        }

        /// <summary>
        /// Upgrade Deployment Scripts Directory
        /// </summary>
        public string UpgradeDeploymentScriptsDirectory
        {
            get
            {
                return _upgradeDeploymentScriptsDirectory;
            }
            set
            {
                _upgradeDeploymentScriptsDirectory = FileHelper.FixDirectoryName(value);
            }
        }

        /// <summary>
        /// Clean install scripts directory
        /// </summary>
        public string CleanInstallScriptsDirectory
        {
            get
            {
                return _cleanInstallScriptsDirectory;
            }
            set
            {
                _cleanInstallScriptsDirectory = FileHelper.FixDirectoryName(value);
            }
        }

        /// <summary>
        /// This property holds the location of the root directory to hold parameter files.
        /// </summary>
        public string ParameterFilesRootDirectory
        {
            get
            {
                return _parameterFilesRootDirectory;
            }
            set
            {
                _parameterFilesRootDirectory = FileHelper.FixDirectoryName(value);
            }
        }

        /// <summary>
        /// What target database management system will we use to convert files into deployment scripts?
        /// </summary>
        public TargetDBMS TargetDBMS
        {
            get
            {
                return _targetDBMS;
            }
            set
            {
                _targetDBMS = value;
            }
        }

        /// <summary>
        /// This property is used to hold the directory for backup parameter files.
        /// </summary>
        public string BackupFilesDirectory
        {
            get
            {
                return _backupFilesDirectory;
            }
            set
            {
                _backupFilesDirectory = FileHelper.FixDirectoryName(value);
            }
        }

        /// <summary>
        /// This property is used to hold the directory for database connection info.
        /// </summary>
        public string DatabaseConnectionInfosDirectory
        {
            get
            {
                return _databaseConnectionInfosDirectory;
            }
            set
            {
                _databaseConnectionInfosDirectory = FileHelper.FixDirectoryName(value);
            }
        }

        /// <summary>
        /// This property is used to hold to the directory for product infos. 
        /// </summary>
        public string ProductVersionInfosDirectory
        {
            get
            {
                    return _productVersionInfosDirectory;
            }
            set
            {
                _productVersionInfosDirectory = FileHelper.FixDirectoryName(value);
            }
        }

        /// <summary>
        /// The location of the source scripts, used for automatic script package building.
        /// </summary>
        public string SourceScriptsDirectory
        {
            get
            {
                return _sourceScriptsDirectory;
            }
            set
            {
                _sourceScriptsDirectory = FileHelper.FixDirectoryName(value);
            }
        }

        /// <summary>
        /// The target version to use in the packaging process
        /// </summary>
        public string TargetVersion
        {
            get
            {
                return _targetVersion;
            }
            set
            {
                _targetVersion = value;
            }
        }
        #endregion
        #endregion

        #region methods
        #region public
        /// <summary>
        /// This method appends the slash to the end of a directory if need be.
        /// </summary>
        /// <param name="dirName">the directory name</param>
        /// <returns>the fixed directory name</returns>
        public string FixDirectoryName( string dirName )
        {
            string returnDirectoryName;
            string driveEndingMarker = Path.DirectorySeparatorChar.ToString();
            // Unlike FileHelper.FixDirectoryName, an empty string throws here, because Substring
            // is then called with a start index of -1.
            string lastcharacterInString = dirName.Substring( dirName.Length - 1 , 1 );

            if (lastcharacterInString == driveEndingMarker)
            {
                returnDirectoryName = dirName;
            }
            else
            {
                returnDirectoryName = dirName + driveEndingMarker;
            }
            return returnDirectoryName;
        }

        /// <summary>
        /// Appends a new directory to the end of an existing directory, takes care of appending the 
        /// slashes if need be.
        /// </summary>
        /// <param name="existingDir">the existing directory name</param>
        /// <param name="directoryNameToAppend">the name of the directory to append</param>
        /// <returns>the resulting directory</returns>
        public string DirectoryAppendDirectory( string existingDir , string directoryNameToAppend )
        {
            // Both parts get a trailing separator, so the result always ends with one. On Windows,
            // C:\a and b give C:\a\b\.
            string returnDirectoryName = string.Format("{0}{1}", FixDirectoryName(existingDir), FixDirectoryName(directoryNameToAppend));
            return returnDirectoryName;
        }

        /// <summary>
        /// Appends a File to the end of an existing directory, takes care of the slashes
        /// </summary>
        /// <param name="existingDir">the existing directory</param>
        /// <param name="filenameToAppend">the filename to append</param>
        /// <returns>the resulting filename</returns>
        public string DirectoryAppendFile( string existingDir , string filenameToAppend )
        {
            // Only the directory is normalized; the file name is appended exactly as passed.
            string returnFileName = string.Format("{0}{1}", FixDirectoryName(existingDir), filenameToAppend);
            return returnFileName;
        }

        #endregion

        public DeploymentLibrary(string upgradeDeploymentScriptsDirectory,
            string rootSourceScriptsDirectory,
            string productVersionInfoDirectory,
            TargetDBMS targetDBMS
            )
        {
            // The upgrade scripts directory doubles as the root. It is set first because the clean
            // install and parameter file directories are derived from it.
            RootDirectory = upgradeDeploymentScriptsDirectory;
            TargetDBMS = targetDBMS;

            Log.Info("Initializing DeploymentLibrary at location:{0} ", RootDirectory);
            // An empty argument leaves SourceScriptsDirectory null, so
            // ConvertSqlFilesToUpgradeScript cannot run. A null argument is not empty and throws
            // in the setter.
            if (rootSourceScriptsDirectory != string.Empty)
            {
                Log.Info("Initializing Source Script Directory at location: {0}", rootSourceScriptsDirectory);
                SourceScriptsDirectory = rootSourceScriptsDirectory;
            }

            UpgradeDeploymentScriptsDirectory = upgradeDeploymentScriptsDirectory;
            CleanInstallScriptsDirectory = FileHelper.DirectoryAppend(RootDirectory, "CleanInstallScripts");
            ParameterFilesRootDirectory = FileHelper.DirectoryAppend(RootDirectory, "ParameterFiles");
            // ParameterFilesRootDirectory must be set before these two lines. With root D:\deploy
            // on Windows, this gives D:\deploy\ParameterFiles\Backup\.
            BackupFilesDirectory = FileHelper.DirectoryAppend(ParameterFilesRootDirectory, "Backup");
            DatabaseConnectionInfosDirectory = FileHelper.DirectoryAppend(ParameterFilesRootDirectory, "DatabaseConnectionInfo");

            //OPTIONAL:
            if (productVersionInfoDirectory != string.Empty)
            {
                // When left unset, GetParameterFileName for ProductVersionInfo formats the null
                // directory as an empty string and looks for the bare file name relative to the
                // working directory.
                ProductVersionInfosDirectory = productVersionInfoDirectory;
            }
        }

        #region convert to scripts
        /// <summary>
        /// This method will traverse the source scripts directory and convert any SQL files into a single deployment script.
        /// </summary>
        /// <param name="fileMaskExpression">The file mask expression</param>
        /// <returns>An upgrade deployment script</returns>
        public UpgradeDeploymentScript ConvertSqlFilesToUpgradeScript(string fileMaskExpression, ProductVersionInfo targetVersion)
        {
            UpgradeDeploymentScript returnVal = new UpgradeDeploymentScript();

            // Only an empty mask is defaulted; a null mask makes GetFiles throw.
            if (fileMaskExpression == string.Empty)
            {
                fileMaskExpression = "*.sql";
            }

            DirectoryInfo sourceScriptsDir = new DirectoryInfo(this.SourceScriptsDirectory);
            // Only the immediate subdirectories are read, each one level deep, so SQL files
            // directly in the source root are never packaged.
            DirectoryInfo[] libDirs = sourceScriptsDir.GetDirectories();
            // Sorting fixes the command order, since the file system guarantees none. The
            // comparison is textual, so 10_x.sql comes before 2_x.sql; zero-padded prefixes keep
            // numeric order.
            Array.Sort(libDirs, (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            foreach (DirectoryInfo libDir in libDirs)
            {
                Stopwatch trace = Log.TraceIn("Processing %s" + libDir.Name);
                FileInfo[] sqlFiles = libDir.GetFiles(fileMaskExpression, SearchOption.TopDirectoryOnly);
                Array.Sort(sqlFiles, (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
                foreach (FileInfo sqlFile in sqlFiles)
                {
                    // Null means the file carried the package-if-current marker, or the DBMS has
                    // no converter. Such files are left out, though the count logged below still
                    // includes them.
                    DeploymentCommand deploymentCommand = this.ConvertFileToDeploymentCommand(sqlFile.FullName, targetVersion);
                    if (deploymentCommand != null)
                    {
                        returnVal.DeploymentCommands.Add(deploymentCommand);
                    }
                }
                Log.TraceOut(trace, "Processed {0} files", sqlFiles.Length);
            }

            return returnVal;
        }

        /// <summary>
        /// This method will traverse the source scripts directory and convert any SQL files into a single deployment script.
        /// </summary>
        /// <returns>An upgrade deployment script</returns>
        public UpgradeDeploymentScript ConvertSqlFilesToUpgradeScript(ProductVersionInfo targetVersion)
        {
            return ConvertSqlFilesToUpgradeScript(string.Empty, targetVersion);
        }
        #endregion

        #region managing upgrade scripts

        /// <summary>
        /// This method will take the current database version and a target version and return a list of scripts
        /// that will bring the database to the target version.
        /// </summary>
        /// <param name="currentDatabaseVersion">The current database version</param>
        /// <param name="targetVersion">The final version to bring the database up to</param>
        /// <param name="dbms">the Target DBMS</param>
        /// <returns>A list of upgrade scripts for execution</returns>
        public List<string> DetermineUpgradeScriptsToRun(string currentDatabaseVersion, string targetVersion, TargetDBMS dbms)
        {
            List<string> returnScripts = new List<string>();
            // For TargetDBMS.MSSQL this reads the MSSQLLibrary folder under the upgrade scripts
            // directory.
            DirectoryInfo dpLibDirInfo = new DirectoryInfo(Path.Combine(UpgradeDeploymentScriptsDirectory, dbms.ToString() + "Library"));
            FileInfo[] files = dpLibDirInfo.GetFiles("*.xml", SearchOption.TopDirectoryOnly);
            // The chain is built in one pass over the sorted names, so a script is found only if
            // its name sorts after the script leading to its initial version. Names of the form
            // initial_to_goal with zero-padded versions sort in version order.
            Array.Sort(files, (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            string currentDatabaseVersionCheck = currentDatabaseVersion;

            Log.Debug("Checking for upgrade scripts to run...");

            foreach (FileInfo file in files)
            {
                Log.Debug(string.Format("   Checking {0}", file.FullName));
                // Every file read before the stop is deserialized, so one unreadable file throws a
                // DeploymentException and ends the search.
                UpgradeDeploymentScript upDepScript = this.ReadUpgradeDeploymentScript(file.FullName);
                // Ordinal, case-sensitive match. From 01.0.000.0000 with
                // 01.0.000.0000_to_02.0.000.0000 and 02.0.000.0000_to_03.0.000.0000, both are
                // picked and the check ends at 03.0.000.0000.
                if (upDepScript.InitialVersion.VersionNameSortString == currentDatabaseVersionCheck)
                {
                    Log.Debug(string.Format("   {0} needs to be run.", file.FullName));
                    returnScripts.Add(file.FullName);
                    currentDatabaseVersionCheck = upDepScript.GoalVersion.VersionNameSortString;
                }

                // Checked after every file, matched or not. If the database is already at the
                // target, the loop stops after the first file and the list is empty. If no chain
                // reaches the target, the partial list is returned without an error.
                if (currentDatabaseVersionCheck.Equals(targetVersion))
                {
                    Log.Debug("   Found script that brings database to current.  Not looking for any more scripts.");
                    break;
                }
            }
            Log.Debug("   Done adding scripts.");
            return returnScripts;
        }
        #endregion

        #region read/write scripts
        /// <summary>
        /// This method will take in a fileName and return a deplomentScript object.
        /// </summary>
        /// <param name="upgradeDeploymentScriptsFileName">The file name to load.</param>
        /// <returns>a deployment script object.</returns>
        public UpgradeDeploymentScript ReadUpgradeDeploymentScript(string upgradeDeploymentScriptsFileName)
        {
            UpgradeDeploymentScript returnVal;

            // Only the empty string is rejected here; a null name goes on to the deserializer.
            if (upgradeDeploymentScriptsFileName == string.Empty)
            {
                Log.Error("EmptyFileName");
                throw new Common.DeploymentException( ErrorCode.InvalidArgument, "EmptyFileName");
            }

            try
            {
                returnVal = SerializationHelper.DeserializeFromXML<UpgradeDeploymentScript>(upgradeDeploymentScriptsFileName);
            }
            catch (Exception e)
            {
                Log.Error(string.Format("Invalid file or file contents for UpgradeDeploymentScript, fileName '{0}'", upgradeDeploymentScriptsFileName));
                // Any exception from deserialization reaches the caller as a DeploymentException.
                throw new Common.DeploymentException(e);
            }

            return returnVal;
        }

        /// <summary>
        /// This method will take the a DatabaseScript object and output it to the 
        /// target xml file name specified
        /// </summary>
        /// <param name="upgradeDeploymentScript">The UpgradeDeploymentScript object we are writing</param>
        /// <param name="outputFileName">The target file name</param>
        public void WriteUpgradeScript(UpgradeDeploymentScript upgradeDeploymentScript, string outputFileName)
        {
            Stopwatch trace = Log.TraceIn("Writing the UpgradeDeploymentScript XML file: {0}", outputFileName);

            try
            {
                // outputFileName needs a directory part. For a bare file name GetDirectoryName
                // returns an empty string, CreateDirectory rejects it, and the error is rethrown
                // as a DeploymentException.
                string targetDirectory = Path.GetDirectoryName(outputFileName);
                if (!Directory.Exists(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }

                SerializationHelper.SerializeXMLToFile(upgradeDeploymentScript, outputFileName);
                Log.TraceOut(trace);
            }
            catch (Exception e)
            {
                Log.Error(e, "Cannot write to outputFileName: '{0}'", outputFileName);
                throw new Common.DeploymentException(e);
            }
        }

        /// <summary>
        /// Write the upgrade Deployment Script, utilizing the default file name.
        /// </summary>
        /// <param name="upgradeDeploymentScript">the upgrade deployment script to write</param>
        public void WriteUpgradeScript(UpgradeDeploymentScript upgradeDeploymentScript)
        {
            string outputFileName = GetUpgradeDeploymentScriptFileName(upgradeDeploymentScript);
            WriteUpgradeScript(upgradeDeploymentScript, outputFileName);
        }

        /// <summary>
        /// This method will take the DeploymentScript object and return
        /// the proper file name based on those initial properties.
        /// </summary>
        /// <param name="upgradeDeploymentScript">The deployment script to use to return the correct file name</param>
        /// <returns>A string filename, based on the product version of a DeploymentScript</returns>
        public string GetUpgradeDeploymentScriptFileName(UpgradeDeploymentScript upgradeDeploymentScript)
        {
            string goalAdjustedString ;
            // The all-zero goal is written as Current. Initial 01.2.003.0004 with goal
            // 01.3.000.0000 gives 01.2.003.0004_to_01.3.000.0000.xml; with goal 00.0.000.0000 it
            // gives 01.2.003.0004_to_Current.xml.
            if (upgradeDeploymentScript.GoalVersion.VersionNameSortString == "00.0.000.0000")
            {
                goalAdjustedString = DeploymentLibrary.Current;
            }
            else
            {
                goalAdjustedString = upgradeDeploymentScript.GoalVersion.VersionNameSortString;
            }

            // The file goes directly into UpgradeDeploymentScriptsDirectory, not into the
            // <DBMS>Library folder that DetermineUpgradeScriptsToRun reads. No separator is added,
            // so the directory must end with one, as its setter ensures.
            string returnFileName = string.Format("{0}{1}_to_{2}.xml", UpgradeDeploymentScriptsDirectory, upgradeDeploymentScript.InitialVersion.VersionNameSortString, goalAdjustedString);
            return returnFileName;
        }

        /// <summary>
        /// Utility method to get the filename of the file based on version alone.
        /// </summary>
        /// <param name="versionString">the version string of the file</param>
        /// <returns>The fully qualified filename of the product version infosDirectory</returns>
        public string GetProductVersionInfoParamaterFileNameFromVersionString(string versionString)
        {
            string filename = string.Format("{0}.xml", versionString);
            // Throws when the file does not exist, so this only resolves existing version files.
            return GetParameterFileName(ParameterFileType.ProductVersionInfo, filename);
        }

        /// <summary>
        /// Utility method to get the filename of a parameter file from a given type.
        /// </summary>
        /// <param name="type">the parameter file type</param>
        /// <param name="filename">the filename</param>
        /// <returns>the fully qualified directory/filename</returns>
        public string GetParameterFileName(ParameterFileType type, string filename)
        {
            string returnFilename;
            switch (type)
            {
                case ParameterFileType.Backup:
                    returnFilename = string.Format("{0}{1}", BackupFilesDirectory, filename);
                    break;
                
                case ParameterFileType.DatabaseConnectionInfo:
                    returnFilename = string.Format("{0}{1}", DatabaseConnectionInfosDirectory, filename);
                    break;
                
                case ParameterFileType.ProductVersionInfo:
                    returnFilename = string.Format("{0}{1}", ProductVersionInfosDirectory, filename);
                    break;
                
                default:
                    Log.Error("Unhandled ParameterFileType of {0}", type);
                    throw new Deployment.Common.DeploymentException( ErrorCode.InvalidArgument );
            }
            
            // A path is returned only for an existing file; otherwise an InvalidArgument
            // DeploymentException is thrown.
            if (!File.Exists(returnFilename))
            {
                Log.Error("Parameter File {0} does not exist.", type);
                throw new Deployment.Common.DeploymentException(ErrorCode.InvalidArgument);
            }
            return returnFilename;
        }
        #endregion

        #region CommonTemplates

        #region utility

        /// <summary>
        /// This method will take the filename and turn it into a deployment command 
        /// based on the SQL contained within the structured template based on the deployment library.
        /// </summary>
        /// <param name="filename">The filename containing the sql.</param>
        /// <returns>the deployment command for the file, or null if the file is not to be packaged.</returns>
        private DeploymentCommand ConvertFileToDeploymentCommand(string filename, ProductVersionInfo targetVersion)
        {
            DeploymentCommand returnVal = null;

            // Read as UTF-8 unless a byte order mark names another encoding.
            using (StreamReader sourceFileReader = new StreamReader(filename, System.Text.Encoding.UTF8))
            {
                // A TargetDBMS value without a case leaves the result null, and the file is
                // skipped without an error.
                switch (this.TargetDBMS)
                {
                    case TargetDBMS.MSSQL:
                        returnVal = ConvertSqlServerFileToDeploymentCommand(sourceFileReader, targetVersion, filename);
                        break;

                    case TargetDBMS.Oracle:
                        // ConvertSqlFilesToUpgradeScript does not catch this, so one Oracle
                        // conversion ends the whole packaging run.
                        throw new NotSupportedException();
                }

                sourceFileReader.Close();
            }

            if (returnVal != null)
            {
                // Set only for packaged files. SqlExecutor logs BeginCommentBody when one of the
                // commands fails.
                returnVal.BeginCommentBody = string.Format("SQL From File: {0}", filename);
                returnVal.EndCommentBody = string.Format("End of File: {0}", filename);
            }

            return returnVal;
        }
        #endregion
        #region MSSQL
        /// <summary>
        /// This method will take the stream reader containing SQL, determine the different
        /// files and turn it into a deployment command.
        /// </summary>
        /// <param name="reader">The streamReader containing SQL</param>
        /// <returns>The deployment command that contains the SQL</returns>
        internal static DeploymentCommand ConvertSqlServerFileToDeploymentCommand(StreamReader reader, ProductVersionInfo targetVersion, string filename)
        {
            DeploymentCommand returnVal = new DeploymentCommand();

            string line = null;
            string trimmedLineToLower;
            StringBuilder commandSqlLine = new StringBuilder();

            while ((line = reader.ReadLine()) != null)
            {
                // Checked on every line before any parsing, so a marker anywhere, even after SQL
                // has been read, drops the whole file. targetVersion is dereferenced only when a
                // marker is found.
                if ((line.Contains(PackageIfCurrentMarker)) && (targetVersion.VersionNameSortString != Current))
                {
                    Log.Debug(string.Format("Not packaging {0}.  File contains the PackageIfCurrentMarker: {1}", filename, PackageIfCurrentMarker));
                    return null;
                }

                trimmedLineToLower = line.Trim().ToLower();
                // Both use name and the commented form --use name set the database. The length
                // checks require at least one character after the keyword before Substring is
                // called.
                if (((trimmedLineToLower.Length >= 7) && (trimmedLineToLower.Substring(0, 6) == "--use "))
                    || ((trimmedLineToLower.Length >= 5) && (trimmedLineToLower.Substring(0, 4) == "use ")))
                {
                    string alternateDbName = string.Empty;

                    if (trimmedLineToLower.Substring(0, 4) == "use ")
                    {
                        // The name comes from the lowercased line, so USE Sales gives sales.
                        alternateDbName = trimmedLineToLower.Substring(4);
                    }
                    else
                    {
                        alternateDbName = trimmedLineToLower.Substring(6);
                    }

                    //Sanity check, should be no spaces, should be greater than 1 characters
                    if (alternateDbName.Contains(" ") == false && alternateDbName.Length > 1 && alternateDbName.Length <= 255)
                    {
                        // A name failing these checks leaves the USE line in place, and it is
                        // packaged as ordinary SQL below. One command is built per file, so the
                        // last accepted USE line applies to every batch of the file.
                        returnVal.ExecuteInAlternateDatabaseName = alternateDbName;
                        // The accepted USE line is replaced by the next line, so it never reaches
                        // the SQL. At end of file the empty string lets the loop finish on the
                        // next read.
                        line = reader.ReadLine() ?? string.Empty;
                        trimmedLineToLower = line.Trim().ToLower();
                        if (trimmedLineToLower == "go" || trimmedLineToLower == "--go")
                        {
                            // A go right after USE is dropped so it does not close a batch.
                            trimmedLineToLower = string.Empty;
                        }
                    }
                }

                // Only a line that is exactly go after trimming, in any case, ends a batch. GO
                // with a count or a trailing comment stays in the SQL. Consecutive go lines add no
                // empty command.
                if (trimmedLineToLower == "go")
                {
                    if (commandSqlLine.Length != 0)
                    {
                        returnVal.SqlCommands.Add(new SqlCommand(commandSqlLine.ToString()));
                    }
                    commandSqlLine = new StringBuilder();
                }
                else if (trimmedLineToLower != string.Empty)
                {
                    // Blank lines are dropped everywhere, including inside string literals. Kept
                    // lines lose trailing but not leading whitespace.
                    commandSqlLine.AppendLine(line.TrimEnd());
                }
            }

            // The last batch needs no closing go, so a, GO, b gives two commands. A file with no
            // SQL still yields a command with no SqlCommands, and that command is packaged.
            if (commandSqlLine.Length != 0)
            {
                returnVal.SqlCommands.Add(new SqlCommand(commandSqlLine.ToString()));
            }

            return returnVal;
        }
        #endregion
        #endregion

        #endregion
    }
}
