/*
 * Checks that a first start writes the config file without errors, and that a value saved to it is
 * read back by the next start after a reset.
 */
using System.IO;
using Plugin.Prefs;
using StandIn;
using Xunit;

namespace Plugin.Tests;

/// <summary>The start as the loader runs it.</summary>
public class StartTests : Scene
{
    [Fact]
    public void StartWritesDefaultsThenLoadsSavedConfig()
    {
        Started();
        Assert.True(File.Exists(ConfigJSON.FilePath));
        Assert.Empty(Loop.Errors);
        Vars.Config.HeightOffset = 0.15f;
        ConfigJSON.Serialize(Vars.Config);

        Loop.Reset();
        ConfigJSON.Instance = new NewConfig();
        Started();
        Assert.Equal(0.15f, Vars.Config.HeightOffset);
    }
}
