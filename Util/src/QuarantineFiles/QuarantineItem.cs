using System;
using System.Collections.Generic;
using System.IO;
using Util.CryptoTools;

namespace Util.QuarantineFiles
{
    public enum ItemType
    {
        File,
        Folder
    }

    public class QuarantineItem
    {
        public string OriginalName { get; set; }
        public string OriginalPath { get; set; }
        public long OriginalSize { get; set; }
        public string QuarantinePath { get; set; }
        public string RealFilePath { get; set; }
        public string Type { get; set; }
        public long DateAdded { get; set; }
        public string Md5 { get; set; }
        public int Category { get; set; }
        public ItemType Option { get; set; }
        public string RootDirectory { get; set; }
        public bool Visible { get; set; }

        public byte[] Serialize()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                foreach (var text in new[] { OriginalName, OriginalPath, QuarantinePath, RealFilePath, Type, Md5, RootDirectory })
                {
                    writer.Write(text ?? string.Empty);
                }
                writer.Write(OriginalSize);
                writer.Write(DateAdded);
                writer.Write(Category);
                writer.Write((int)Option);
                writer.Write(Visible);
                return stream.ToArray();
            }
        }

        public static QuarantineItem Deserialize(byte[] bytes)
        {
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                return new QuarantineItem
                {
                    OriginalName = reader.ReadString(),
                    OriginalPath = reader.ReadString(),
                    QuarantinePath = reader.ReadString(),
                    RealFilePath = reader.ReadString(),
                    Type = reader.ReadString(),
                    Md5 = reader.ReadString(),
                    RootDirectory = reader.ReadString(),
                    OriginalSize = reader.ReadInt64(),
                    DateAdded = reader.ReadInt64(),
                    Category = reader.ReadInt32(),
                    Option = (ItemType)reader.ReadInt32(),
                    Visible = reader.ReadBoolean()
                };
            }
        }
    }

    public class QuarantineCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int total;
    }

    /// <summary>
    /// The vault's categories, kept in categories.bin in the vault's metadata folder beside
    /// items.bin (the vault's top folder is cleaned up and used for extracting): one line a
    /// category, the encrypted name and the id split by ';'. A new vault starts with the default
    /// category.
    /// </summary>
    public class QuarantineCategories
    {
        public const string FileName = "categories.bin";

        public List<QuarantineCategory> List { get; } = new List<QuarantineCategory>();

        public QuarantineCategories(string folder, string defaultCategory)
        {
            var path = Path.Combine(folder, "metadata", FileName);
            if (File.Exists(path))
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    var parts = line.Split(';');
                    List.Add(new QuarantineCategory { Name = Crypto.DecryptStringAes(parts[0]), Id = Convert.ToInt32(parts[1]) });
                }
                return;
            }

            List.Add(new QuarantineCategory { Id = 0, Name = defaultCategory ?? string.Empty });
            if (Directory.Exists(folder))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, List.ConvertAll(c => Crypto.EncryptStringAes(c.Name) + ";" + c.Id));
            }
        }

        public QuarantineCategory GetLast()
        {
            return List[List.Count - 1];
        }

        public bool HasCategory(string name)
        {
            return List.Exists(c => c.Name == name);
        }
    }

    /// <summary>
    /// Paths that never go into the vault: the system folders and whatever is under them.
    /// </summary>
    public class QuarantineExclusion
    {
        public List<string> Paths { get; } = new List<string>();

        public QuarantineExclusion()
        {
            foreach (var folder in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                var path = Environment.GetFolderPath(folder);
                if (!string.IsNullOrEmpty(path)) Paths.Add(path);
            }
        }

        public bool IsExcluded(string path)
        {
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            return Paths.Exists(p =>
            {
                var excluded = Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(full, excluded, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(excluded + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            });
        }
    }

    public static class QuarantineProcess
    {
        /// <summary>
        /// True while another handle keeps the file from being opened alone.
        /// </summary>
        public static bool IsFileInUse(string path)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }
    }
}
