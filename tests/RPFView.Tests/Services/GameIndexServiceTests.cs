/*
 * Builds a game index over a folder holding one archive and checks the service's states. After
 * BuildAsync the state is Ready, IndexReady has fired once, the task manager is idle and a search
 * finds weapons.meta. Reset returns the state to NotBuilt with empty search results, and building
 * over a missing folder ends in Failed.
 */
using RPFView.App.Services;
using RPFView.Core.Crypto;

namespace RPFView.Tests.Services;

public sealed class GameIndexServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rpfview-index-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Build_MakesTheIndexSearchableUntilReset()
    {
        ServiceTestData.MakeArchive(Path.Combine(_dir, "common.rpf"), (@"data\weapons.meta", "<a/>"u8.ToArray()));
        var tasks = new TaskManager(null);
        var service = new GameIndexService(tasks);
        int ready = 0;
        service.IndexReady += (_, _) => ready++;

        await service.BuildAsync(_dir, GtaKeys.Empty, null, null);

        Assert.Equal((IndexState.Ready, 1, false), (service.State, ready, tasks.IsRunning));
        Assert.Contains(await service.SearchAsync("weapons", 10, default), e => e.Name == "weapons.meta");
        service.Reset();
        Assert.Equal(IndexState.NotBuilt, service.State);
        Assert.Empty(await service.SearchAsync("weapons", 10, default));

        await service.BuildAsync(Path.Combine(_dir, "missing"), GtaKeys.Empty, null, null);
        Assert.Equal(IndexState.Failed, service.State);
    }
}
