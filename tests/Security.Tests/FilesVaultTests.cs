using System;
using System.IO;
using System.Linq;
using Util.QuarantineFiles;
using Xunit;

namespace Security.Tests
{
    public class FilesVaultTests
    {
        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static QuarantineFiles NewVault(string folder)
        {
            var vaultFolder = Path.Combine(folder, "Files Vault");
            Directory.CreateDirectory(vaultFolder);
            var vault = new QuarantineFiles(vaultFolder, "Documents", "Folder", "File");
            vault.Load(vaultFolder);
            return vault;
        }

        [Fact]
        public void AddedFileIsEncryptedAndRestoresByteForByte()
        {
            var folder = NewFolder();
            var file = Path.Combine(folder, "letter.txt");
            File.WriteAllText(file, "plain secret text");
            var vault = NewVault(folder);

            vault.Add(file, ItemType.File, "File", 0, null, out var skipped);

            var item = Assert.Single(vault.Items);
            Assert.Empty(skipped);
            Assert.False(File.Exists(file));
            Assert.DoesNotContain("plain secret text", File.ReadAllText(item.RealFilePath));
            Assert.Equal(1, vault.Categories.List[0].total);

            var reopened = new QuarantineFiles(vault.WorkingDirectory, "Documents", "Folder", "File");
            Assert.Equal("letter.txt", Assert.Single(reopened.Items).OriginalName);

            File.WriteAllText(file, "taken name");
            reopened.fromUninstall = true;
            reopened.Restore(reopened.Items[0]);
            Assert.Equal("plain secret text", File.ReadAllText(file));
            Assert.Equal("taken name", File.ReadAllText(Path.Combine(folder, "letter (1).txt")));
            Assert.Empty(reopened.Items);
        }

        [Fact]
        public void EditedCopyIsKeptAndZipImportsIntoEmptyVault()
        {
            var folder = NewFolder();
            var file = Path.Combine(folder, "notes.txt");
            File.WriteAllText(file, "first");
            var vault = NewVault(folder);
            vault.Add(file, ItemType.File, "File", 0, null, out _);
            var item = vault.Items[0];

            var opened = vault.OpenFileForEditing(item);
            File.WriteAllText(opened, "edited");
            vault.CloseFileFromEditing(item);
            Assert.False(File.Exists(opened));

            var zip = Path.Combine(folder, "export.zip");
            vault.ExportFilesVaultToZip(zip, null);
            var imported = NewVault(Path.Combine(folder, "second"));
            Assert.Single(imported.ImportFilesVault(zip, null));

            var copy = Assert.Single(imported.Items);
            Assert.Equal("Documents", imported.Categories.List[copy.Category].Name);
            imported.Restore(copy);
            Assert.Equal("edited", File.ReadAllText(file));
        }

        [Fact]
        public void LockedFileInAFolderIsSkippedAndTheOthersAreEncrypted()
        {
            var folder = NewFolder();
            var source = Directory.CreateDirectory(Path.Combine(folder, "letters")).FullName;
            for (var i = 0; i < 3; i++)
                File.WriteAllText(Path.Combine(source, i + ".txt"), "letter " + i);
            var locked = Directory.GetFiles(source)[0];
            var vault = NewVault(folder);

            System.Collections.Generic.List<string> skipped;
            using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
                vault.AddFolder(source, 0, null, out skipped);

            Assert.Equal(locked, skipped.Single());
            Assert.Equal(2, vault.Items.Count(item => item.Option == ItemType.File));
            Assert.Equal(new[] { locked }, Directory.GetFiles(source));
        }

        [Fact]
        public void ExcludedPathStaysOut()
        {
            var folder = NewFolder();
            var file = Path.Combine(folder, "system.dll");
            File.WriteAllText(file, "x");
            var vault = NewVault(folder);
            vault.exclusion.Paths.Add(folder);

            vault.Add(file, ItemType.File, "File", 0, null, out var skipped);

            Assert.Equal(file, skipped.Single());
            Assert.True(File.Exists(file));
            Assert.Empty(vault.Items);
        }
    }
}
