using System;
using System.Diagnostics;
using System.IO;
using Alvolia.Manager;
using Util;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The uninstall guard action, run by the installer host example in its own process, with its
    /// home folder (documents, files vault) and the local application data folder (password vault)
    /// in a folder of the test's own.
    /// </summary>
    [Collection("Vault")]
    public class UninstallGuardTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public UninstallGuardTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(folder, "data")).FullName);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string Uninstall(string language, params string[] args)
        {
            var host = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../examples/InstallerExample/bin/Debug/net48/InstallerExample.exe"));
            var start = new ProcessStartInfo("mono", "\"" + host + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["HOME"] = folder;
            start.EnvironmentVariables["LANG"] = language;
            // The suite's program that the action starts shares the output, so reading it to the end
            // also waits for that program.
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void FilesVaultLetsAnEmptyVaultThroughAndOtherwiseNoticesAndDecrypts()
        {
            var output = Uninstall("C", "FilesManager");
            Assert.EndsWith("result: Success\n", output);
            Assert.DoesNotContain("notice:", output);

            var file = Path.Combine(folder, "letter.txt");
            File.WriteAllText(file, "dear");
            output = Uninstall("C", "FilesManager", file);
            Assert.Contains("files vault: 1 items", output);
            Assert.Contains("notice: (You still have secured documents in the Vault)", output);
            Assert.Contains("Process args: decrypt", output);
            Assert.Contains("result: UserExit\n", output);
            Assert.Equal("dear", File.ReadAllText(file));
        }

        [Fact]
        public void PasswordVaultNoticesInTheUsersLanguageExportsAndKeepsTheRescueData()
        {
            var vault = new DatabaseDriver(new[] { "All" }, string.Empty, string.Empty);
            Assert.True(vault.Open(new WindowsLogonUser().SharedSecret));
            vault.RescueEmail = "me@example.com";
            vault.Question = "Pet?";
            vault.Answer = "Rex";
            vault.AddRecord(1, "Forum", "bob", "bob@example.com", "secret", "https://forum.example", "", "u", "p");
            Assert.True(vault.Close());

            var output = Uninstall("fr_FR.UTF-8", "PasswordManager");
            Assert.Contains("notice: Voir Coffre", output);
            Assert.Contains("PasswordManager count: 1", output);
            Assert.Contains("result: UserExit\n", output);
            var export = Path.Combine(folder, "Security", "Passwords.csv");
            Assert.StartsWith("Forum,bob,secret,bob@example.com,", File.ReadAllText(export));
            DatabaseDriver.ReadRescueData(out _, out var email, out _, out _, false);
            Assert.Equal("me@example.com", email);
        }
    }
}
