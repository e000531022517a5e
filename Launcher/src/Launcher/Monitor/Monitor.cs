/*
 * Declares a delegate type with no parameters and no return value.
 */
namespace Launcher.Monitor
{
	public delegate void ExitEvent();
}
