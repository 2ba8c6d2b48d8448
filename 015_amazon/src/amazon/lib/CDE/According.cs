// Column meaning returned by Asite.Folders.Col.GetColumn (CDE/Asite.Type.cs): column 0 is the
// name, any other column has none.
namespace amazon.lib.CDE
{
	public enum According
	{
		None = 0,
		Name = 1,
	}
}
