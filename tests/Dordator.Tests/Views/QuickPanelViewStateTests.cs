using Dordator.Client.UI;

namespace Dordator.Tests.Views;

public sealed class QuickPanelViewStateTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "dordator-views-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    [Fact]
    public void SavedStateIsReadBack()
    {
        var path = Path.Combine(directory, "panel", "state.json");
        var state = new QuickPanelViewState(Pinned: true, Sorted: true, Left: -40, Top: 12.5, Width: 400, Height: 600);
        Assert.Equal((new QuickPanelViewState(), null), new QuickPanelViewStateStore(path).Load());
        Assert.Null(new QuickPanelViewStateStore(path).Save(state));
        Assert.Equal((state, null), new QuickPanelViewStateStore(path).Load());
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void UnreadableStateIsKeptUntilItReadsAgain()
    {
        var path = Path.Combine(directory, "state.json");
        Directory.CreateDirectory(directory);
        var store = new QuickPanelViewStateStore(path);
        foreach (var content in new[] { "{not json", """{"Left":1,"Width":300,"Height":500}""", "{\"Width\":350" + new string(' ', 4100) + "}" })
        {
            File.WriteAllText(path, content);
            var (value, error) = store.Load();
            Assert.Equal(new QuickPanelViewState(), value);
            Assert.NotNull(error);
            Assert.NotNull(store.Save(new QuickPanelViewState(Pinned: true)));
            Assert.Equal(content, File.ReadAllText(path));
        }
        File.WriteAllText(path, """{"Pinned":true}""");
        Assert.Null(store.Load().error);
        Assert.Null(store.Save(new QuickPanelViewState(Sorted: true)));
        Assert.NotNull(store.Save(new QuickPanelViewState(Width: double.NaN)));
        Assert.NotNull(store.Save(new QuickPanelViewState(Left: 5)));
        Assert.Equal(new QuickPanelViewState(Sorted: true), store.Load().value);
    }
}
