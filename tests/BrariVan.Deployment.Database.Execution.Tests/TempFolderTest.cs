using System;
using System.IO;

namespace BrariVan.Deployment.Database.Execution.Tests
{
    /// <summary>
    /// A test with a temporary folder of its own, deleted after the test.
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string _root = Directory.CreateTempSubdirectory("brarivan").FullName;

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        protected string WriteFile(string relativeName, string text)
        {
            string fileName = Path.Combine(_root, relativeName);
            // Creates any subfolders named in relativeName, e.g. "a/b.sql" makes _root/a.
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllText(fileName, text);
            return fileName;
        }
    }
}
