/*
 * Holds the version string and the default port constant.
 */
namespace LorvaRia.Kopru
{
    public static class Surum
    {
        public const string No = "1.0.0";
        public const int VarsayilanPort = 17280;
    }
}
