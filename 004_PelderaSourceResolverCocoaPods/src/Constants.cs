/*
 * Fixed names of the CocoaPods manifest file and its lock file.
 */
namespace Peldera.SourceResolver.CocoaPods
{
    // https://guides.cocoapods.org/syntax/podfile.html
    public static class Constants
    {
        public const string ManifestFileName = "Podfile";
        public const string LockFileName = "Podfile.lock";
    }
}
