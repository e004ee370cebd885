/*
 * Reads localized message strings from the MergeUtilityStrings resources, searched for in the
 * process's entry assembly.
 */
namespace Autodesk.ADT.MergeUtility
{
	using Autodesk.Aec;
	using System.Resources;
	using System.Reflection;

	internal class StringResourceManager : ResourceManager
	{
		private const string baseName = "Autodesk.ADT.MergeUtility.MergeUtilityStrings";

		public StringResourceManager() : base(baseName, Assembly.GetEntryAssembly())
		{
		}
	}
}
