/*
 * Gives every test a freshly seeded SQLite database in one temporary folder per test run, rebuilt
 * by this constructor, which xUnit calls before each test.
 */
using Servicios;
using System;
using System.Data.SQLite;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Each test class starts on a new, freshly created and seeded database.</summary>
    public abstract class TestDb
    {
        /// <summary>
        /// Static, so all tests share this folder and its tests.db, which is why parallel runs are
        /// disabled.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "club-tests-" + Guid.NewGuid().ToString("N"));

        protected TestDb()
        {
            Directory.CreateDirectory(Folder);
            AppDomain.CurrentDomain.SetData("DataDirectory", Folder);
            SQLiteConnection.ClearAllPools();
            File.Delete(Path.Combine(Folder, "tests.db"));
            using (var db = new ApplicationDbContext())
                db.Database.Initialize(true);
        }
    }
}
