/*
 * Checks file-backed settings and atomic writes in fresh temporary folders. An unreadable settings
 * file is moved aside and defaults are returned, and a base path override decides where settings
 * are saved. An atomic write replaces the whole file and keeps the old text as a backup.
 */
using System;
using System.IO;
using QuareTor.Rendering;
using Xunit;

public class PrefsTests
{
    static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pocket-prefs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void BrokenSettingsAreSetAsideAndDefaultsUsed()
    {
        var path = Path.Combine(TempDir(), FilePrefs.FileName);
        File.WriteAllText(path, "not json");
        try
        {
            // The overrides are static, so each finally clears them before later tests run.
            FilePrefs.PathOverride = path;
            Assert.Equal(3, FilePrefs.GetInt("prefs.test.int", 3));
            Assert.False(File.Exists(path));
            Assert.Equal("not json", File.ReadAllText(FilePrefs.QuarantinedPath));
        }
        finally { FilePrefs.PathOverride = null; }

        // A base path override is the data folder that holds settings.json.
        var dir = TempDir();
        try
        {
            FilePrefs.BasePathOverride = dir;
            FilePrefs.SetInt("prefs.test.int", 4);
            FilePrefs.Save();
            Assert.Contains("prefs.test.int", File.ReadAllText(Path.Combine(dir, FilePrefs.FileName)));
        }
        finally { FilePrefs.BasePathOverride = null; }
    }

    [Fact]
    public void AtomicFileReplacesWholeAndKeepsBackup()
    {
        var path = Path.Combine(TempDir(), "data.json");
        AtomicFile.WriteText(path, "the first, longer text");
        // The shorter second text must replace the first whole, with no tail left over, and no
        // path.tmp file may be left behind.
        AtomicFile.WriteText(path, "second", path + ".bak");
        Assert.Equal("second", File.ReadAllText(path));
        Assert.Equal("the first, longer text", File.ReadAllText(path + ".bak"));
        Assert.False(File.Exists(path + ".tmp"));
    }
}
