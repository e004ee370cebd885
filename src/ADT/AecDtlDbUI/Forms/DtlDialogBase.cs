namespace Autodesk.ADT.AecDtlDbUI.Forms
{
	using System.Windows.Forms;

	/// <summary>
	/// Base class of the utility's dialogs.
	/// </summary>
	public class DtlDialogBase : Form
	{
	}
}
