/*
 * Two web page addresses and three device model names. As const fields their values are copied
 * into referencing assemblies at build time, so changing them requires rebuilding those
 * assemblies.
 */
namespace garvafen.Model
{
    public static class Constants
    {
        public const string URL_CHECK_VERSION_HISTORY = @"https://www.vendor.example/support/release_note";
        public const string URL_CHECK_EULA = @"https://www.vendor.example/End_User_License_Agreement.htm";
        public const string MODEL_NAME_AS201 = "AS-201";
        public const string MODEL_NAME_AS101 = "AS-101";
        public const string MODEL_NAME_VP2020 = "VP2020";
    }
}
