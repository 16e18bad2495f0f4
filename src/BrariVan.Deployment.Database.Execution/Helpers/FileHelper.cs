namespace BrariVan.Deployment.Database.Execution
{
    public static class FileHelper
    {
        /// <summary>
        /// This method appends the slash to the end of a directory if need be.
        /// </summary>
        /// <param name="dirName">the directory name</param>
        /// <returns>the fixed directory name</returns>
        public static string FixDirectoryName(string dirName)
        {
            string returnDirectoryName = dirName;
            // An empty name is returned unchanged and a null name throws. Only
            // Path.DirectorySeparatorChar counts as a trailing separator; on Windows C:\Temp
            // becomes C:\Temp\.
            if (dirName.Length >= 1)
            {
                string driveEndingMarker = System.IO.Path.DirectorySeparatorChar.ToString();
                string lastcharacterInString = dirName.Substring(dirName.Length - 1, 1);

                if (lastcharacterInString != driveEndingMarker)
                {
                    returnDirectoryName = dirName + driveEndingMarker;
                }
            }

            return returnDirectoryName;
        }

        /// <summary>
        /// Appends a new directory to the end of an existing directory, takes care of appending the 
        /// slashes if need be.
        /// </summary>
        /// <param name="existingDir">the existing directory name</param>
        /// <param name="addDir">the name of the directory to append</param>
        /// <returns>the resulting directory</returns>
        public static string DirectoryAppend(string existingDir, string addDir)
        {
            // The result always ends with a separator. An empty existingDir yields addDir alone,
            // which is then a relative path.
            string returnDirectoryName = string.Format("{0}{1}", FixDirectoryName(existingDir), FixDirectoryName(addDir));
            return returnDirectoryName;
        }
    }
}
