/*
 * Names the environment variable that carries the IDE main window handle, which CodeMenuTweak sets
 * on connection.
 */
namespace AlneRio.Reflector {
	internal class ReflectorShared {
		public const string WINDOW_HANDLE_VARIABLE_NAME = "DTE_MainWindow";
	}
}
