/*
 * Code-behind for ExportView; its constructor only loads the XAML-defined components.
 */
using System.Windows.Controls;
using VideoOS.Platform;

namespace App.Detection
{
	public partial class ExportView : UserControl
	{
		public ExportView()
		{
			InitializeComponent();
		}
	}
}
