namespace Autodesk.ADT.AecDtlDbUI.Controls
{
	using System.Windows.Forms;

	/// <summary>
	/// Button of the utility's dialogs.
	/// </summary>
	public class DtlButton : Button
	{
	}
}
