/*
 * A text box whose tooltip repeats its own text; call SetToolTip again after the text changes,
 * since the tip keeps the earlier string.
 */
namespace Autodesk.ADT.MergeUtility
{
	using System.Windows.Forms;

	internal class TextBoxWithToolTips : TextBox
	{
		private System.Windows.Forms.ToolTip tooltip;
		
		public TextBoxWithToolTips()
		{
			tooltip = new ToolTip();
			tooltip.InitialDelay = 300;
			tooltip.ReshowDelay = 0;
			tooltip.Active = true;
		}

		internal void SetToolTip()
		{
			tooltip.SetToolTip(this, this.Text);
			tooltip.Active = true;
			tooltip.ShowAlways = true;
		}
	}
}
