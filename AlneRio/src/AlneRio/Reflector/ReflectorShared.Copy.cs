/*
 * Declares one shared string constant that names a variable.
 */
namespace AlneRio.Reflector
{
	class ReflectorShared
	{
		public const string WINDOW_HANDLE_VARIABLE_NAME = "DTE_MainWindow";
	}
}
