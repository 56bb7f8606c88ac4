/*
 * Holds one shared setting: the relative file name of the local version file.
 */
namespace softoken_signing.Utils
{
    public class CONST
    {
        public static string LocalVersionApp = @"version.json";
        
    }
}
