/*
 * Tests the publisher service's file and config operations by calling its contract methods
 * directly and checking both the answers and the files on disk. All tests share one
 * ServiceFixture, which provides the service, the site path and the configurator root. The helpers
 * resolve paths under that root, build UTF-8 upload entries, send a batch to UploadFiles and
 * flatten GetAvailableFiles into "SubPath/Name" strings. Refusals surface as FaultException, and
 * several tests check that the valid part of a request still takes effect despite the fault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Text;

using Renlerio.Services.Publisher.Contracts;
using Xunit;

namespace Renlerio.Services.Publisher.Tests
{
    /// <summary>
    /// Every class in the "Service" collection shares the fixture, and xUnit does not run them in
    /// parallel with one another, so the service and its folders see one test at a time.
    /// </summary>
    [Collection("Service")]
    public sealed class FilesTests
    {
        private readonly ServiceFixture _fixture;

        public FilesTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Upload, delete and config operations land under ConfiguratorRoot, so tests use this to
        /// check the disk, e.g. an upload of "Custom/site.css" is read back from
        /// configurator("Custom/site.css").
        /// </summary>
        private string configurator(string path) => Path.Combine(_fixture.ConfiguratorRoot, path);

        private static NewFileInfo file(string name, string contents) => new NewFileInfo { File = name, Contents = Encoding.UTF8.GetBytes(contents) };

        private void upload(params NewFileInfo[] files) => _fixture.Service.UploadFiles(new UploadFilesParameters { FileInfos = files });

        /// <summary>
        /// Joining with "/" makes each listed file compare with the relative name it was uploaded
        /// under, e.g. SubPath "Custom" and Name "listed.js" give "Custom/listed.js".
        /// </summary>
        private string[] available(bool requestingDelete) =>
            _fixture.Service.GetAvailableFiles(new GetAvailableFilesParameters { RequestingDelete = requestingDelete }).Files.Select(f => f.SubPath + "/" + f.Name).ToArray();

        [Fact]
        public void GetLogs_ZipsTheLogFilesAndTheDatabaseLogRows_AndClearLogsEmptiesBoth()
        {
            // Clearing first means the later entry count includes only what this test produces.
            _fixture.Service.ClearLogs(new LogParameters());
            File.WriteAllText(Path.Combine(_fixture.SitePath, "App_Data", "Logs", "dropped.xml"), "<logEntry />");
            // After the clear, this refused delete is the only other step, so it must supply the
            // second zip entry that the "at least two" assertion expects beside dropped.xml.
            Assert.ThrowsAny<FaultException>(() => _fixture.Service.DeleteFiles(new DeleteFilesParameters { Files = new[] { "web.config" } }));

            var results = _fixture.Service.GetLogs(new LogParameters());
            var zip = new MemoryStream();
            // The using disposes the answered stream once it has been copied, and Length must
            // equal the number of bytes copied.
            using (results.Logs) results.Logs.CopyTo(zip);

            Assert.Equal(results.Length, zip.Length);
            var entries = new ZipArchive(zip).Entries.Select(e => e.Name).ToArray();
            Assert.Equal(results.LogFileCount, entries.Length);
            Assert.Contains("dropped.xml", entries);
            Assert.True(entries.Length >= 2);

            _fixture.Service.ClearLogs(new LogParameters());
            var cleared = _fixture.Service.GetLogs(new LogParameters());
            Assert.Equal(0, cleared.LogFileCount);
            // After ClearLogs the stream is empty, so its first ReadByte is already -1.
            using (cleared.Logs) Assert.Equal(-1, cleared.Logs.ReadByte());
        }

        [Fact]
        public void SaveConfig_WritesTheConfigAndCopiesTheCrmFederationSettings_AndGetConfigsReadsItBack_ButNoOtherFile()
        {
            // This federation file exists beforehand with an old user name, so the assertions
            // below prove that SaveConfig overwrote those settings rather than created the file.
            var federation = configurator("experlogix.federation/web.config");
            Directory.CreateDirectory(Path.GetDirectoryName(federation));
            File.WriteAllText(federation, "<configuration><Renlerio><mscrmIntegratorSettings><auth_userName>old</auth_userName></mscrmIntegratorSettings></Renlerio></configuration>");
            var contents = "<configuration><Renlerio><mscrmIntegratorSettings><crmVersion>Crm2016</crmVersion><crmRootUrl>http://crm/</crmRootUrl>" +
                           "<auth_domain>CONTOSO</auth_domain><auth_userName>svc</auth_userName><auth_password>pw</auth_password></mscrmIntegratorSettings></Renlerio></configuration>";

            _fixture.Service.SaveConfig(new SaveConfigParameters { Config = new ConfigInfo { Name = "web.config", Contents = contents } });

            // GetConfigs must give back the saved contents byte for byte.
            Assert.Equal(contents, _fixture.Service.GetConfigs(new GetConfigsParameters()).Configs.Single(c => c.Name == "web.config").Contents);
            var copied = File.ReadAllText(federation);
            Assert.Contains("<auth_userName>svc</auth_userName>", copied);
            Assert.Contains("<auth_domain>CONTOSO</auth_domain>", copied);
            // A name that climbs out of the configurator root is refused, and the check below
            // proves nothing was written one level up.
            Assert.ThrowsAny<FaultException>(() => _fixture.Service.SaveConfig(new SaveConfigParameters { Config = new ConfigInfo { Name = "../escaped.config", Contents = contents } }));
            Assert.False(File.Exists(configurator("escaped.config")));
        }

        [Fact]
        public void GetDirectoryEntry_AnswersTheFilteredTree_NoEntryForAMissingFolder_AndRefusesMissingFiltersAndOutsideFolders()
        {
            // The tree sits one level below the configurator root, yet the request below names
            // only "bin", so the service resolves RootDirectory itself.
            var bin = configurator("renlerio/bin");
            Directory.CreateDirectory(Path.Combine(bin, "sub"));
            foreach (var name in new[] { "a.dll", "b.config", "readme.txt", "sub/c.dll" }) File.WriteAllText(Path.Combine(bin, name), name);
            // The keys are labels and the values are patterns; readme.txt matches neither pattern
            // and must be left out.
            var filters = new Dictionary<string, string> { { "assemblies", "*.dll" }, { "configs", "*.config" } };

            var entry = _fixture.Service.GetDirectoryEntry(new GetDirectoryEntryParameters { RootDirectory = "bin", Filters = filters }).DirectoryEntry;

            Assert.Equal("bin", entry.Name);
            // The subfolder is listed beside the matching files, and its own entries are filtered
            // the same way, so only c.dll appears inside it.
            Assert.Equal(new[] { "a.dll", "b.config", "sub" }, entry.DirectoryEntries.Select(e => e.Name).OrderBy(n => n));
            Assert.Equal("c.dll", entry.DirectoryEntries.Single(e => e.Type == "Folder").DirectoryEntries.Single().Name);
            // Each file's contents is its own name, so a.dll holds the 5 bytes "a.dll".
            Assert.Equal(5, entry.DirectoryEntries.Single(e => e.Name == "a.dll").FileSize);
            // A missing folder gives a null entry rather than a fault, unlike the next two
            // requests, which lack filters or point outside the root.
            Assert.Null(_fixture.Service.GetDirectoryEntry(new GetDirectoryEntryParameters { RootDirectory = "missing", Filters = filters }).DirectoryEntry);
            Assert.ThrowsAny<FaultException>(() => _fixture.Service.GetDirectoryEntry(new GetDirectoryEntryParameters { RootDirectory = "bin" }));
            Assert.ThrowsAny<FaultException>(() => _fixture.Service.GetDirectoryEntry(new GetDirectoryEntryParameters { RootDirectory = "../..", Filters = filters }));
        }

        [Fact]
        public void FileExists_AnswersNameSizeAndTimeOnlyForAnExistingFile()
        {
            var path = configurator("exists.txt");
            File.WriteAllText(path, "12345");

            // Here File is a full path under the configurator root, unlike the relative names that
            // UploadFiles takes.
            var found = _fixture.Service.FileExists(new GetFileExistsParameters { File = path });
            var missing = _fixture.Service.FileExists(new GetFileExistsParameters { File = path + ".missing" });

            Assert.Equal(new object[] { "exists.txt", 5L }, new object[] { found.FileName, found.FileSize });
            Assert.NotNull(found.FileLastModified);
            // A missing file answers an empty name, size 0 and no time, not a fault.
            Assert.Equal(new object[] { "", 0L, null }, new object[] { missing.FileName, missing.FileSize, missing.FileLastModified });
        }

        [Fact]
        public void UploadFile_WritesAFileWithAnAllowedExtensionInAnyCase_AndRefusesOthersAndEmptyFiles()
        {
            var path = configurator("uploaded.js");
            // Extensions holds one semicolon-separated string, and the next upload shows that
            // leading dots and the case of the file name don't matter.
            var js = new UploadFileParameters { FileInfo = new NewFileInfo { File = path, Contents = new byte[] { 1, 2 }, Extensions = new[] { ".css;.js" } } };

            _fixture.Service.UploadFile(js);

            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(path));
            _fixture.Service.UploadFile(new UploadFileParameters { FileInfo = new NewFileInfo { File = configurator("UPPER.JS"), Contents = new byte[] { 3 }, Extensions = new[] { "css;js" } } });
            Assert.True(File.Exists(configurator("UPPER.JS")));
            js.FileInfo.File = configurator("uploaded.exe");
            Assert.Contains("verify parameters", Assert.ThrowsAny<FaultException>(() => _fixture.Service.UploadFile(js)).Message);
            // The name still ends in .exe, so the message must name the empty file even though the
            // extension is also refused.
            js.FileInfo.Contents = new byte[0];
            Assert.Contains("empty file", Assert.ThrowsAny<FaultException>(() => _fixture.Service.UploadFile(js)).Message);
        }

        [Fact]
        public void UploadFiles_WritesTheValidFilesAndRefusesTheRestByName()
        {
            // A leading slash is accepted, creating Custom/Images, while the path climbing out
            // through ".." is refused within the same batch.
            var fault = Assert.ThrowsAny<FaultException>(() => upload(file("/Custom/Images/logo.png", "png"), file("Custom/site.css", "body {}"), file("Custom/../web.config", "<configuration />")));

            // The fault lists only the refused names, and the two valid files are still written.
            Assert.Contains("Files: Custom/../web.config", fault.Message);
            Assert.Equal("png", File.ReadAllText(configurator("Custom/Images/logo.png")));
            Assert.Equal("body {}", File.ReadAllText(configurator("Custom/site.css")));
        }

        [Fact]
        public void GetAvailableFiles_ListsTheCustomFiles_AndTheWorkflowFilesUnlessDeleting()
        {
            // Both files are uploaded, but only the one under Custom stays listed when the caller
            // is asking for deletable files.
            upload(file("Custom/listed.js", "1"), file("Workflow/flow.xml", "<flow />"));

            Assert.Contains("Custom/listed.js", available(false));
            Assert.Contains("Workflow/flow.xml", available(false));
            Assert.Contains("Custom/listed.js", available(true));
            Assert.DoesNotContain("Workflow/flow.xml", available(true));
        }

        [Fact]
        public void DownloadFiles_AnswersTheContentsOfEachFile()
        {
            upload(file("Custom/one.js", "var one;"), file("Workflow/two.xml", "<two />"));

            // A leading slash is accepted here as well.
            var files = _fixture.Service.DownloadFiles(new DownloadFilesParameters { Files = new[] { "Custom/one.js", "/Workflow/two.xml" } }).FileInfos;

            // The answers come back in request order, and each carries the bare file name without
            // its folder.
            Assert.Equal(new[] { "one.js:var one;", "two.xml:<two />" }, files.Select(f => f.File + ":" + Encoding.UTF8.GetString(f.Contents)));
        }

        [Fact]
        public void DeleteFiles_DeletesTheValidExistingFilesAndRefusesTheRestByName()
        {
            upload(file("Custom/gone.js", "1"), file("Workflow/kept.xml", "<kept />"));

            // One request mixes a deletable file, a Workflow file and a file that does not exist.
            var fault = Assert.ThrowsAny<FaultException>(() => _fixture.Service.DeleteFiles(new DeleteFilesParameters { Files = new[] { "Custom/gone.js", "Workflow/kept.xml", "Custom/never.js" } }));

            // The valid deletion happens despite the fault, while the Workflow file is kept and
            // named in the fault together with the missing one.
            Assert.False(File.Exists(configurator("Custom/gone.js")));
            Assert.True(File.Exists(configurator("Workflow/kept.xml")));
            Assert.Contains("kept.xml", fault.Message);
            Assert.Contains("never.js", fault.Message);
        }
    }
}
