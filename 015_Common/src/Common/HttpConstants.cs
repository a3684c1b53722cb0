/*
 * Header name and value used to mark gzip-compressed HTTP content.
 */
namespace Common
{
    public static class HttpConstants
    {
        public static string ContentEncoding = "Content-Encoding";

        public static string GZip = "gzip";
    }
}
