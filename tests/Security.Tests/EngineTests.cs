using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SavapiNET;
using Util;
using Xunit;

namespace Security.Tests
{
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection
    {
    }

    /// <summary>
    /// The engine wrapper over the engine stand-in (stubs/native/savapi.c) built beside the tests.
    /// </summary>
    [Collection("Engine")]
    public class EngineTests : IDisposable
    {
        private const string Pattern = "SECURITY-SUITE-HARMLESS-TEST-PATTERN";
        private static readonly string MotifLib = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MotifLib");
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public EngineTests()
        {
            Directory.CreateDirectory(folder);
            Savapi.SavapiSdkBinPath = MotifLib;
        }

        public void Dispose()
        {
            if (Savapi.IsInitialized)
                Savapi.Uninitialize();
        }

        private string NewFile(string name, string text)
        {
            var path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private static Dictionary<string, FileStatusData> Collect(IScanner scanner)
        {
            var answers = new Dictionary<string, FileStatusData>();
            scanner.OnReportFileStatus += (sender, e) => { lock (answers) answers[e.FileName] = e.FileStatusData; };
            return answers;
        }

        [Fact]
        public void InitializeReportsVersionsAndForwardsTheEngineLog()
        {
            var messages = new List<string>();
            Savapi.OnLoggerMessage += (sender, e) => messages.Add(e.LogMessage);
            Savapi.LogLevel = LoggingLevel.Debug;
            Savapi.Initialize(12870, ProtectionCloud.Enabled, OnAccessScan.Enabled);

            Assert.True(Savapi.IsInitialized && Savapi.IsApcInitialized && Savapi.IsOnAccessInitialized);
            Assert.Equal(new Version(8, 20, 21, 22), Savapi.VdfVersion);
            Assert.Contains("VDF version: 8.20.21.22", Savapi.EngineVersion);
            Assert.Equal(5, Savapi.Version.Major);
            Assert.Equal(DateTime.Today.ToString("yyyyMMdd"), Savapi.GetKeyExpiration());
            Assert.Contains(messages, m => m.StartsWith("engine initialized"));

            Savapi.ExtractMalwareNames(folder);
            Assert.Equal(Path.Combine(folder, "malware_names.txt"), Savapi.GetMalwareNamesFile());
            Assert.Contains("Test/Harmless.Pattern", File.ReadAllLines(Savapi.GetMalwareNamesFile()));

            Savapi.Uninitialize();
            Assert.False(Savapi.IsInitialized);
            Assert.Null(Savapi.GetKeyExpiration());
        }

        [Fact]
        public void InitializeFailsWithoutSignatures()
        {
            var error = Assert.Throws<SavapiException>(() => Savapi.Initialize(
                new SavapiGlobalInitProperties { ProductId = 1, VdfsDirectoryPath = folder }, ProtectionCloud.Disabled, OnAccessScan.Disabled, EngineReloadHandling.Automatic));
            Assert.Equal(Status.NotFound, error.Code);
            Assert.False(Savapi.IsInitialized);
        }

        [Fact]
        public void ScanDirectoryReportsEveryCallback()
        {
            Savapi.Initialize(1, ProtectionCloud.Disabled);
            var infected = NewFile(Path.Combine("sub", "bad.txt"), "xx " + Pattern);
            var clean = NewFile("clean.txt", "nothing");
            var skipped = NewFile("skip.txt", Pattern);
            NewFile("other.log", Pattern);
            var archive = NewFile("a.zip", "PK\u0003\u0004" + Pattern);
            using (var scanner = Savapi.CreateScanner())
            {
                var answers = Collect(scanner);
                var seen = new List<string>();
                scanner.Options.ScanProgress = true;
                scanner.OnPreScan += (sender, e) => e.Cancel = e.FileName == skipped;
                scanner.OnArchiveOpen += (sender, e) => { seen.Add("archive " + e.OpenArchiveData.FileDetails.Type); e.Cancel = true; };
                scanner.OnReportProgress += (sender, e) => seen.Add("progress " + e.Progress);
                scanner.OnReportContent += (sender, e) => seen.Add(e.Content);
                scanner.OnReportScanDetails += (sender, e) => seen.Add("details");
                var errors = new List<SavapiNET.ErrorEventArgs>();
                scanner.OnReportError += (sender, e) => errors.Add(e);

                scanner.ScanDirectory(folder, "*.*");
                Assert.Equal(Status.NotFound, scanner.ScanFile(Path.Combine(folder, "missing.txt")));
                scanner.ScanDirectory(Path.Combine(folder, "absent"), "*");

                Assert.Equal(ScanStatus.Malware, answers[infected].ScanAnswer);
                Assert.Equal("Test/Harmless.Pattern", answers[infected].MalwareInfo.Name);
                Assert.Equal("virus", answers[infected].MalwareInfo.Type);
                Assert.Equal(infected, answers[infected].FileDetails.Name);
                Assert.Equal(ScanStatus.Clean, answers[clean].ScanAnswer);
                Assert.False(answers.ContainsKey(skipped));
                Assert.False(answers.ContainsKey(archive));
                Assert.Contains("archive File", seen);
                Assert.Contains("progress 100", seen);
                Assert.Contains("text/plain", seen);
                Assert.Contains("details", seen);
                Assert.Equal(2, errors.Count);
                Assert.Equal(Path.Combine(folder, "missing.txt"), errors[0].ErrorData.FileName);
                Assert.IsType<DirectoryNotFoundException>(errors[1].Exception);
            }
        }

        [Fact]
        public void AbortStopsTheDirectoryScan()
        {
            Savapi.Initialize(1, ProtectionCloud.Disabled);
            for (int i = 0; i < 5; i++)
                NewFile("f" + i + ".txt", "text");
            using (var scanner = Savapi.CreateScanner())
            {
                var answers = Collect(scanner);
                int started = 0;
                scanner.OnPreScan += (sender, e) => { started++; scanner.AbortScan(); };
                scanner.ScanDirectory(folder, "*");
                Assert.Equal(1, started);
                Assert.Empty(answers);
            }
        }

        [Fact]
        public void OptionsReachTheEngineAndFollowTheReadRules()
        {
            Savapi.Initialize(1, ProtectionCloud.Disabled);
            var adware = NewFile("ad.txt", "SECURITY-SUITE-ADWARE-TEST-PATTERN");
            using (var scanner = Savapi.CreateScanner())
            {
                var options = scanner.Options;
                options.ArchiveMaxSize = 7;
                options.HeuristicLevel = HeuristicDetectionLevels.High;
                options.TempDirectory = folder;
                options.Repair = true;
                options.EnableNotify(NotifyCategory.OfficeMacro, true);
                Assert.Equal(7u, options.ArchiveMaxSize);
                Assert.Equal(HeuristicDetectionLevels.High, options.HeuristicLevel);
                Assert.Equal(folder, options.TempDirectory);
                Assert.True(options.Repair);
                Assert.True(options.IsNotifyEnabled(NotifyCategory.OfficeMacro));
                Assert.False(options.IsNotifyEnabled(NotifyCategory.Office));
                Assert.Equal(new Version(8, 20, 21, 22), options.VdfVersion);
                Assert.Equal(2u, options.VdfNumberOfSignatures);
                Assert.Equal(DateTime.Today, options.SavapiExpirationData);
                // longer than the first 32-character buffer: read again with the size the engine asks for
                Assert.Equal("application of dubious origin", options.GetDescription(DetectionCategory.ApplicationOfDubiousOrigin));
                Assert.Equal("potentially unwanted application", options.GetDescription(DetectionCategory.PotentialUnwantedApplication));
                var answers = Collect(scanner);
                options.EnableCategory(DetectionCategory.Adwertisement, false);
                Assert.False(options.IsCategoryEnabled(DetectionCategory.Adwertisement));
                scanner.ScanFile(adware);
                Assert.Equal(ScanStatus.Clean, answers[adware].ScanAnswer);
                options.EnableAllCategories();
                scanner.ScanFile(adware);
                Assert.Equal("Adware/Test.Pattern", answers[adware].MalwareInfo.Name);

                // with the engine gone every read fails: empty text, version 0.0, a flag throws
                Savapi.Uninitialize();
                Assert.Equal(string.Empty, options.ScanMode);
                Assert.Equal(new Version(), options.SavapiVersion);
                Assert.ThrowsAny<Exception>(() => options.ScanArchive);
            }
        }

        [Fact]
        public void ReloadReplaysTheOptionsInBothModes()
        {
            var events = new List<ReloadEvent>();
            Savapi.EngineReloaded = (sender, e) => { lock (events) events.Add(e.ReloadEvent); };
            // the engine folder holds no signatures, so the reload from its copy fails and the
            // scanners are released, the engine reloaded behind the barrier and the scanners rebuilt
            Savapi.Initialize(new SavapiGlobalInitProperties { ProductId = 1, EngineDirectoryPath = folder }, ProtectionCloud.Disabled, OnAccessScan.Disabled, EngineReloadHandling.NoRewiringOnReload);
            using (var scanner = Savapi.CreateScanner())
            {
                scanner.Options.ArchiveMaxSize = 9;
                var before = scanner.GetSavapiInstance();
                Savapi.CreateScanner().Dispose();
                Savapi.ReloadEngine();
                Assert.True(SpinWait.SpinUntil(() => { lock (events) return events.Count == 2; }, 5000));
                Assert.Equal(9u, scanner.Options.ArchiveMaxSize);
                Assert.Equal(new[] { ReloadEvent.ReloadStarted, ReloadEvent.SignalReloadDone }, events.ToArray());
                Assert.NotEqual(before, scanner.GetSavapiInstance());

                Savapi.GlobalInitProperties.EngineDirectoryPath = MotifLib;
                events.Clear();
                Savapi.ReloadEngine();
                Assert.Equal(9u, scanner.Options.ArchiveMaxSize);
                Assert.Equal(new[] { ReloadEvent.ReloadStarted, ReloadEvent.SignalReloadDone }, events.ToArray());
                Assert.Equal(Status.NotFound, Savapi.ReloadEngine(new SavapiGlobalInitProperties { VdfsDirectoryPath = folder }));
            }
            Savapi.Uninitialize();

            Savapi.Initialize(1, ProtectionCloud.Disabled);
            using (var scanner = Savapi.CreateScanner())
            {
                scanner.Options.ArchiveMaxSize = 9;
                var before = scanner.GetSavapiInstance();
                Savapi.RestartEngine();
                Savapi.ReloadEngine();
                Assert.Equal(before, scanner.GetSavapiInstance());
                Assert.Equal(9u, scanner.Options.ArchiveMaxSize);
            }
            Savapi.EngineReloaded = null;
        }

        [Fact]
        public void FailedReloadsSignalTheirEndAndKeepTheScanner()
        {
            var events = new List<ReloadEvent>();
            Savapi.EngineReloaded = (sender, e) => { lock (events) events.Add(e.ReloadEvent); };
            // the engine folder holds no signatures, so the reload from its copy fails
            Savapi.Initialize(new SavapiGlobalInitProperties { ProductId = 1, EngineDirectoryPath = folder }, ProtectionCloud.Disabled, OnAccessScan.Disabled, EngineReloadHandling.Automatic);
            Savapi.ReloadEngine();
            Assert.Equal(new[] { ReloadEvent.ReloadStarted, ReloadEvent.SignalReloadDone }, events.ToArray());
            Savapi.Uninitialize();

            // and the signature folder has lost its file by the time the scanners meet to reload
            var vdf = NewFile(Path.Combine("vdf", "vdf.txt"), File.ReadAllText(Path.Combine(MotifLib, "vdf.txt")));
            events.Clear();
            Savapi.Initialize(new SavapiGlobalInitProperties { ProductId = 1, EngineDirectoryPath = folder, VdfsDirectoryPath = Path.GetDirectoryName(vdf) }, ProtectionCloud.Disabled, OnAccessScan.Disabled, EngineReloadHandling.NoRewiringOnReload);
            using (var scanner = Savapi.CreateScanner())
            {
                var errors = new List<Exception>();
                scanner.OnReportError += (sender, e) => errors.Add(e.Exception);
                scanner.Options.ArchiveMaxSize = 9;
                var before = scanner.GetSavapiInstance();
                File.Delete(vdf);
                Savapi.ReloadEngine();
                Assert.True(SpinWait.SpinUntil(() => { lock (events) return events.Count == 2; }, 5000));
                Assert.Equal(9u, scanner.Options.ArchiveMaxSize);
                Assert.NotEqual(before, scanner.GetSavapiInstance());
                Assert.IsType<BarrierPostPhaseException>(Assert.Single(errors));
            }
            Savapi.EngineReloaded = null;
        }

        [Fact]
        public void OnAccessDeniesAChangedInfectedFile()
        {
            Environment.SetEnvironmentVariable("SAVAPI_STUB_ONACCESS_DIR", folder);
            var states = new List<bool>();
            var denied = new BlockingCollection<string>();
            int created = 0, released = 0;
            Savapi.ApStateChanged += states.Add;
            Savapi.OnAccessScannerInitCallback += (sender, args) =>
            {
                created++;
                var malware = false;
                args.scanner.OnReportFileStatus += (s, e) => malware = e.FileStatusData.ScanAnswer == ScanStatus.Malware;
                args.scanner.OnAccessFileResult += (s, e) =>
                {
                    if (!malware)
                        return;
                    e.OnAccessScanAction = OnAccessScanAction.Deny;
                    denied.Add(e.OnAccessFileResult.Filename);
                };
            };
            Savapi.OnAccessScannerUninitCallback += (sender, args) => released++;
            Savapi.Initialize(1, ProtectionCloud.Disabled, OnAccessScan.Enabled);
            Assert.False(Savapi.OnAccessStartScan());
            Assert.True(Savapi.OnAccessCreateScanners());
            Savapi.onAccess.ExtensionsList = "txt";
            Savapi.onAccess.ExceptedFiles = Path.Combine(folder, "skip") + "*.*;";
            Assert.Equal("txt", Savapi.onAccess.ExtensionsList);

            Assert.True(Savapi.OnAccessStartScan());
            NewFile("skip.txt", Pattern);
            NewFile("bad.log", Pattern);
            NewFile("clean.txt", "text");
            var infected = NewFile("bad.txt", Pattern);
            Assert.True(denied.TryTake(out var file, 5000));
            Assert.Equal(infected, file);
            Assert.False(Savapi.OnAccessStopScan());
            Assert.Empty(denied);

            Savapi.Uninitialize();
            Assert.Equal(16, created);
            Assert.Equal(16, released);
            Assert.Equal(new[] { true, false }, states);
        }

        [Fact]
        public void AgentAndPoolShareTheWorkAndTheStreamReadsTheFile()
        {
            Savapi.Initialize(1, ProtectionCloud.Disabled);
            var files = Enumerable.Range(0, 6).Select(i => NewFile(Path.Combine("d", "f" + i + ".txt"), i == 3 ? Pattern : "text " + i)).ToList();

            var queue = new BlockingCollection<string>();
            var agent = new ScannerAgent(queue, Savapi.CreateScanner());
            var agentAnswers = Collect(agent.Scanner);
            string firstBytes = null;
            ((Scanner)agent.Scanner).OnPreScan += (sender, e) =>
            {
                var buffer = new byte[4];
                e.FileStream.Seek(0, SeekOrigin.Begin);
                e.FileStream.Read(buffer, 4);
                firstBytes = System.Text.Encoding.ASCII.GetString(buffer) + e.FileStream.Size + e.FileStream.Position;
            };
            agent.Start();
            queue.Add(files[0]);
            queue.Add(ScannerAgent.StopTag);
            agent.Dispose();
            Assert.Equal(ScanStatus.Clean, agentAnswers[files[0]].ScanAnswer);
            Assert.Equal("text64", firstBytes);

            using (var pool = new ScannerPool(3))
            {
                var answers = Collect(pool);
                pool.Options.ArchiveMaxSize = 5;
                Assert.Equal(5u, pool.Options.ArchiveMaxSize);
                pool.ScanDirectory(Path.Combine(folder, "d"), "*.txt");
                Assert.Equal(6, answers.Count);
                Assert.Equal("Test/Harmless.Pattern", answers[files[3]].MalwareInfo.Name);
            }
        }
    }
}
