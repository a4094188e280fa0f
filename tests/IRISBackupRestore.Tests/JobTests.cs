/*
 * Runs the Backup and Restore jobs end to end against a TdsServer on a free loopback port. Each
 * test instance gets a temporary root holding a data folder with IRIS_RM and IRIS_Core database
 * files, a site with pics (one nested folder deep) and logos, and an empty backups folder. Through
 * the server, BACKUP and RESTORE copy those files, and each audit procedure call appends a JSON
 * row to the connected database's file. AuditRows reads those rows back to compare them with the
 * jobs' audit messages. Dispose stops the server, then deletes the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SqlServerStandIn;
using Xunit;

namespace IRISBackupRestore.Tests
{
    // Each test runs the jobs as the web site does, against the SQL Server stand-in over a fresh data folder.
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// Audit messages start with a timestamp of year, month, day, hour, minute and second, 19
        /// characters, plus a space. That makes 20 in all, which is why messages are compared with
        /// audit rows after Substring(20).
        /// </summary>
        const string TimeStamp = @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} ";
        readonly string _root = Directory.CreateTempSubdirectory("iris-").FullName;
        readonly TdsServer _server;

        public JobTests()
        {
            Directory.CreateDirectory(Data);
            // IRIS_RM holds a known line so that a restore can be checked by its content.
            // IRIS_Core starts empty, so every line in it is an audit row written during the test.
            File.WriteAllText(Database("IRIS_RM"), "IRIS_RM as backed up\n");
            File.WriteAllText(Database("IRIS_Core"), "");
            Directory.CreateDirectory(Path.Combine(Site, "pics", "nested"));
            Directory.CreateDirectory(Path.Combine(Site, "logos"));
            Directory.CreateDirectory(Backups);
            File.WriteAllText(Path.Combine(Site, "pics", "a.jpg"), "a");
            File.WriteAllText(Path.Combine(Site, "pics", "nested", "b.jpg"), "b");
            File.WriteAllText(Path.Combine(Site, "logos", "c.png"), "c");
            // Port 0 lets the system choose a free port; ConnectionString reads the chosen one
            // from Port after Start.
            _server = new TdsServer(Data, 0);
            _server.Start();
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_root, true);
        }

        string Data => Path.Combine(_root, "data");
        string Site => Path.Combine(_root, "site");
        string Backups => Path.Combine(_root, "backups");
        string Database(string name) => Path.Combine(Data, name + ".mdf");
        /// <summary>
        /// Encrypt=False is needed because the server's prelogin reply refuses encryption; the
        /// server does not check User Id or Password.
        /// </summary>
        string ConnectionString(string database) =>
            string.Format("Server=127.0.0.1,{0};Database={1};User Id=sa;Password=x;Encrypt=False", _server.Port, database);

        static List<string> Messages(Func<string> first, Func<string> next)
        {
            var messages = new List<string>();
            for (string message = first(); message != null; message = next()) messages.Add(message);
            return messages;
        }

        /// <summary>
        /// Keeps only lines that start a JSON object and returns each row's TheDetails text, in
        /// file order.
        /// </summary>
        static List<string> AuditRows(string file) => File.ReadAllLines(file)
            .Where(line => line.StartsWith("{"))
            .Select(line => JsonDocument.Parse(line).RootElement.GetProperty("TheDetails").GetString()).ToList();

        string CreateBackup(string pictureFolders = "pics,logos")
        {
            var backup = new Backup();
            Assert.Equal(0, backup.Create(Site, Backups, pictureFolders, ConnectionString("IRIS_RM"), ConnectionString("IRIS_Core"), "tester"));
            return Assert.Single(Directory.GetDirectories(Backups));
        }

        [Fact]
        public void CreateCopiesThePicturesMapsThemBackAndBacksUpBothDatabases()
        {
            string folder = CreateBackup();

            Assert.Matches(@"IRIS-Backup-\d{8}-\d{6}$", folder);
            Assert.Equal("a", File.ReadAllText(Path.Combine(folder, "Picture-0", "a.jpg")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "Picture-0", "nested", "b.jpg")));
            Assert.Equal("c", File.ReadAllText(Path.Combine(folder, "Picture-1", "c.png")));
            // The map has one line per picture folder, in the order of the pictureFolders
            // argument: the Picture-N folder in the backup, a comma, then the site folder it came
            // from.
            Assert.Equal(new[]
            {
                Path.Combine(folder, "Picture-0") + "," + Path.Combine(Site, "pics"),
                Path.Combine(folder, "Picture-1") + "," + Path.Combine(Site, "logos"),
            }, File.ReadAllLines(Path.Combine(folder, "PictureToOrigFolderMap.txt")));
            Assert.Equal("IRIS_RM as backed up\n", File.ReadAllText(Path.Combine(folder, "IRIS_RM.bak")));
            // IRIS_Core as it was when backed up: the audit rows so far, the later ones only in the database.
            string coreBackup = File.ReadAllText(Path.Combine(folder, "IRIS_Core.bak"));
            // Assert.StartsWith takes the expected start first. The live database file must begin
            // with the backup's text; the rows after it were audited once the copy was made.
            Assert.StartsWith(coreBackup, File.ReadAllText(Database("IRIS_Core")));
            Assert.Equal("Create DB BackUp Request -> IRIS_Core -> Begin", AuditRows(Path.Combine(folder, "IRIS_Core.bak")).Last());
        }

        [Fact]
        public void DeleteRemovesTheBackupFolder()
        {
            // The backup folder has a Picture-0 subfolder, so Delete must remove a folder that is
            // not empty; Parent gives the backup folder itself.
            string folder = Directory.CreateDirectory(Path.Combine(Backups, "IRIS-Backup-20260101-000000", "Picture-0")).Parent.FullName;

            Assert.Equal(0, new Backup().Delete(folder, ConnectionString("IRIS_Core"), "tester"));
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void RestorePutsBackThePicturesAndBothDatabasesThenReplaysItsAuditMessages()
        {
            string folder = CreateBackup();
            // These are changes made after the backup: an edited picture, an added picture and a
            // changed IRIS_RM. The restore is expected to undo each of them.
            File.WriteAllText(Path.Combine(Site, "pics", "a.jpg"), "changed");
            File.WriteAllText(Path.Combine(Site, "pics", "added.jpg"), "added");
            File.WriteAllText(Database("IRIS_RM"), "IRIS_RM changed\n");

            var restore = new Restore();
            Assert.Equal(0, restore.RestoreFromBackUp(folder, ConnectionString("IRIS_RM"), ConnectionString("IRIS_Core"), "tester"));

            Assert.Equal("a", File.ReadAllText(Path.Combine(Site, "pics", "a.jpg")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(Site, "pics", "nested", "b.jpg")));
            Assert.False(File.Exists(Path.Combine(Site, "pics", "added.jpg")));
            Assert.Equal("IRIS_RM as backed up\n", File.ReadAllText(Database("IRIS_RM")));
            // The restored IRIS_Core: the backup's rows, then every message of the restore.
            List<string> backupRows = AuditRows(Path.Combine(folder, "IRIS_Core.bak"));
            List<string> messages = Messages(restore.GetFirstAuditMessage, restore.GetNextAuditMessage);
            Assert.Contains(messages, message => message.EndsWith(" Restore DB IRIS_Core From Backup -> Complete"));
            // The restored IRIS_Core must hold the backup's rows followed by every message of the
            // restore in order. That includes messages audited before the database was
            // overwritten, each stripped of its 20-character timestamp.
            Assert.Equal(backupRows.Concat(messages.Select(message => message.Substring(20))), AuditRows(Database("IRIS_Core")));

            // A backup folder moved since: its map names Picture-N folders that are gone, so it fails and the live pictures stay.
            Directory.Move(folder, folder + "-moved");
            Assert.Equal(-1, new Restore().RestoreFromBackUp(folder + "-moved", ConnectionString("IRIS_RM"), ConnectionString("IRIS_Core"), "tester"));
            Assert.Equal("b", File.ReadAllText(Path.Combine(Site, "pics", "nested", "b.jpg")));
        }

        [Fact]
        public void AuditTrailGivesEachStepInOrderAndWritesARowForEach()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Backups, "old")).FullName;
            var backup = new Backup();
            backup.Delete(folder, ConnectionString("IRIS_Core"), "tester");

            List<string> messages = Messages(backup.GetFirstAuditMessage, backup.GetNextAuditMessage);
            Assert.All(messages, message => Assert.Matches(TimeStamp, message));
            Assert.EndsWith(" Delete BackUp Directory Request -> Begin", messages.First());
            Assert.EndsWith(" Delete BackUp Directory Request -> Complete", messages.Last());
            Assert.Equal(4, messages.Count);
            // IRIS_Core started empty, so its rows must be exactly the messages, in order, without
            // their timestamps.
            Assert.Equal(messages.Select(message => message.Substring(20)), AuditRows(Database("IRIS_Core")));
        }

        /// <summary>
        /// A failed job must return -1 and end its messages with a timestamped ERROR line that
        /// contains the cause.
        /// </summary>
        static void AssertFailed(int result, List<string> messages, string cause)
        {
            Assert.Equal(-1, result);
            Assert.Matches(TimeStamp + "ERROR -> ", messages.Last());
            Assert.Contains(cause, messages.Last());
        }

        [Fact]
        public void EachJobReturnsMinusOneAndAuditsTheCauseOfAFailure()
        {
            var create = new Backup();
            // The second picture folder does not exist under the site, so Create must fail with a
            // message naming its full path.
            int created = create.Create(Site, Backups, "pics,missing", ConnectionString("IRIS_RM"), ConnectionString("IRIS_Core"), "tester");
            AssertFailed(created, Messages(create.GetFirstAuditMessage, create.GetNextAuditMessage),
                "The Picture Folder At: " + Path.Combine(Site, "missing") + " cannot be found.");

            var delete = new Backup();
            int deleted = delete.Delete(Path.Combine(Backups, "missing"), ConnectionString("IRIS_Core"), "tester");
            AssertFailed(deleted, Messages(delete.GetFirstAuditMessage, delete.GetNextAuditMessage),
                "The Directory: " + Path.Combine(Backups, "missing") + " does not exist.");

            var restore = new Restore();
            // The backups folder itself is no backup: it has no PictureToOrigFolderMap.txt, and
            // the failure message must name that path.
            int restored = restore.RestoreFromBackUp(Backups, ConnectionString("IRIS_RM"), ConnectionString("IRIS_Core"), "tester");
            AssertFailed(restored, Messages(restore.GetFirstAuditMessage, restore.GetNextAuditMessage),
                Path.Combine(Backups, "PictureToOrigFolderMap.txt"));
        }
    }
}
