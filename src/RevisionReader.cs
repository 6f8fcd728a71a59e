/*
 * Reads the client revision number from the newest ArcheAge*.log in the first existing candidate
 * folder. It searches the first 40 lines of that log for "Revision:" and digits. A missing folder,
 * no log, no match or an IOException moves on to the next folder, and null means none matched.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Companion;

public static class RevisionReader
{
    private static readonly Regex RevPattern = new(@"Revision:\s*(\d+)");

    public static int? ReadRevision()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Distinct drops a path listed twice, such as when MyDocuments already resolves to the
        // user profile's Documents folder.
        foreach (var logDir in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ArcheAge"),
            Path.Combine(userProfile, "OneDrive", "Documents", "ArcheAge"),
            Path.Combine(userProfile, "Documents", "ArcheAge"),
        }.Distinct())
        {
            if (!Directory.Exists(logDir))
                continue;
            var file = new DirectoryInfo(logDir)
                .GetFiles("ArcheAge*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (file == null)
                continue;

            try
            {
                // FileShare.ReadWrite lets the file open while another process still holds it for
                // writing.
                using var fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs);
                // Scan the top of the log only.
                for (int i = 0; i < 40 && !sr.EndOfStream; i++)
                {
                    var line = sr.ReadLine() ?? "";
                    var m = RevPattern.Match(line);
                    if (m.Success)
                        return int.Parse(m.Groups[1].Value);
                }
            }
            catch (IOException) { }
        }
        return null;
    }
}
