using System;
using System.ComponentModel;
using Microsoft.Win32;
using Util;
using Util.RegTools;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The registry tools over the advapi32 stand-in, which shares Mono's registry files.
    /// </summary>
    public class RegistryTests : IDisposable
    {
        private readonly string subKey = @"Software\SecurityTests" + Guid.NewGuid().ToString("N");
        private string Key => @"HKEY_CURRENT_USER\" + subKey;

        public RegistryTests()
        {
            Registry.CurrentUser.CreateSubKey(subKey + @"\Child").Close();
        }

        public void Dispose()
        {
            using (var software = Registry32.OpenSubKey(@"HKEY_CURRENT_USER\Software"))
            {
                if (Array.IndexOf(software.GetSubKeyNames(), subKey.Substring(9).ToLowerInvariant()) >= 0)
                    software.DeleteSubKeyTree(subKey.Substring(9));
            }
        }

        [Fact]
        public void ExportedTreeDeletedAndImportedReadsTheSame()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(subKey, true))
            {
                key.SetValue("Paths", new[] { "one", "two" }, RegistryValueKind.MultiString);
                key.SetValue("Home", @"%HOME%\x", RegistryValueKind.ExpandString);
                key.SetValue("All", -1, RegistryValueKind.DWord);
                key.SetValue("None", new byte[0], RegistryValueKind.Binary);
            }
            Registry32.SetValue(Key, "Text", "a \"quoted\" \\ text", RegistryValueKind.String);
            Registry64.SetValue(Key, "Count", 7, RegistryValueKind.DWord);
            Registry32.SetValue(Key, "Big", 1L << 40, RegistryValueKind.QWord);
            Registry64.SetValue(Key + @"\Child", "Bytes", new byte[] { 0, 255 }, RegistryValueKind.Binary);
            using (var key = Registry.CurrentUser.OpenSubKey(subKey))
                Assert.Equal(7, key.GetValue("Count"));

            string before;
            using (var key = Registry32.OpenSubKey(Key))
                before = key.Export();
            Assert.Contains("\"Text\"=\"a \\\"quoted\\\" \\\\ text\"", before);
            Assert.Contains("\"Count\"=dword:00000007", before);
            Assert.Contains("\"Bytes\"=hex:00,ff", before);
            Assert.Equal("\"List\"=hex(0):", RegHelper.ValueToString("List", null, (RegistryValueKind)8));
            Dispose();
            Assert.Null(Registry32.OpenSubKey(Key));

            RegHelper.ImportKey(before, false);
            using (var key = Registry32.OpenSubKey(Key))
                Assert.Equal(Sorted(before), Sorted(key.Export()));
            using (var key = Registry.CurrentUser.OpenSubKey(subKey))
            {
                Assert.Equal(new[] { "one", "two" }, key.GetValue("Paths"));
                Assert.Equal(@"%HOME%\x", key.GetValue("Home", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
            }

            var classes = "SecurityTests" + Guid.NewGuid().ToString("N");
            RegHelper.ImportKey("[HKEY_CLASSES_ROOT\\" + classes + "]\n\"Open\"=\"x\"\n");
            using (var key = Registry.ClassesRoot.OpenSubKey(classes))
                Assert.Equal("x", key?.GetValue("Open"));
            Registry.ClassesRoot.DeleteSubKeyTree(classes);
        }

        [Fact]
        public void SixtyFourBitViewListsAndReadsTheKey()
        {
            Registry64.SetValue(Key, "Name", "value", RegistryValueKind.String);
            Registry64.SetValue(Key, "Long", 5L, RegistryValueKind.QWord);
            var key = Registry64.CurrentUser.OpenSubKey(subKey);
            try
            {
                Assert.Equal(Key, key.Name);
                Assert.Equal(new[] { "Name", "Long" }, key.GetValueNames());
                Assert.Equal(new[] { "child" }, key.GetSubKeyNames());
                Assert.Equal(5L, key.GetValue("Long"));
                Assert.Equal("value", Registry64.GetValue(Key, "Name"));
            }
            finally
            {
                key.Close();
            }
        }

        [Fact]
        public void MissingKeysValuesAndLongValuesFallBack()
        {
            Assert.Null(Registry64.GetValue(Key + @"\Missing", "Name"));
            Assert.Null(Registry32.GetValue(Key + @"\Missing", "Name"));
            Assert.Equal(2, Assert.Throws<Win32Exception>(() =>
                Registry32.SetValue(Key + @"\Missing", "Name", "x", RegistryValueKind.String)).NativeErrorCode);
            Registry32.SetValue(Key, "Long", new string('x', 600), RegistryValueKind.String);
            using (var key = Registry32.OpenSubKey(Key))
            {
                Assert.Equal("fallback", key.GetValue("Long", "fallback"));
                Assert.Equal("fallback", key.GetValue("None", "fallback"));
                Assert.Equal(2, Assert.Throws<Win32Exception>(() => key.DeleteValue("None")).NativeErrorCode);
                using (var child = Registry32.OpenSubKey(Key + @"\Child"))
                    Assert.Equal(Key + @"\Child", child?.Name);
                Registry.CurrentUser.CreateSubKey(subKey + @"\Child\Grandchild").Close();
                Assert.Throws<Win32Exception>(() => key.DeleteSubKey("Child"));
                key.DeleteSubKeyTree("Child");
            }
            Assert.Null(Registry32.OpenSubKey(Key + @"\Child"));
        }

        private static string[] Sorted(string export)
        {
            var lines = export.Split('\n');
            Array.Sort(lines, StringComparer.Ordinal);
            return lines;
        }
    }
}
