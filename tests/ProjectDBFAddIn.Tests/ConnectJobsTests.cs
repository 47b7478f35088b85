/*
 * Loads the add-in into a real Excel.Application the way Excel does, through its ProgId and the
 * IDTExtensibility2 connect calls, then works its toolbar and Excel's own workbook events. The
 * toolbar controls are read by position from the "ProjectDBFAddIn" command bar, so the order of
 * its seven controls is part of what is checked. Fixture gives each test an empty settings key and
 * its own folder of .dbf files, and Answer clicks through each dialog a step shows and returns how
 * many appeared, a count most steps assert.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Office.Core;
using ProjectDBFAddIn;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ProjectDBFAddIn.Tests
{
    /// <summary>
    /// The add-in's jobs from its toolbar and Excel's workbook events, joined as Excel joins it.
    /// </summary>
    public class ConnectJobsTests : Fixture
    {
        /// <summary>
        /// One Excel instance per test; Load connects the add-in to it.
        /// </summary>
        private readonly Excel.Application excel = new Excel.Application();

        /// <summary>
        /// Fixed positions 0 to 6 on the add-in's command bar; a reordered toolbar breaks every
        /// lookup below.
        /// </summary>
        private CommandBarComboBox PathCombo => (CommandBarComboBox)Control(0);
        private CommandBarComboBox ProjectCombo => (CommandBarComboBox)Control(1);
        private CommandBarComboBox TableCombo => (CommandBarComboBox)Control(2);
        private CommandBarButton OpenButton => (CommandBarButton)Control(3);
        private CommandBarButton SaveButton => (CommandBarButton)Control(4);
        private CommandBarButton SaveAsButton => (CommandBarButton)Control(5);
        private CommandBarComboBox ModeCombo => (CommandBarComboBox)Control(6);

        [Fact]
        public void LoadBuildsTheToolbarAndBringsBackTheLastMasterAndProject()
        {
            // The settings are stored before Load so the add-in finds them when it connects.
            string master = Master();
            LastSelectedSettings.SavePathToMasterDBF(master);
            LastSelectedSettings.SaveLastProject("Alpha");

            Load();

            Assert.Equal(new[] { "Path to master .dbf:", "SCADA Project Folder:", "Select SCADA Table to Open:", "Open dBASE File...", "Save", "Save As...", null },
                         excel.CommandBars["ProjectDBFAddIn"].Controls.Select(c => c.Caption));
            // Save and Save As start disabled because no table workbook is open yet.
            Assert.Equal(new[] { true, true, true, true, false, false, true },
                         excel.CommandBars["ProjectDBFAddIn"].Controls.Select(c => c.Enabled));
            Assert.Equal(master, PathCombo.Text);
            Assert.Equal("Alpha", ProjectCombo.Text);
            // The table list starts with a prompt item, followed by Alpha's two tables.
            Assert.Equal(new[] { "Select SCADA Table to Open..", "accums.dbf", "mine.dbf" }, Items(TableCombo));
            Assert.Equal(new[] { "&Save and reindex&", "&Save Only&" }, Items(ModeCombo));
            // With no stored setting the mode shows its first item, save and reindex.
            Assert.Equal(1, ModeCombo.ListIndex);
        }

        [Fact]
        public void MasterIsChosenThroughTheNewPathItemAndTheProjectsAreListed()
        {
            string master = Master();
            Load();
            // Without a master path the project combo stays disabled.
            Assert.False(ProjectCombo.Enabled);

            // Choosing item 1 shows one file dialog, answered with the master's path; the choice
            // is stored and enables the project list.
            Assert.Equal(1, Answer(() => PathCombo.Choose(1), master));

            Assert.Equal(master, PathCombo.Text);
            Assert.Equal(master, LastSelectedSettings.RetrievePathToMasterDBF());
            Assert.True(ProjectCombo.Enabled);
            // After the prompt come the projects by title, or by name for B, whose title is empty.
            Assert.Equal(new[] { "Select SCADA Project Folder...", "Alpha", "B" }, Items(ProjectCombo));
        }

        [Fact]
        public void PickedProjectListsItsTablesAndAPickedTableOpensInANewWorkbook()
        {
            LastSelectedSettings.SavePathToMasterDBF(Master());
            Load();

            // Item 1 is the prompt, so item 2 is Alpha; choosing it stores the project and shows
            // its folder as the tooltip, and table item 2 is accums.dbf.
            ProjectCombo.Choose(2);
            Assert.Equal("Alpha", LastSelectedSettings.RetrieveLastProject());
            Assert.Equal(Path.Combine(dir, "alpha"), ProjectCombo.TooltipText);
            TableCombo.Choose(2);

            // The sheet is named "project | file", row 1 holds field names and row 2 the record,
            // so NOTE's x sits at row 2, column 3.
            Assert.Equal("Alpha | accums.dbf", Sheet().Name);
            Assert.Equal(new object[] { "TAG", "NOTE", "x" }, new[] { Value(1, 1), Value(1, 3), Value(2, 3) });
            // After opening, the table combo goes back to its prompt item.
            Assert.Equal(1, TableCombo.ListIndex);
            Assert.True(SaveButton.Enabled);
            Assert.Equal(Path.Combine(dir, "alpha", "accums.dbf"), SaveButton.TooltipText);
        }

        [Fact]
        public void OpenButtonOpensAnyTable()
        {
            // A table opened by file dialog has no project, so its sheet takes the file name
            // alone.
            string path = Table("t.dbf", Fields, new[] { "A", "1", "x" });
            Load();

            Assert.Equal(1, Answer(OpenButton.Execute, path));

            Assert.Equal("t.dbf", Sheet().Name);
            Assert.Equal(new object[] { "TAG", "A", "x" }, new[] { Value(1, 1), Value(2, 1), Value(2, 3) });
            Assert.True(SaveButton.Enabled);
        }

        [Fact]
        public void SaveButtonWritesAndReindexesButRefusesATooLongValueAndAReadOnlyTable()
        {
            // Records are out of key order, B then A, and the index holds only a header, so after
            // saving the rebuilt root page must list A for record 2 and C for record 1.
            string path = Table("t.dbf", Fields, new[] { "B", "1", "x" }, new[] { "A", "2", "y" });
            Index(path, "TAG");
            Load();
            Answer(OpenButton.Execute, path);
            Sheet().Cells[2, 1].Value = "C";

            SaveButton.Execute();

            Assert.True(excel.ActiveWorkbook.Saved);
            Assert.Equal(new[] { "A@2", "C@1" }, IndexKeys(path));
            byte[] saved = File.ReadAllBytes(path);
            // Eleven characters do not fit NOTE's width of 10: saving shows one message and leaves
            // the file byte for byte unchanged.
            Sheet().Cells[2, 3].Value = "12345678901";
            Assert.Equal(1, Answer(SaveButton.Execute));
            Assert.Equal(saved, File.ReadAllBytes(path));

            // Opening the same table again shows the file dialog and one message, answered OK;
            // this copy is read-only, named with RO, and only Save As stays enabled.
            Assert.Equal(2, Answer(OpenButton.Execute, path, "OK"));
            Assert.Equal("t.dbf RO", Sheet().Name);
            Assert.False(SaveButton.Enabled);
            Assert.True(SaveAsButton.Enabled);
        }

        [Fact]
        public void SaveAsWritesANewFileAndTheButtonsFollowTheActiveWorkbook()
        {
            string path = Table("t.dbf", Fields, new[] { "A", "1", "x" }), copy = Path.Combine(dir, "copy.dbf");
            Load();
            Answer(OpenButton.Execute, path);
            Excel.Workbook table = excel.ActiveWorkbook;
            Sheet().Cells[2, 3].Value = "new";

            // Save As writes the edit only to the new file, and the workbook then points at the
            // copy.
            Assert.Equal(1, Answer(SaveAsButton.Execute, copy));

            Assert.Equal("copy.dbf", Sheet().Name);
            Assert.Equal(copy, SaveButton.TooltipText);
            Assert.Contains("new", Ansi.GetString(File.ReadAllBytes(copy)));
            Assert.DoesNotContain("new", Ansi.GetString(File.ReadAllBytes(path)));
            // The save buttons follow the active workbook: off for a plain new workbook, on again
            // once the table is activated.
            excel.Workbooks.Add();
            Assert.False(SaveButton.Enabled || SaveAsButton.Enabled);
            table.Activate();
            Assert.True(SaveButton.Enabled && SaveAsButton.Enabled);
        }

        [Fact]
        public void ExcelsOwnSaveIsBlockedClosingAChangedTableAsksAndOpeningADbfWarns()
        {
            string path = Table("t.dbf", Fields, new[] { "A", "1", "x" });
            Load();
            Answer(OpenButton.Execute, path);
            Excel.Workbook wb = excel.ActiveWorkbook;
            Sheet().Cells[2, 3].Value = "y";

            // Excel's own Save shows one message and leaves the workbook unsaved.
            Assert.Equal(1, Answer(wb.Save));
            Assert.False(wb.Saved);

            bool closed = true;
            // Closing a changed table asks: Cancel keeps it open, and Yes saves and closes it, as
            // the reopened value shows.
            Assert.Equal(1, Answer(() => closed = wb.Close(), "Cancel"));
            Assert.False(closed);
            Assert.Equal(1, Answer(() => closed = wb.Close(), "Yes"));
            Assert.True(closed);
            // Opening for writing would fail if the closed workbook still held the table open.
            File.OpenWrite(path).Dispose();

            // Opening a .dbf through Excel itself shows one warning.
            Assert.Equal(1, Answer(() => excel.Workbooks.Open(path)));
            Assert.Equal("y", Value(2, 3));
        }

        [Fact]
        public void ChosenSaveModeIsStored()
        {
            Load();

            // Mode item 2 stores SaveOnly and item 1 stores SaveAndReindex.
            ModeCombo.Choose(2);
            Assert.Equal(AddInSettings.SaveSettings.SaveOnly, AddInSettings.GetSaveDBFSettings());
            ModeCombo.Choose(1);
            Assert.Equal(AddInSettings.SaveSettings.SaveAndReindex, AddInSettings.GetSaveDBFSettings());
        }

        /// <summary>
        /// Creates the add-in by its ProgId from its assembly and connects it, as Excel does.
        /// </summary>
        private void Load()
        {
            // The test fails unless exactly one exported type carries this ProgId.
            Type type = typeof(Connect).Assembly.GetExportedTypes().Single(t =>
                t.GetCustomAttributes(typeof(ProgIdAttribute), false).Any(p => ((ProgIdAttribute)p).Value == "ProjectDBFAddIn.Connect"));
            IDTExtensibility2 addIn = (IDTExtensibility2)Activator.CreateInstance(type);
            Array custom = new object[0];
            // Startup mode with an empty custom array, then OnStartupComplete, in the order Excel
            // calls them; the toolbar is checked only after both.
            addIn.OnConnection(excel, ext_ConnectMode.ext_cm_Startup, addIn, ref custom);
            addIn.OnStartupComplete(ref custom);
        }

        /// <summary>
        /// master.dbf of two projects: Alpha with accums.dbf and mine.dbf, and an empty B.
        /// </summary>
        private string Master()
        {
            string alpha = Dir("alpha");
            Table("alpha/accums.dbf", Fields, new[] { "A", "1", "x" });
            Table("alpha/mine.dbf", Fields);
            // Master rows are name, title and folder; B's empty title makes the project list fall
            // back to its name.
            return Table("master.dbf", MasterFields, new[] { "A", "Alpha", alpha }, new[] { "B", "", Dir("beta") });
        }

        private CommandBarControl Control(int index)
        {
            return excel.CommandBars["ProjectDBFAddIn"].Controls.ElementAt(index);
        }

        private static string[] Items(CommandBarComboBox combo)
        {
            // Combo items are numbered from 1, so they run from 1 through ListCount.
            return Enumerable.Range(1, combo.ListCount).Select(i => combo[i]).ToArray();
        }

        private Excel.Worksheet Sheet()
        {
            return (Excel.Worksheet)excel.ActiveWorkbook.ActiveSheet;
        }

        private object Value(int row, int column)
        {
            // The cell's Value is read as a two-dimensional array indexed from 1, and [1, 1] is
            // its only item.
            return ((object[,])Sheet().Cells[row, column].Value)[1, 1];
        }
    }
}
