using System.Collections;
using System.Collections.Generic;

namespace ProjectDBFAddIn
{
    public class DBFRecords : IEnumerable
    {
        private DBFTable table;

        /// <summary>
        /// Enumerates the records of one table, reading each record as the loop reaches it.
        /// </summary>
        internal DBFRecords(DBFTable table)
        {
            this.table = table;
        }

        public IEnumerator GetEnumerator()
        {
            //!такое производительное решение разрушает consistency состояния класса обработкой записей во время обхода таблицы по записям
            table.CheckOpened();
            table.ParseStructure();
            long size = table.Size;
            // Record numbers are 1-based up to Size inclusive; a null record is skipped, so fewer
            // records than Size may come out.
            for (int i = 1; i <= size; i++)
            {
                DBFRecord record = table.GetRecord(i);
                if (record != null)
                    yield return record;
            }
        }
    }
}
