/*
 * Contract for checking that CocoaPods runs and for generating Podfile.lock in a directory.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.CocoaPods.CommandExecutor
{
    public interface ICocoaPodsCommandExecutor
    {
        Task<bool> IsCocoaPodsAvailable();
        Task GeneratePodfileLock(string workingDirectory);
    }
}
