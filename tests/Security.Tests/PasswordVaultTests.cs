using System.IO;
using System.Linq;
using Alvolia.Manager;
using Util.CryptoTools;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The password vault in its one file under the local application data folder.
    /// </summary>
    [Collection("Vault")]
    public class PasswordVaultTests : System.IDisposable
    {
        private readonly DatabaseDriver vault = new DatabaseDriver(new[] { "General", "Web" }, "Deleted", "Deleted items");

        public PasswordVaultTests()
        {
            File.Delete(DatabaseDriver.DatabaseFile);
            File.Delete(DatabaseDriver.BackupDatabaseFile);
        }

        public void Dispose()
        {
            vault.Close(true, true);
        }

        private string[] Titles()
        {
            vault.BeginRecordRead();
            var titles = new System.Collections.Generic.List<string>();
            while (vault.GetNextRecord())
                titles.Add(vault.CurrentRecord.Title);
            return titles.ToArray();
        }

        [Fact]
        public void KeepsRecordsAndRescueDataAcrossCloseAndReopen()
        {
            const string password = "twenty-char-password";
            Assert.True(vault.Open(password));
            Assert.Equal(new[] { "General", "Web" }, vault.GetCategoryList().Select(c => c.Name));
            var rescue = new[] { "thirty.characters@mail.example", "What was the name of your very first pet", "A twenty-char answer" };
            vault.RescueEmail = rescue[0];
            vault.Question = rescue[1];
            vault.Answer = rescue[2];
            int work = vault.AddCategory("Work", "", 0);
            int mail = vault.AddCategory("Mail", "", work);
            vault.AddRecord(mail, "Webmail", "bob", "bob@example.com", "secret", "https://mail.example", "", "u", "p");
            vault.AddRecord(work, "Old", "bob", "bob@example.com", "old", "https://old.example", "", "u", "p");
            vault.MoveRecordToBin(vault.GetLastRecord().Id);
            Assert.True(vault.IsDeleted(vault.GetLastRecord().CategoryId));
            Assert.Equal(new[] { "Webmail" }, Titles());
            Assert.Equal("Mail", vault.GetCategory(work).Children.Single().Name);
            Assert.Equal(1, vault.GetRecordCount(vault.GetCategory(work), true));
            Assert.Equal(0, vault.GetRecordCount(work));
            Assert.True(vault.Close());

            Assert.True(DatabaseDriver.ReadRescueData(out var stored, out var email, out var question, out var answer, false) > 0);
            Assert.Equal(new Crypto(0).Xor(password), stored);
            Assert.Equal(rescue, new[] { email, question, answer });
            Assert.True(File.Exists(DatabaseDriver.BackupDatabaseFile));
            Assert.True(vault.Open(password));
            Assert.Equal(2, vault.GetTotalRecordCount());
            Assert.Equal(rescue[0], vault.RescueEmail);
        }

        [Fact]
        public void WrongPasswordIsRefusedAndChangedPasswordOpens()
        {
            Assert.True(vault.Open("old"));
            vault.RescueEmail = "me@example.com";
            vault.Question = "Pet?";
            vault.Answer = "Rex";
            vault.AddRecord(1, "Forum", "bob", "bob@example.com", "f", "https://forum.example", "", "u", "p");
            vault.Close();

            Assert.False(vault.Open("wrong"));
            Assert.False(vault.Open(""));
            Assert.True(DatabaseDriver.ReadRescueData(out _, out var email, out _, out _, false) > 0);
            Assert.Equal("me@example.com", email);
            vault.ChangePassword("new", "old");
            Assert.False(vault.Open("old"));
            Assert.True(vault.Open("new"));
            Assert.Equal(new[] { "Forum" }, Titles());
        }

        [Fact]
        public void MissingFileIsRestoredFromTheBackup()
        {
            Assert.True(vault.Open("pw"));
            vault.AddRecord(2, "Shop", "bob", "bob@example.com", "s", "https://shop.example", "", "u", "p");
            vault.Close();
            File.Delete(DatabaseDriver.DatabaseFile);
            Assert.True(vault.Open("pw"));
            Assert.Equal(new[] { "Shop" }, Titles());
        }

        [Fact]
        public void CategoryMovesAndDeletesCarryTheirRecords()
        {
            Assert.True(vault.Open("pw"));
            int work = vault.AddCategory("Work", "", 0);
            int mail = vault.AddCategory("Mail", "", work);
            vault.AddRecord(mail, "Webmail", "bob", "bob@example.com", "s", "https://mail.example", "", "u", "p");
            vault.AddRecord(work, "Intranet", "bob", "bob@example.com", "s", "https://intranet.example", "", "u", "p");
            vault.MoveCategory(mail, 0);
            Assert.Equal(4, vault.GetCategoryCount(0));
            vault.UpdateCategory(mail, "Post", "letters", work);
            Assert.Equal("Post", vault.GetCategory(work).Children.Single().Name);
            vault.UpdateCategory(mail, "Post", "letters", 0);
            Assert.Equal(4, vault.GetCategoryCount(0));
            vault.MoveCategory(mail, work);
            vault.UpdateRecord(vault.GetLastRecord().Id, "Title", "Portal");
            vault.MoveRecord(vault.GetLastRecord().Id, mail);
            Assert.Equal(2, vault.GetRecordCount(mail));

            vault.MoveCategoryToBin(work);
            Assert.True(vault.IsDeleted(work));
            vault.DeleteCategory(work);
            Assert.False(vault.HasCategory("Post"));
            Assert.Equal(0, vault.GetTotalRecordCount());
        }
    }
}
