/*
 * A list view row for one time source whose second column shows an enquiring status.
 */
using System.Windows.Forms;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
  internal class TimeSourceListItem : ListViewItem
  {
    public TimeSourceListItem(string text)
      : base(text)
    {
      this.Name = text;
      // Creates SubItems[1], which EnableStatusUpdates writes.
      this.SubItems.Add(string.Empty);
    }

    public void EnableStatusUpdates(bool enabled)
    {
      this.SubItems[1].Text = enabled ? ConfigProgram.GetLocalizedString("Enquiring") + "..." : "";
    }
  }
}
