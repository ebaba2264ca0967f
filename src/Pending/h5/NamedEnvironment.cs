// Pending (H5): NamedEnvironment (owner H2), the members the terminal files use.
namespace ZalmeZa.Commands
{
	public class NamedEnvironment : ModifiedEnvirionment
	{
		public string Name;
	}
}
