/*
 * Runs the file actions against scratch folders: DeleteDirectory with its recursive and
 * onlyIfEmpty flags, CopyVmsSetupFile, and DeleteDesktopShortcut. WriteProductFile emits a small
 * assembly whose version resource carries a product name and informational version, which the copy
 * action is expected to match. FileNames returns an ordinal-sorted listing, so results compare
 * exactly with the expected arrays.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace CustomActions.Common.Tests
{
    public class FileTests : HostTest
    {
        [Fact]
        public void DeleteDirectory_FollowsRecursiveAndOnlyIfEmpty()
        {
            string folder = Path.Combine(Scratch, "folder");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "file"), "");

            // The folder holds sub/file and is not empty, so onlyIfEmpty must keep it.
            CommonActions.DeleteDirectory(new Session(Log, $"path={folder};recursive=True;onlyIfEmpty=True"));
            Assert.True(Directory.Exists(folder));
            // A non-recursive delete of a non-empty folder must fail with the IOException logged,
            // not thrown.
            CommonActions.DeleteDirectory(new Session(Log, $"path={folder};recursive=False;onlyIfEmpty=False"));
            Assert.True(Directory.Exists(folder));
            Assert.Contains("IOException", Log.ToString());
            CommonActions.DeleteDirectory(new Session(Log, $"path={folder};recursive=True;onlyIfEmpty=False"));
            Assert.False(Directory.Exists(folder));
            // Without a path the action is expected only to log that the parameter is empty.
            CommonActions.DeleteDirectory(new Session(Log, "recursive=True"));
            Assert.Contains("DeleteDirectory - 'path' parameter is empty.", Log.ToString());
        }

        [Fact]
        public void CopyVmsSetupFile_ReplacesOldProductFilesWithTheSetupFile()
        {
            string target = Directory.CreateDirectory(Path.Combine(Scratch, "target")).FullName;
            // The running setup is version 2.0 and sits outside the target, while the target holds
            // a 1.0 product, a 1.0 database export and an unrelated file.
            string setup = WriteProductFile(Directory.CreateDirectory(Path.Combine(Scratch, "setup")).FullName, "new-setup.exe", "2.0");
            WriteProductFile(target, "old-setup.exe", "1.0");
            File.WriteAllText(Path.Combine(target, "msi-database-1.0.xml"), "");
            File.WriteAllText(Path.Combine(target, "notes.txt"), "");
            var session = new Session(Log, "path=" + target);
            session["AI_SETUPEXEPATH"] = setup;

            CommonActions.CopyVmsSetupFile(session);

            // The new setup must be copied in, and the old executable and old-version database
            // removed. The unrelated file must be left alone.
            Assert.Equal(new[] { "new-setup.exe", "notes.txt" }, FileNames(target));
        }

        [Fact]
        public void CopyVmsSetupFile_KeepsTheRunningSetupAndItsDatabase()
        {
            string target = Directory.CreateDirectory(Path.Combine(Scratch, "target")).FullName;
            // Here the running setup already sits in the target, so it must survive. Its 2.0
            // database and the export-done marker must be kept, and only the 1.0 export removed.
            string setup = WriteProductFile(target, "new-setup.exe", "2.0");
            foreach (string name in new[] { "msi-database-1.0.xml", "msi-database-2.0.xml", "msi-database-2.0.xml.export-done" })
            {
                File.WriteAllText(Path.Combine(target, name), "");
            }
            var session = new Session(Log, "path=" + target);
            session["AI_SETUPEXEPATH"] = setup;

            CommonActions.CopyVmsSetupFile(session);

            Assert.Equal(new[] { "msi-database-2.0.xml", "msi-database-2.0.xml.export-done", "new-setup.exe" }, FileNames(target));
        }

        [Fact]
        public void CopyVmsSetupFile_WithoutSetupPath_CopiesNothing()
        {
            string target = Directory.CreateDirectory(Path.Combine(Scratch, "target")).FullName;
            File.WriteAllText(Path.Combine(target, "notes.txt"), "");

            // AI_SETUPEXEPATH is never set, so the indexer reads it as "" and the action must log
            // and touch nothing.
            CommonActions.CopyVmsSetupFile(new Session(Log, "path=" + target));

            Assert.Contains("could not get the current setup file name", Log.ToString());
            Assert.Equal(new[] { "notes.txt" }, FileNames(target));
        }

        [Fact]
        public void DeleteDesktopShortcut_RemovesTheShortcut()
        {
            // Mono takes the desktop folder from XDG_DESKTOP_DIR.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Scratch);
            string shortcut = Path.Combine(Scratch, "Valerus VMS.lnk");
            File.WriteAllText(shortcut, "");

            CommonActions.DeleteDesktopShortcut(new Session(Log, ""));
            // The variable is cleared before the assertion, so a failed check does not leave it
            // set for later tests.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);

            Assert.False(File.Exists(shortcut));
        }

        private static string[] FileNames(string folder)
        {
            // Ordinal ordering compares character codes, so the expected arrays hold regardless of
            // culture.
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Saves an empty assembly whose version resource names the product that
        /// CopyVmsSetupFile matches.
        /// </summary>
        private static string WriteProductFile(string folder, string fileName, string version)
        {
            // The GUID suffix keeps each dynamic assembly name unique in the AppDomain, even when
            // one test writes two files. The file on disk still gets fileName.
            var name = new AssemblyName(Path.GetFileNameWithoutExtension(fileName) + Guid.NewGuid().ToString("N"));
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, folder);
            assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyProductAttribute).GetConstructor(new[] { typeof(string) }), new object[] { "Valerus VMS" }));
            assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyInformationalVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { version }));
            // The version resource is built from the attributes set above, so it must come after
            // them.
            assembly.DefineVersionInfoResource();
            // Naming the module after fileName lets Save write a single-module assembly under that
            // name in folder.
            assembly.DefineDynamicModule(name.Name, fileName);
            assembly.Save(fileName);
            return Path.Combine(folder, fileName);
        }
    }
}
