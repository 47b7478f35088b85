/*
 * Drives the DBF add-in through the Fixture helpers. Dir and Table build folders and tables in the
 * test directory, and Open loads a table into an AddInWorkbook. Sheet and Cells read the table
 * back, while Index and IndexKeys build and read an index. Where it can, each test checks its
 * result by reopening the file, so the asserted values are what reached the disk rather than what
 * the live sheet shows. Answer is compared with 1 around every call expected to fail or to open
 * read-only. The save mode and the last selections are kept in the current user's registry.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using ProjectDBFAddIn;
using Xunit;

namespace ProjectDBFAddIn.Tests
{
    public class TableJobsTests : Fixture
    {
        [Fact]
        public void ProjectsAreListedFromMasterByTitleElseNameWithExistingPaths()
        {
            // Only alpha and beta are created; the third project's folder never exists, so its row
            // must be dropped.
            string alpha = Dir("alpha"), beta = Dir("beta");
            SCADAProjects projects = new SCADAProjects(Table("master.dbf", MasterFields,
                new[] { "A", "Alpha", alpha }, new[] { "B", "", beta }, new[] { "C", "Gone", Path.Combine(dir, "gone") }));

            projects.RetrieveProjectsList();

            // Alpha is keyed by its title and B by its name because its title is empty. Gone is
            // missing because its path does not exist.
            Assert.Equal(new[] { "Alpha", "B" }, projects.Projects.Keys.OrderBy(k => k));
            Assert.Equal(beta, projects.Projects["B"].path);
        }

        [Fact]
        public void TablesAreListedByFriendlyNameLessExcludedOnes()
        {
            // The mixed-case names check two things: TSDIG.DBF is listed under the friendly name
            // ts_dig.dbf, and HIDDEN.DBF is still excluded though the list spells it HIDDEN.dbf.
            foreach (string name in new[] { "accums.dbf", "TSDIG.DBF", "mine.dbf", "HIDDEN.DBF" })
            {
                Table(name, Fields);
            }
            File.WriteAllText(Path.Combine(dir, "ExcludedProjectTables.xml"), "<tables><table>HIDDEN.dbf</table></tables>");
            SCADATables tables = new SCADATables(dir);
            ExcludeList excluded = new ExcludeList(dir);

            tables.RetrieveTableList();
            // CreateList reads the ExcludedProjectTables.xml written above, and the filter in the
            // assertion applies it to the tables found.
            excluded.CreateList();

            Assert.Equal(new[] { "accums.dbf", "mine.dbf", "ts_dig.dbf" },
                tables.Tables.Where(t => !excluded.IsExcludedTable(t.Value.tableName)).Select(t => t.Key).OrderBy(k => k));
        }

        [Fact]
        public void TableOpensIntoALockedSheet()
        {
            // The Cyrillic note checks that the text survives the round trip, and the second
            // record's empty note reads back as null.
            string path = Table("t.dbf", Fields, new[] { "A1", "12", "Привет" }, new[] { "B2", "3", "" });

            AddInWorkbook wb = Open(path, "proj");

            // With a project given, the sheet is named after the project, then a bar, then the
            // file name.
            Assert.Equal("proj | t.dbf", Sheet(wb).Name);
            // Cells(wb, 4, 3) gives four rows of three cells, read row by row: the header, the two
            // records, and an empty fourth row of nulls.
            Assert.Equal(new object[] { "TAG", "VAL", "NOTE", "A1", "12", "Привет", "B2", "3", null, null, null, null }, Cells(wb, 4, 3));
            Assert.Equal(5, Sheet(wb).Cells[1, 2].ColumnWidth);
            // A freshly loaded table counts as unchanged. The open workbook holds the file so that
            // nothing else can write to it until Dispose.
            Assert.True(wb.Saved);
            Assert.False(wb.ReadOnly);
            Assert.Throws<IOException>(() => File.OpenWrite(path).Dispose());
            wb.Dispose();
        }

        [Fact]
        public void TableLockedElsewhereOpensReadOnlyAndIsNotSaved()
        {
            string path = Table("t.dbf", Fields, new[] { "A1", "12", "x" });
            // The stream shares reading only, so the add-in cannot get write access and must fall
            // back to read-only.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                AddInWorkbook wb = null;
                Assert.Equal(1, Answer(() => wb = Open(path)));
                Assert.True(wb.ReadOnly);
                // Without a project the sheet name is just the file name, with RO appended for
                // read-only.
                Assert.Equal("t.dbf RO", Sheet(wb).Name);

                Sheet(wb).Cells[2, 3].Value = "y";
                // Saving a read-only table fails with one prompt. Reopening after the stream
                // closes shows the edit never reached the file; index 5 is row 2, column 3.
                Assert.Equal(1, Answer(() => Assert.False(wb.Save(false))));
            }
            Assert.Equal("x", Cells(Open(path), 2, 3)[5]);
            File.WriteAllText(Path.Combine(dir, "bad.dbf"), "not a table");
            // A file that is not a table makes Open return null after one prompt instead of
            // throwing.
            Assert.Equal(1, Answer(() => Assert.Null(Open(Path.Combine(dir, "bad.dbf")))));
        }

        [Theory]
        [InlineData(AddInSettings.SaveSettings.SaveAndReindex, true)]
        [InlineData(AddInSettings.SaveSettings.SaveOnly, false)]
        public void SaveWritesTheEditsAndReindexesWhenTheModeSaysSo(AddInSettings.SaveSettings mode, bool reindexed)
        {
            // Row 2 is the first record, whose TAG goes from B to C. Row 4 is past the last
            // record, so D, 40, z becomes a third record.
            string path = Table(Path.Combine(Dir("Mixed"), "t.dbf"), Fields, new[] { "B", "1", "Привет" }, new[] { "A", "2", "y" });
            Index(path, "TAG");
            // The save mode is global, so it is set before the workbook opens.
            AddInSettings.SetSaveDBFSettings(mode);
            AddInWorkbook wb = Open(path);
            Sheet(wb).Cells[2, 1].Value = "C";
            Sheet(wb).Cells[4, 1].Value = "D";
            Sheet(wb).Cells[4, 2].Value = "40";
            Sheet(wb).Cells[4, 3].Value = "z";

            Assert.True(wb.Save(false));

            Assert.True(wb.Saved);
            Assert.Throws<IOException>(() => File.OpenWrite(path).Dispose());
            wb.Dispose();
            Assert.Equal(new object[] { "C", "1", "Привет", "A", "2", "y", "D", "40", "z" }, Cells(Open(path), 4, 3).Skip(3));
            // IndexKeys gives key@record sorted by key: C is record 1, A is record 2 and the new D
            // is record 3. In SaveOnly mode no keys are expected.
            Assert.Equal(reindexed ? new[] { "A@2", "C@1", "D@3" } : new string[0], IndexKeys(path));
        }

        /// <summary>
        /// Row 1 is the header, so the first case adds a fourth column and the second renames VAL.
        /// The third case puts eleven characters into NOTE, more than it is expected to hold.
        /// </summary>
        [Theory]
        [InlineData(1, 4, "EXTRA")]
        [InlineData(1, 2, "VALUE")]
        [InlineData(2, 3, "12345678901")]
        public void SaveRefusesAChangedStructureOrATooLongCell(int row, int column, string value)
        {
            string path = Table("t.dbf", Fields, new[] { "A", "1", "x" });
            byte[] before = File.ReadAllBytes(path);
            AddInWorkbook wb = Open(path);
            Sheet(wb).Cells[row, column].Value = value;

            Assert.Equal(1, Answer(() => Assert.False(wb.Save(false))));

            wb.Dispose();
            // A refused save leaves the file byte for byte as it was.
            Assert.Equal(before, File.ReadAllBytes(path));
        }

        [Fact]
        public void SaveAsWritesANewFileAndMovesTheLock()
        {
            string path = Table(Path.Combine(Dir("Mixed"), "t.dbf"), Fields, new[] { "A", "1", "x" });
            string copy = Path.Combine(dir, "copy.dbf");
            Index(path, "TAG");
            AddInWorkbook wb = Open(path);
            Sheet(wb).Cells[2, 3].Value = "new";

            Assert.True(wb.SaveAs(copy));

            // After SaveAs, the workbook, its sheet name and its lock all belong to the copy. The
            // original becomes writable again and keeps its old value.
            Assert.Equal(copy, wb.FullName);
            Assert.Equal("copy.dbf", Sheet(wb).Name);
            File.OpenWrite(path).Dispose();
            Assert.Throws<IOException>(() => File.OpenWrite(copy).Dispose());
            wb.Dispose();
            Assert.Equal("new", Cells(Open(copy), 2, 3)[5]);
            Assert.Equal("x", Cells(Open(path), 2, 3)[5]);
            // The copy gets an index of its own, holding its single record.
            Assert.Equal(new[] { "A@1" }, IndexKeys(copy));
        }

        [Fact]
        public void SaveModeAndLastSelectionRoundTripThroughTheRegistry()
        {
            AddInSettings.SetSaveDBFSettings(AddInSettings.SaveSettings.SaveOnly);
            Assert.Equal(AddInSettings.SaveSettings.SaveOnly, AddInSettings.GetSaveDBFSettings());
            // SaveOnly is stored as 0 under Reindex, yet passing 0 as the enum is refused, so the
            // stored number is not the enum's own value.
            Assert.Equal(0, Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Torleren\ProjectDBFAddIn").GetValue("Reindex"));
            AddInSettings.SetSaveDBFSettings(AddInSettings.SaveSettings.SaveAndReindex);
            Assert.Equal(AddInSettings.SaveSettings.SaveAndReindex, AddInSettings.GetSaveDBFSettings());
            Assert.Throws<ArgumentOutOfRangeException>(() => AddInSettings.SetSaveDBFSettings(0));

            LastSelectedSettings.SavePathToMasterDBF("/data/master.dbf");
            LastSelectedSettings.SaveLastProject("Alpha");
            Assert.Equal("/data/master.dbf", LastSelectedSettings.RetrievePathToMasterDBF());
            // Removing the master location clears only that value; the last project survives.
            LastSelectedSettings.RemoveMasterDBFLocation();
            Assert.Null(LastSelectedSettings.RetrievePathToMasterDBF());
            Assert.Equal("Alpha", LastSelectedSettings.RetrieveLastProject());
        }
    }
}
