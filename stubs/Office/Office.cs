// Stand-in for the Office core interop assembly (Microsoft.Office.Core): command bars and their
// controls, kept in memory. A host shows them and raises their events with Choose and Execute.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Core
{
    public enum MsoBarPosition
    {
        msoBarLeft = 0,
        msoBarTop = 1,
        msoBarRight = 2,
        msoBarBottom = 3,
        msoBarFloating = 4
    }

    public enum MsoBarProtection
    {
        msoBarNoProtection = 0,
        msoBarNoCustomize = 1
    }

    public enum MsoComboStyle
    {
        msoComboNormal = 0,
        msoComboLabel = 1
    }

    public enum MsoButtonStyle
    {
        msoButtonAutomatic = 0,
        msoButtonIcon = 1,
        msoButtonCaption = 2,
        msoButtonIconAndCaption = 3
    }

    public enum MsoControlType
    {
        msoControlButton = 1,
        msoControlDropdown = 3
    }

    public delegate void _CommandBarComboBoxEvents_ChangeEventHandler(CommandBarComboBox Ctrl);

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    public interface _CommandBarComboBoxEvents_Event
    {
        event _CommandBarComboBoxEvents_ChangeEventHandler Change;
    }

    /// <summary>
    /// The application's command bars, found by name.
    /// </summary>
    public class CommandBars : IEnumerable<CommandBar>
    {
        private List<CommandBar> bars = new List<CommandBar>();

        public CommandBar Add(string Name, MsoBarPosition Position, bool MenuBar, bool Temporary)
        {
            CommandBar bar = new CommandBar();
            bar.Name = Name;
            bar.Position = Position;
            bars.Add(bar);
            return bar;
        }

        public CommandBar this[object Index]
        {
            get { return bars.Find(bar => bar.Name == (string)Index); }
        }

        public IEnumerator<CommandBar> GetEnumerator()
        {
            return bars.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return bars.GetEnumerator();
        }
    }

    public class CommandBar
    {
        private CommandBarControls controls = new CommandBarControls();

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }
        public MsoBarPosition Position { get; set; }
        public int Top { get; set; }
        public int Left { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int RowIndex { get; set; }

        public CommandBarControls Controls
        {
            get { return controls; }
        }
    }

    /// <summary>
    /// The controls of one bar in the order they were added.
    /// </summary>
    public class CommandBarControls : IEnumerable<CommandBarControl>
    {
        private List<CommandBarControl> controls = new List<CommandBarControl>();

        public CommandBarControl Add(MsoControlType Type, object Id = null, object Parameter = null,
                                     object Before = null, object Temporary = null)
        {
            CommandBarControl control;
            if (Type == MsoControlType.msoControlDropdown)
            {
                control = new CommandBarComboBox();
            }
            else
            {
                control = new CommandBarButton();
            }
            controls.Add(control);
            return control;
        }

        public IEnumerator<CommandBarControl> GetEnumerator()
        {
            return controls.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return controls.GetEnumerator();
        }
    }

    public class CommandBarControl
    {
        public string Caption { get; set; }
        public string TooltipText { get; set; }
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Raised by SetFocus, for the host that shows the control.
        /// </summary>
        public event EventHandler FocusRequested;

        public void SetFocus()
        {
            if (FocusRequested != null)
            {
                FocusRequested(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// A drop-down list; items and ListIndex are 1-based, ListIndex 0 selects none. Change is
    /// raised only by Choose (a user's pick), never when code sets ListIndex, Text or the items.
    /// </summary>
    public class CommandBarComboBox : CommandBarControl, _CommandBarComboBoxEvents_Event
    {
        private List<string> items = new List<string>();

        public event _CommandBarComboBoxEvents_ChangeEventHandler Change;

        public MsoComboStyle Style { get; set; }

        public int ListIndex { get; set; }

        public int ListCount
        {
            get { return items.Count; }
        }

        [IndexerName("List")]
        public string this[int Index]
        {
            get { return items[Index - 1]; }
        }

        public string Text
        {
            get { return ListIndex > 0 ? items[ListIndex - 1] : ""; }
            set { ListIndex = items.IndexOf(value) + 1; }
        }

        public void AddItem(string Text, object Index)
        {
            items.Insert((int)Index - 1, Text);
        }

        public void Clear()
        {
            items.Clear();
            ListIndex = 0;
        }

        /// <summary>
        /// The user picks item index: it is selected and Change is raised.
        /// </summary>
        public void Choose(int index)
        {
            ListIndex = index;
            if (Change != null)
            {
                Change(this);
            }
        }
    }

    public class CommandBarButton : CommandBarControl
    {
        public event _CommandBarButtonEvents_ClickEventHandler Click;

        public MsoButtonStyle Style { get; set; }

        /// <summary>
        /// The user presses the button: Click is raised.
        /// </summary>
        public void Execute()
        {
            bool cancelDefault = false;
            if (Click != null)
            {
                Click(this, ref cancelDefault);
            }
        }
    }
}
