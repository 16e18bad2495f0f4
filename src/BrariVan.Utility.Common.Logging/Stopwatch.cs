namespace BrariVan.Utility.Common.Logging
{
    /// <summary>
    /// Measures the time of a traced operation; returned by <see cref="Log.TraceIn"/>.
    /// </summary>
    public class Stopwatch : System.Diagnostics.Stopwatch
    {
    }
}
