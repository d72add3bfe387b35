// Stand-in for the Windows shell's COM objects (Shell32), which Mono lacks. Only the members that
// SupportUtility calls are here. A link file holds its target as plain text.
using System.IO;

namespace Shell32
{
    public class Shell
    {
        public Folder NameSpace(object vDir)
        {
            return new Folder((string)vDir);
        }
    }

    public class Folder
    {
        private readonly string directory;

        public Folder(string directory)
        {
            this.directory = directory;
        }

        public FolderItems Items()
        {
            return new FolderItems(this.directory);
        }
    }

    public class FolderItems
    {
        private readonly string directory;

        public FolderItems(string directory)
        {
            this.directory = directory;
        }

        /// <summary>
        /// The file of that name in this folder, or null where there is none.
        /// </summary>
        public FolderItem Item(object index)
        {
            string path = Path.Combine(this.directory, (string)index);
            return File.Exists(path) ? new FolderItem(path) : null;
        }
    }

    public class FolderItem
    {
        private readonly string path;

        public FolderItem(string path)
        {
            this.path = path;
        }

        public object GetLink
        {
            get { return new ShellLinkObject(this.path); }
        }
    }

    public class ShellLinkObject
    {
        private readonly string linkFile;

        public ShellLinkObject(string linkFile)
        {
            this.linkFile = linkFile;
            this.Path = File.ReadAllText(linkFile).Trim();
        }

        public string Path { get; set; }

        /// <summary>
        /// Writes the target back into the link file.
        /// </summary>
        public void Save(object vWhere)
        {
            File.WriteAllText(this.linkFile, this.Path);
        }
    }
}
