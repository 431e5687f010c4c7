/*
 * Constants shared across the program: six consecutive message ID numbers and three window name or
 * title strings, all compile-time constants embedded wherever they are referenced.
 */
namespace SoltaDor
{
     public class SOSExploreDef
    {
		public const int WM_BROWSER_LOADED = 1289;
		public const int WM_KEY_CAPTURED_ID = 1290;
		public const int WM_URL_LOADED_ID = 1291;
		public const int WM_URL_LOGIN_ID = 1292;
		public const int WM_URL_SELECTKEY_ID = 1293;
		public const int WM_KEY_CAPTURED_ID_NOTVALID = 1294;

		public const string SOSWindowName = "MainUI";
		public const string ExploreWindowName = "sosexplore";
		public const string ExploreWindowTitle = "SOSExplorer";
		
	}
}
