// Plain stand-in of the client's SDK (namespace VideoOS.Platform.UI): only the members the plug-in calls.
using System;
using System.Linq;
using System.Windows.Forms;

namespace VideoOS.Platform.UI
{
	/// <summary>A list of the configured items of one kind, with OK and Cancel.</summary>
	public class ItemPickerForm : Form
	{
		private readonly ListBox list = new ListBox { Dock = DockStyle.Fill };

		public ItemPickerForm()
		{
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
			Controls.Add(list);
			Controls.Add(ok);
			Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;
		}

		public Guid KindFilter { get; set; }
		public Item SelectedItem { get; set; }
		/// <summary>With exactly one item to pick, ShowDialog picks it without showing.</summary>
		public bool AutoAccept { get; set; }

		public void Init()
		{
			list.Items.Clear();
			foreach (Item item in Configuration.Instance.GetItems().Where(i => i.FQID.Kind == KindFilter))
			{
				list.Items.Add(item);
				if (SelectedItem != null && item.FQID.ObjectId == SelectedItem.FQID.ObjectId)
					list.SelectedItem = item;
			}
		}

		public new DialogResult ShowDialog()
		{
			if (AutoAccept && list.Items.Count == 1)
			{
				SelectedItem = (Item)list.Items[0];
				return DialogResult.OK;
			}
			DialogResult result = base.ShowDialog();
			if (result == DialogResult.OK && list.SelectedItem != null)
				SelectedItem = (Item)list.SelectedItem;
			return result == DialogResult.OK && SelectedItem != null ? DialogResult.OK : DialogResult.Cancel;
		}
	}
}
