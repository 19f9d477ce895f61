// Stand-in for the Windows Script Host object model (IWshRuntimeLibrary), which has no COM here:
// only the members that FileUtils calls. A shortcut is a small text file: its target on the first
// line, its description on the second.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Description { get; set; }
        void Save();
    }

    public class WshShell
    {
        /// <summary>
        /// A shortcut at the path; one that exists there is loaded.
        /// </summary>
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    class WshShortcut : IWshShortcut
    {
        private readonly string mPath;

        public string TargetPath { get; set; }
        public string Description { get; set; }

        public WshShortcut(string path)
        {
            mPath = path;
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            TargetPath = lines.Length > 0 ? lines[0] : "";
            Description = lines.Length > 1 ? lines[1] : "";
        }

        public void Save()
        {
            File.WriteAllLines(mPath, new string[] { TargetPath, Description });
        }
    }
}
