namespace App.Detection
{
	using GalbeLor;
	using System;
	using System.Drawing;

	/// <summary>
	/// ViewLayout with 1 item on top and 2 on bottom
	/// </summary>
	public class DetectionViewLayout : VideoOS.Platform.Client.ViewLayout
	{
		/// <summary>
		/// Icon for the layout.
		/// </summary>
		public override Image Icon { get { return GalbeLorDefinition.TreeNodeImage; } set { } }
		/// <summary>
		/// The size of the view items
		/// </summary>
		public override Rectangle[] Rectangles { get { return new System.Drawing.Rectangle[] { new System.Drawing.Rectangle(0, 0, 999, 499), new System.Drawing.Rectangle(0, 499, 499, 499), new System.Drawing.Rectangle(499, 499, 499, 499) }; } set { } }
		/// <summary>
		/// The ID must be unique.
		/// </summary>
		public override Guid Id { get { return GalbeLorDefinition.ViewLayoutId; } set { } }

		/// <summary>
		/// Internal name of the ViewLayout
		/// </summary>
		public override string DisplayName { get { return StringTable.GetString134(); } set { } }
	}
}
