/*
 * Checks the add-in's rules below the toolbar directly: how registry settings are read, how a
 * missing exclude list, a bad master table and a failed reindex behave, how sheets are named, and
 * that a large table survives a save. Each test starts from the empty settings key and the
 * temporary folder Fixture gives it.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using ProjectDBFAddIn;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ProjectDBFAddIn.Tests
{
    public class RulesTests : Fixture
    {
        /// <summary>
        /// Only a DWORD value is honoured: 0 selects SaveOnly and 7 turns ANSI-to-OEM on, while a
        /// missing value or the string "0" leaves both defaults.
        /// </summary>
        [Theory]
        [InlineData(null, AddInSettings.SaveSettings.SaveAndReindex, false)]
        [InlineData(0, AddInSettings.SaveSettings.SaveOnly, false)]
        [InlineData(7, AddInSettings.SaveSettings.SaveAndReindex, true)]
        [InlineData("0", AddInSettings.SaveSettings.SaveAndReindex, false)]
        public void OnlyDwordSettingsCount(object value, AddInSettings.SaveSettings mode, bool ansiToOem)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Torleren\ProjectDBFAddIn"))
            {
                if (value != null)
                {
                    key.SetValue("Reindex", value);
                    key.SetValue("AnsiToOem", value);
                }
            }

            Assert.Equal(mode, AddInSettings.GetSaveDBFSettings());
            Assert.Equal(ansiToOem, AddInSettings.TranslateAnsiToOem());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WithoutItsListNoTableIsExcluded(bool noHome)
        {
            // Whether the list's home folder is null or an empty folder, creating the list
            // excludes nothing.
            ExcludeList excluded = new ExcludeList(noHome ? null : dir);

            excluded.CreateList();

            Assert.False(excluded.IsExcludedTable("accums.dbf"));
        }

        [Fact]
        public void AMissingMasterThrowsAndAnUnreadableOneListsNothing()
        {
            // A missing master throws when constructed; a file that is not a table constructs but
            // lists no projects.
            Assert.Throws<FileNotFoundException>(() => new SCADAProjects(Path.Combine(dir, "master.dbf")));
            File.WriteAllText(Path.Combine(dir, "master.dbf"), "not a table");
            SCADAProjects projects = new SCADAProjects(Path.Combine(dir, "master.dbf"));

            projects.RetrieveProjectsList();

            Assert.Empty(projects.Projects);
        }

        /// <summary>
        /// Excel sheet names hold at most 31 characters: 23 + 3 for " | " + 5 for "t.dbf" is
        /// exactly 31, while 25 gives 33, so that sheet takes the file name alone.
        /// </summary>
        [Theory]
        [InlineData("a project name of 25 char", "t.dbf")]
        [InlineData("a project name of 23 ch", "a project name of 23 ch | t.dbf")]
        public void SheetIsNamedProjectAndFileWhenThatFits(string project, string sheet)
        {
            AddInWorkbook wb = Open(Table("t.dbf", Fields, new[] { "A", "1", "x" }), project);

            Assert.Equal(sheet, Sheet(wb).Name);
            wb.Dispose();
        }

        [Fact]
        public void AFailedReindexIsReportedAfterTheSave()
        {
            string path = Table("t.dbf", Fields, new[] { "A", "1", "x" });
            // An index keyed on a field the table lacks makes the reindex throw, yet the table was
            // written first: item 5 of the 2 by 3 cells is row 2, column 3, which holds "y".
            Index(path, "MISSING");
            AddInWorkbook wb = Open(path);
            Sheet(wb).Cells[2, 3].Value = "y";

            Assert.Throws<DBFNDXException>(() => wb.Save(false));

            wb.Dispose();
            Assert.Equal("y", Cells(Open(path), 2, 3)[5]);
        }

        [Fact]
        public void TablesLargerThanOnePortionRoundTrip()
        {
            // Fifty four-character fields by 2001 records, each cell holding its record number, so
            // with the header row the last record sits at row 2002.
            var fields = Enumerable.Range(1, 50).Select(i => ("F" + i, 'C', 4)).ToArray();
            string[][] records = Enumerable.Range(1, 2001).Select(r => fields.Select(f => r.ToString()).ToArray()).ToArray();
            AddInWorkbook wb = Open(Table("big.dbf", fields, records));
            Assert.Equal("2001", ((object[,])Sheet(wb).Cells[2002, 50].Value)[1, 1]);
            Sheet(wb).Cells[2002, 50].Value = "last";

            Assert.True(wb.Save(false));

            wb.Dispose();
            Excel.Range cells = Sheet(Open(Path.Combine(dir, "big.dbf"))).Cells;
            // Row 2003 stays empty, so saving added no extra record.
            Assert.Equal(new object[] { "2000", "last", null }, new[] { 2001, 2002, 2003 }.Select(r => ((object[,])cells[r, 50].Value)[1, 1]));
        }
    }
}
