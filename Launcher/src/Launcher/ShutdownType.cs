/*
 * Three shutdown modes: none, a plain shutdown, or an update.
 */
namespace Launcher
{
	public enum ShutdownType
	{
		None,
		Shutdown,
		Update
	}
}
