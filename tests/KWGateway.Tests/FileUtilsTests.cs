/*
 * Tests FileUtils' shortcut and process helpers in a fresh temporary folder for each test, which
 * Dispose deletes with everything in it. NewFile writes each file's own name into it. Shortcuts go
 * to a shortcuts subfolder and are named after their file plus .lnk.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace KeyWordsGateway.Tests
{
    public class FileUtilsTests : IDisposable
    {
        /// <summary>
        /// The Guid keeps each test's folder apart from other tests and from earlier runs.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "KWGateway.Tests." + Guid.NewGuid());
        private readonly string mShortcuts;

        public FileUtilsTests()
        {
            mShortcuts = Path.Combine(mFolder, "shortcuts");
            Directory.CreateDirectory(mFolder);
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        private string NewFile(string name)
        {
            string path = Path.Combine(mFolder, name);
            File.WriteAllText(path, name);
            return path;
        }

        [Fact]
        public void ShortcutsToTextFiles_ResolveToTheirTargets()
        {
            string[] files = { NewFile("a.txt"), NewFile("b.TXT"), NewFile("c.doc") };

            // The call answers the files it did not link: only c.doc, since the .txt match ignores
            // case.
            Assert.Equal(new[] { files[2] }, FileUtils.CreateShortcutsInFolder(mShortcuts, files));
            Assert.Equal(files[0], FileUtils.ResolveFilePath(Path.Combine(mShortcuts, "a.txt.lnk")));
            Assert.Equal(files[1], FileUtils.ResolveFilePath(Path.Combine(mShortcuts, "b.TXT.lnk")));

            // Run again with the shortcuts already there, every file is expected back as not
            // linked.
            Assert.Equal(files, FileUtils.CreateShortcutsInFolder(mShortcuts, files));
        }

        [Fact]
        public void ResolveFilePath_GivesAPlainFile_AndEmptyForAMissingTarget()
        {
            string plain = NewFile("plain.txt");
            string gone = NewFile("gone.txt");
            FileUtils.CreateShortcutsInFolder(mShortcuts, new[] { plain, gone });
            string upperCase = Path.Combine(mFolder, "PLAIN.TXT.LNK");
            // Renamed to upper case and moved out of the shortcut folder, it must still be taken
            // as a shortcut.
            File.Move(Path.Combine(mShortcuts, "plain.txt.lnk"), upperCase);
            File.Delete(gone);

            Assert.Equal(plain, FileUtils.ResolveFilePath(plain));
            Assert.Equal(plain, FileUtils.ResolveFilePath(upperCase));
            // A shortcut whose target was deleted resolves to an empty string, as does the missing
            // plain file below.
            Assert.Equal("", FileUtils.ResolveFilePath(Path.Combine(mShortcuts, "gone.txt.lnk")));
            Assert.Equal("", FileUtils.ResolveFilePath(gone));
        }

        [Fact]
        public void DeleteShortcutOrRecycleFile_RemovesAShortcutAndAFile()
        {
            string file = NewFile("a.txt");
            FileUtils.CreateShortcutsInFolder(mShortcuts, new[] { file });
            string shortcut = Path.Combine(mShortcuts, "a.txt.lnk");

            FileUtils.DeleteShortcutOrRecycleFile(shortcut);
            FileUtils.DeleteShortcutOrRecycleFile(file);

            Assert.False(File.Exists(shortcut));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void IsProcessRunning_KnowsARunningProcessByName()
        {
            // Upper-casing the current process's name checks that the lookup ignores case.
            Assert.True(FileUtils.IsProcessRunning(Process.GetCurrentProcess().ProcessName.ToUpperInvariant()));
            Assert.False(FileUtils.IsProcessRunning("no-such-process-" + Guid.NewGuid()));
        }
    }
}
