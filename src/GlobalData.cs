/*
 * Exposes the constant key under which the OBEX passcode is looked up in the application
 * resources.
 */
namespace Switch
{
    public class GlobalData
    {
        private const string OBEXPASSCODE = "OBEXPASSCODE";

        public static string ObexPassCode
        {
            get
            {
                return OBEXPASSCODE;
            }
        }
    }
}
