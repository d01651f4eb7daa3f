using System.Globalization;
using System.Threading;
using App;
using App.Detection;
using GalbeLor.Resources.Languages;
using Xunit;

public class ResourcesTests
{
    // J12: each culture SetCulture accepts finds its Language resources (satellites for 282/283).
    [Fact]
    public void AcceptedCulturesLoadLanguageResources()
    {
        // The UI culture belongs to the thread, so it is restored in finally for later tests.
        CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
        try
        {
            foreach (string name in new[] { StringTable.GetString281(), StringTable.GetString282(), StringTable.GetString283() })
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(name);
                Assert.Equal(nameof(Language.About), Language.About);
            }
            // With tryParents false, a missing satellite gives null instead of falling back to the
            // neutral resources.
            Assert.NotNull(Language.ResourceManager.GetResourceSet(new CultureInfo(StringTable.GetString282()), true, false));
            Assert.NotNull(Language.ResourceManager.GetResourceSet(new CultureInfo(StringTable.GetString283()), true, false));
        }
        finally
        {
            Thread.CurrentThread.CurrentUICulture = saved;
        }
    }

    [Fact]
    public void ImageResourcesAreBitmaps()
    {
        Assert.NotNull(ImageResources.LoadTreeNodeImage());
        Assert.NotNull(ImageResources.LoadBlurIcon());
        Assert.NotNull(ImageResources.LoadCameraIcon());
        Assert.NotNull(ImageResources.LoadVideoIcon());
        Assert.NotNull(ImageResources.LoadExportIcon());
        Assert.NotNull(ImageResources.LoadPluginIcon());
        Assert.NotNull(ImageResources.LoadHelpIcon());
    }
}
