using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SavapiHelper;
using SavapiNET;
using Util;
using Xunit;
using static SavapiHelper.SavapiScanner;

namespace Security.Tests
{
    /// <summary>
    /// The suite's scan orchestration over the engine stand-in, as the program sets it up.
    /// </summary>
    [Collection("Engine")]
    public class ScanTests : IDisposable
    {
        private const string Pattern = "SECURITY-SUITE-HARMLESS-TEST-PATTERN";
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ScanTests()
        {
            Directory.CreateDirectory(folder);
            Savapi.SavapiSdkBinPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MotifLib");
        }

        public void Dispose()
        {
            if (Savapi.IsInitialized)
                Savapi.Uninitialize();
            File.Delete(AlwaysAllowed.FilePath);
        }

        private string NewFile(string name, string text)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static List<AppState> Scan(string folders, Action<SavapiScanner, AppState> onState)
        {
            var scanner = new SavapiScanner(null);
            scanner.InitializeSavapi();
            var states = new List<AppState>();
            var done = new ManualResetEvent(false);
            scanner.SavapiStateChanged += (sender, state) =>
            {
                states.Add(state);
                onState?.Invoke(scanner, state);
                if (state == AppState.Started)
                    done.Set();
            };
            File.WriteAllText(ScanFolderListFile, folders);
            SavapiScanner.ScanType = ScanTypes.Custom;
            RunType = RunTypes.Manual;
            scanner.StartScan();
            Assert.True(done.WaitOne(20000));
            return states;
        }

        [Fact]
        public void AnAbortedScanStopsAndFindsNothing()
        {
            NewFile("infected.txt", Pattern);
            Scan(folder + "\n" + folder, (scanner, state) =>
            {
                if (state == AppState.ScanStarted)
                    scanner.AbortScan();
            });

            Assert.Equal(0, SavapiScanner.HistoryFile.TotalScanned);
            Assert.Empty(SavapiScanner.HistoryFile.IssueFiles);
        }

        [Fact]
        public void ManualScanRecordsFindingsAndCleaningActsAndWritesHistory()
        {
            var quarantined = NewFile("quarantined.txt", Pattern);
            var deleted = NewFile("deleted.txt", Pattern);
            var ignored = NewFile("ignored.txt", Pattern);
            NewFile("clean.txt", "clean");
            NewFile("skipped.dat", Pattern);
            var states = Scan(folder + "|*.txt", null);

            Assert.Equal(new List<AppState> { AppState.ScannerInitialized, AppState.ScanStarted, AppState.ScanFinished, AppState.Started }, states);
            Assert.Equal(4, SavapiScanner.HistoryFile.TotalScanned);
            var issues = SavapiScanner.HistoryFile.IssueFiles.ToDictionary(issue => issue.FileDetails.Name);
            Assert.Equal(new[] { deleted, ignored, quarantined }, issues.Keys.OrderBy(name => name));
            Assert.All(issues.Values, issue => Assert.Equal("Test/Harmless.Pattern", issue.MalwareInfo.Name));

            var historyBefore = Directory.GetFiles(HistoryFolder).Length;
            issues[quarantined].Action = CleanAction.Recommended;
            issues[deleted].Action = CleanAction.Delete;
            issues[ignored].Action = CleanAction.Ignore;
            foreach (var issue in issues.Values)
                CleanFile(issue);

            Assert.Equal(CleanAction.Quarantine, issues[quarantined].CleanResult);
            Assert.Equal(CleanAction.Delete, issues[deleted].CleanResult);
            Assert.Equal(CleanAction.Ignore, issues[ignored].CleanResult);
            Assert.False(File.Exists(quarantined));
            Assert.False(File.Exists(deleted));
            Assert.True(File.Exists(ignored));
            Assert.Equal(historyBefore + 3, Directory.GetFiles(HistoryFolder).Length);

            var saved = new Quarantine();
            Assert.Equal(SavapiScanner.Quarantine.Items.Count, saved.Items.Count);
            saved.Restore(Assert.Single(saved.Items, item => item.OriginalPath == quarantined));
            Assert.Equal(Pattern, File.ReadAllText(quarantined));
        }

        [Fact]
        public void OnAccessQuarantinesAndDeniesAThreatButLetsAnAlwaysAllowedPathThrough()
        {
            Environment.SetEnvironmentVariable("SAVAPI_STUB_ONACCESS_DIR", folder);
            var allowed = Path.Combine(folder, "allowed.txt");
            var threat = Path.Combine(folder, "threat.txt");
            File.WriteAllText(AlwaysAllowed.FilePath, Serializer.SerializeObject(new[] { new AlwaysAllowed { Path = allowed } }));
            var found = new List<FoundIssuesFileStatusData>();
            var reported = new ManualResetEvent(false);
            ApThreatFoundHandler onThreat = data =>
            {
                lock (found)
                    found.Add(data);
                if (data.FileDetails.Name == threat)
                    reported.Set();
            };
            ApThreatFound += onThreat;
            try
            {
                new SavapiScanner(null).InitializeSavapi();
                Assert.True(OaScanner());
                File.WriteAllText(allowed, Pattern);
                File.WriteAllText(threat, Pattern);

                Assert.True(reported.WaitOne(10000));
                StopOaScan();
                Assert.Contains(found, data => data.MalwareInfo.Name == "Test/Harmless.Pattern");
                Assert.DoesNotContain(found, data => data.FileDetails.Name == allowed);
                Assert.Contains(SavapiScanner.Quarantine.Items, item => item.OriginalPath == threat);
                Assert.False(File.Exists(threat));
                Assert.True(File.Exists(allowed));
            }
            finally
            {
                ApThreatFound -= onThreat;
                Environment.SetEnvironmentVariable("SAVAPI_STUB_ONACCESS_DIR", null);
            }
        }

        [Fact]
        public void AFileThatCannotBeDeletedIsLeftToBeDeletedOnReboot()
        {
            var pending = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".PendingFileRenameOperations");
            File.Delete(pending);
            var data = new FoundIssuesFileStatusData { FileDetails = new FileDetails { Name = "/proc/version" } };

            Assert.False(DeleteFile(data));
            Assert.Equal("/proc/version|", File.ReadAllText(pending).Trim());
        }

        [Fact]
        public void LicenceRenewalIsRefusedAndTheLicenceStaysExpired()
        {
            var key = Path.Combine(Savapi.SavapiSdkBinPath, "HBEDV.KEY");
            var requests = new List<string>();
            var server = LicenseServer.Start("http://127.0.0.1:8731/", requests.Add);
            try
            {
                LicenseErrorExpired(true);
            }
            finally
            {
                server.Stop();
            }

            Assert.True(Global.LicenseExpired);
            Assert.Contains(requests, request => request.StartsWith("POST /backoffice") && request.Contains("newlicense=1&labelid=10001"));
            Assert.False(File.Exists(key));
        }

        [Fact]
        public void CompareVersionsIsTrueOnlyForANewerDownload()
        {
            Assert.True(CompareVersions("2,0,1,0", "2.0.0.9"));
            Assert.False(CompareVersions("2.0.1.0", "2.0.1.0"));
            Assert.False(CompareVersions("1.9", "2.0"));
        }
    }
}
