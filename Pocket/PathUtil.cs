/*
 * Joins a directory and file name with Path.Combine.
 */
using System.IO;

namespace Pocket
{
    internal static class PathUtil
    {
        internal static string Join(string directory, string file) => Path.Combine(directory, file);
    }
}
