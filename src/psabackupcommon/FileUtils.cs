/*
 * Deletes the file at a path if present; a missing file is ignored.
 */
using System.IO;

namespace psabackupcommon
{
    public static class FileUtils
    {
        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
