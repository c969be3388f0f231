// Stand-in for the Windows Script Host COM library off Windows: CreateShortcut gives a shortcut
// whose Save writes its fields to a plain text file at the shortcut's path.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string IconLocation { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new Shortcut(PathLink);
        }

        private class Shortcut : IWshShortcut
        {
            private readonly string path;

            public Shortcut(string path)
            {
                this.path = path;
            }

            public string Description { get; set; }
            public string IconLocation { get; set; }
            public string TargetPath { get; set; }

            public void Save()
            {
                File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "IconLocation=" + IconLocation, "Description=" + Description });
            }
        }
    }
}
