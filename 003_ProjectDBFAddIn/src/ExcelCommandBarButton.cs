/*
 * Wraps an Office command bar button. The button is passed to the ExcelCommandBarControl base, and
 * a typed reference is kept for the two button-only members. Style is set through a late-bound
 * call under the culture from Connect.GetEnglishCulture(). Click handlers are attached to and
 * detached from the COM button directly.
 */
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace ProjectDBFAddIn
{
    public class ExcelCommandBarButton : ExcelCommandBarControl
    {
        private Office.CommandBarButton button;

        public ExcelCommandBarButton(Office.CommandBarButton button)
            : base(button)
        {
            this.button = button;
        }

        public Office.MsoButtonStyle Style
        {
            set
            {
                this.button.GetType().InvokeMember("Style",
                    System.Reflection.BindingFlags.SetProperty, null, this.button, new object[] { value }, Connect.GetEnglishCulture());
            }

        }

        public event Office._CommandBarButtonEvents_ClickEventHandler Click
        {
            add
            {
                this.button.Click += value;
            }
            remove
            {
                this.button.Click -= value;
            }
        }

    }
}
