// Plain stand-in of the client's SDK (namespace VideoOS.Platform.Admin): only the type an ItemNode names.
namespace VideoOS.Platform.Admin
{
	public abstract class ItemManager
	{
	}
}
