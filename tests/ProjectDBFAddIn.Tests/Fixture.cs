using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using ProjectDBFAddIn;
using Excel = Microsoft.Office.Interop.Excel;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectDBFAddIn.Tests
{
    /// <summary>
    /// Each test gets an empty add-in registry key and its own folder for the .dbf files it makes.
    /// </summary>
    public abstract class Fixture : IDisposable
    {
        protected static readonly Encoding Ansi = Encoding.GetEncoding(1251);
        protected static readonly (string Name, char Type, int Width)[] Fields = { ("TAG", 'C', 8), ("VAL", 'N', 5), ("NOTE", 'C', 10) };
        protected static readonly (string Name, char Type, int Width)[] MasterFields = { ("NAME", 'C', 20), ("TITLE", 'C', 40), ("PATH", 'C', 120) };
        protected readonly string dir = Path.Combine(Path.GetTempPath(), "pdbf" + Guid.NewGuid().ToString("N"));

        protected Fixture()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Torleren\ProjectDBFAddIn", false);
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        protected string Dir(string name)
        {
            return Directory.CreateDirectory(Path.Combine(dir, name)).FullName;
        }

        /// <summary>
        /// Writes a dBASE III table in the ANSI code page: numbers right-aligned, text left-aligned.
        /// </summary>
        protected string Table(string name, (string Name, char Type, int Width)[] fields, params string[][] records)
        {
            string path = Path.Combine(dir, name);
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(new byte[] { 3, 124, 1, 1 });
                w.Write(records.Length);
                w.Write((short)(33 + 32 * fields.Length));
                w.Write((short)(1 + fields.Sum(f => f.Width)));
                w.Write(new byte[20]);
                foreach (var f in fields)
                {
                    w.Write(Encoding.ASCII.GetBytes(f.Name.PadRight(11, '\0')));
                    w.Write((byte)f.Type);
                    w.Write(new byte[4]);
                    w.Write((byte)f.Width);
                    w.Write(new byte[15]);
                }
                w.Write((byte)0x0D);
                foreach (string[] record in records)
                {
                    w.Write((byte)' ');
                    for (int i = 0; i < fields.Length; i++)
                    {
                        w.Write(Ansi.GetBytes(fields[i].Type == 'N' ? record[i].PadLeft(fields[i].Width) : record[i].PadRight(fields[i].Width)));
                    }
                }
                w.Write((byte)0x1A);
            }
            return path;
        }

        /// <summary>
        /// An .ndx that holds only its header, whose key expression names the key field.
        /// </summary>
        protected static void Index(string table, string keyField)
        {
            byte[] header = new byte[512];
            Encoding.ASCII.GetBytes(keyField).CopyTo(header, 24);
            File.WriteAllBytes(Path.ChangeExtension(table, ".ndx"), header);
        }

        /// <summary>
        /// The root page's entries of an .ndx as "key@record".
        /// </summary>
        protected static string[] IndexKeys(string table)
        {
            byte[] b = File.ReadAllBytes(Path.ChangeExtension(table, ".ndx"));
            int root = BitConverter.ToInt32(b, 0) * 512, keyLength = BitConverter.ToInt16(b, 12), entry = BitConverter.ToInt16(b, 18);
            return Enumerable.Range(0, BitConverter.ToInt32(b, root))
                .Select(i => Ansi.GetString(b, root + 12 + i * entry, keyLength).Trim() + "@" + BitConverter.ToInt32(b, root + 8 + i * entry))
                .ToArray();
        }

        protected static AddInWorkbook Open(string path, string project = null)
        {
            return new WorkbooksManager(new ExcelApplication(new Excel.Application())).Open(path, project);
        }

        protected static Excel.Worksheet Sheet(AddInWorkbook wb)
        {
            return (Excel.Worksheet)wb.Workbook.ActiveSheet;
        }

        /// <summary>
        /// The sheet's first rows x columns cells, row by row.
        /// </summary>
        protected static object[] Cells(AddInWorkbook wb, int rows, int columns)
        {
            Excel.Range cells = Sheet(wb).Cells;
            return Enumerable.Range(0, rows * columns).Select(i => cells[i / columns + 1, i % columns + 1].Value).Cast<object[,]>().Select(v => v[1, 1]).ToArray();
        }

        /// <summary>
        /// Runs action, answering the dialogs it shows in turn: a file dialog with the path given,
        /// a message box with the button named (OK when no answer is left); gives how many.
        /// A file dialog is first moved to the path's folder: Mono's opens in the folder its config
        /// last kept and warns when that one is gone. Each click runs after the tick, as the timer
        /// does not tick while its handler runs, so a box the click shows is answered too.
        /// </summary>
        protected static int Answer(Action action, params string[] answers)
        {
            Queue<string> queue = new Queue<string>(answers);
            HashSet<Form> shown = new HashSet<Form>();
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(shown.Add).ToList())
                    {
                        string answer = queue.Count > 0 ? queue.Dequeue() : "OK";
                        ComboBox fileName = form.Controls.OfType<ComboBox>().LastOrDefault(c => c.GetType() == typeof(ComboBox));
                        Button button = fileName != null ? (Button)form.AcceptButton : form.Controls.OfType<Button>().Single(b => b.Text == answer);
                        form.BeginInvoke((Action)(() =>
                        {
                            if (fileName != null)
                            {
                                fileName.Text = Path.GetDirectoryName(answer);
                                button.PerformClick();
                                fileName.Text = answer;
                            }
                            button.PerformClick();
                        }));
                    }
                };
                timer.Start();
                action();
            }
            return shown.Count;
        }
    }
}
