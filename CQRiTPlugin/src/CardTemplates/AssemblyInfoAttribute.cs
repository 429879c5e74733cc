/*
 * Defines an attribute that takes a string and stores nothing.
 */
namespace CardTemplates
{
	internal class AssemblyInfoAttribute : System.Attribute
	{
		public AssemblyInfoAttribute(string str)
		{
		}
	}
}
