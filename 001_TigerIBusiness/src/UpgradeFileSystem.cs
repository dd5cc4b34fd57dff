/*
 * Tree of files and folders under the upgrade root, with paths stored relative to that root. The
 * DirectoryInfo constructor fills ChildNodes by calling GetAllFiles, which builds a node for each
 * subdirectory and then for each file, so the whole subtree is read at construction. File nodes
 * keep the empty ChildNodes list, and directory nodes have Length 0.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Tiger.IBusiness
{
    public class UpgradeFileSystem
    {
        public UpgradeFileSystem() { }
        public UpgradeFileSystem(FileInfo fi)
        {
            this.Name = fi.Name;
            // Replace strips every occurrence of the root, which ends in a separator. For example,
            // root D:\app\Upgrade\ and file D:\app\Upgrade\v2\a.dll give FullName v2\a.dll and
            // Path v2.
            this.FullName = fi.FullName.Replace(UpgradeRootPath, "");
            this.Path = fi.DirectoryName.Replace(UpgradeRootPath, "");
            this.Extension = fi.Extension;
            this.IsDirectory = false;
            this.LastWriteTime = fi.LastWriteTime;
            this.Length = fi.Length;
        }
        public UpgradeFileSystem(DirectoryInfo di)
        {
            this.Name = di.Name;
            this.FullName = di.FullName.Replace(UpgradeRootPath, "");
            this.Path = di.FullName.Replace(UpgradeRootPath, "");
            this.Extension = di.Extension;
            this.IsDirectory = true;
            this.LastWriteTime = di.LastWriteTime;
            this.Length = 0;
            this.ChildNodes = GetAllFiles(di);
        }
        public static string UpgradeRootPath => ApiConfig.UpgradePath;
        public string Name { get; set; }
        public string Path { get; set; }
        public string FullName { get; set; }
        public long Length { get; set; }
        public string Extension { get; set; }
        public DateTime LastWriteTime { get; set; }
        public bool IsDirectory { get; set; }
        public List<UpgradeFileSystem> ChildNodes { get; set; } = new();
        private List<UpgradeFileSystem> GetAllFiles(DirectoryInfo di)
        {
            var list = new List<UpgradeFileSystem>();
            // Subdirectories are listed before files, each group in the order GetDirectories and
            // GetFiles return them.
            foreach (var item in di.GetDirectories())
            {
                list.Add(new UpgradeFileSystem(new DirectoryInfo(item.FullName)));
            }
            foreach (var item in di.GetFiles())
            {
                list.Add(new UpgradeFileSystem(new FileInfo(item.FullName)));
            }
            return list;
        }
    }
}
