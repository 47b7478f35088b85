/*
 * Adds controls to an Office command bar's control collection through a late-bound call to its Add
 * method, then wraps the new combo box or button in the add-in's own types.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace ProjectDBFAddIn
{
    public class ExcelCommandBarControls
    {
        private Office.CommandBarControls controls;

        public ExcelCommandBarControls(Office.CommandBarControls controls)
        {
            this.controls = controls;
        }

        public ExcelCommandBarComboBox AddComboBox(bool temporary)
        {
            // The arguments follow Add's order: Type, Id, Parameter, Before, Temporary.
            // Type.Missing leaves the three middle options at their COM defaults, so only the
            // control type and the temporary flag are set.
            object[] parameters = { Office.MsoControlType.msoControlDropdown, Type.Missing, Type.Missing, Type.Missing, temporary };

            // The msoControlDropdown control is cast to CommandBarComboBox. If Excel returned any
            // other type, the cast would throw InvalidCastException.
            return new ExcelCommandBarComboBox((Office.CommandBarComboBox)this.controls.GetType().InvokeMember("Add",
                System.Reflection.BindingFlags.InvokeMethod, null, this.controls, parameters, Connect.GetEnglishCulture()));
        }

        public ExcelCommandBarButton AddButton(bool temporary)
        {
            //missing тут из-за того, как выглядит метод COM класса: его сигнатура содержит не обязательные параметры, помеченные по-особенному. (обязательны для них быть не должны)
            object[] parameters = { Office.MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, temporary };

            return new ExcelCommandBarButton((Office.CommandBarButton)this.controls.GetType().InvokeMember("Add",
                System.Reflection.BindingFlags.InvokeMethod, null, this.controls, parameters, Connect.GetEnglishCulture()));
        }
    }
}
