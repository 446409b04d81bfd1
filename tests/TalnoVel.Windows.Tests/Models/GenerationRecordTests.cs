/*
 * Checks that GenerationRecord.Snapshot gives the copy its own ReferencePaths and RemoteUrls
 * lists, so adding to or clearing the copy's lists leaves the original unchanged, while the Id is
 * carried over.
 */
using TalnoVel.Windows.Models;

namespace TalnoVel.Windows.Tests.Models;

public class GenerationRecordTests
{
    [Fact]
    public void SnapshotListsChangeIndependentlyOfTheOriginal()
    {
        var record = new GenerationRecord { ReferencePaths = ["a.png"], RemoteUrls = ["https://x/1.png"] };
        var copy = record.Snapshot();
        copy.ReferencePaths.Add("b.png");
        copy.RemoteUrls.Clear();
        Assert.Equal(new[] { "a.png" }, record.ReferencePaths);
        Assert.Equal(new[] { "https://x/1.png" }, record.RemoteUrls);
        Assert.Equal(record.Id, copy.Id);
    }
}
