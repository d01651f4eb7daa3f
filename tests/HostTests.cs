using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using App;
using App.Detection;
using VideoOS.Platform.Client;
using VideoOS.Platform.Util;
using Xunit;

namespace GalbeLor.Tests
{
    public class HostTests
    {
        // J1: in a connected Smart Client, Init registers the workspace, view item, toolbar and layout.
        [Fact]
        public void ConnectedClientRegistersTheFour()
        {
            // Null for both clears the variables, which this test treats as a connected Smart
            // Client.
            GalbeLorDefinition definition = InitIn(null, null);

            WorkSpacePlugin workSpace = Assert.Single(definition.WorkSpacePlugins);
            ViewItemPlugin viewItem = Assert.Single(definition.ViewItemPlugins);
            WorkSpaceToolbarPlugin toolbar = Assert.Single(definition.WorkSpaceToolbarPlugins);
            ViewLayout layout = Assert.Single(definition.ViewLayouts);
            Guid[] ids = { definition.Id, workSpace.Id, viewItem.Id, toolbar.Id, layout.Id };
            Assert.DoesNotContain(Guid.Empty, ids);
            // Distinct count equal to the array length means no two of the five registrations
            // share a Guid.
            Assert.Equal(ids.Length, ids.Distinct().Count());
            Assert.All(new[] { workSpace.Name, viewItem.Name, toolbar.Name, layout.DisplayName }, name => Assert.False(string.IsNullOrEmpty(name)));
            Assert.NotNull(viewItem.Icon);
            Assert.NotNull(layout.Icon);
        }

        // J1: in another environment, or offline, nothing is registered (the layout list is the
        // definition's own, filled when it is built).
        [Theory]
        [InlineData("Administration", null)]
        [InlineData("SmartClient", "1")]
        public void OutsideConnectedClientNothingIsRegistered(string environment, string offline)
        {
            GalbeLorDefinition definition = InitIn(environment, offline);

            Assert.Empty(definition.WorkSpacePlugins);
            Assert.Empty(definition.ViewItemPlugins);
            Assert.Empty(definition.WorkSpaceToolbarPlugins);
        }

        // J2: the workspace's view is one item filling the layout, holding the detection view item.
        [Fact]
        public void WorkSpaceInitLaysOutTheDetectionViewItem()
        {
            DetectionWorkSpacePlugin workSpace = new DetectionWorkSpacePlugin();
            workSpace.Init();

            // The single rectangle spans the whole 0 to 1000 layout space, so index 0 is the only
            // view item.
            Assert.Equal(new[] { new Rectangle(0, 0, 1000, 1000) }, workSpace.ViewAndLayoutItem.Layout);
            // A new DetectionViewItemPlugin must report the same Id, so the Id is fixed rather
            // than made per instance.
            Assert.Equal(new DetectionViewItemPlugin().Id, workSpace.ViewAndLayoutItem.ViewItemId(0));
            workSpace.Close();
        }

        // J2: a changed built-in camera item's configuration is saved under its key; the plug-in's own item is not.
        [Fact]
        public void ChangedCameraItemConfigurationIsSaved()
        {
            DetectionWorkSpacePlugin workSpace = new DetectionWorkSpacePlugin();
            workSpace.Init();
            // Index 1 holds the built-in camera item beside the plug-in's own item at index 0.
            workSpace.ViewAndLayoutItem.InsertBuiltinViewItem(1, ViewAndLayoutItem.CameraBuiltinId, new Dictionary<string, string> { { "camera", Guid.NewGuid().ToString() } });

            // Both indices are reported as modified; only index 1 should be saved.
            workSpace.ViewItemConfigurationModified(1);
            workSpace.ViewItemConfigurationModified(0);

            DetectionWorkSpacePlugin reloaded = new DetectionWorkSpacePlugin();
            // A separate instance reads the saved properties, so the assertions check what was
            // stored, not workSpace's memory.
            reloaded.LoadProperties(true);
            // The key is the StringTable prefix followed by the item index, here "1".
            Assert.Equal(workSpace.ViewAndLayoutItem.ViewItemConfigurationString(1), reloaded.GetProperty(StringTable.GetString273() + "1"));
            Assert.Null(reloaded.GetProperty(StringTable.GetString273() + "0"));
            workSpace.Close();
        }

        private static GalbeLorDefinition InitIn(string environment, string offline)
        {
            // Environment variables are process-wide, so they are set before the definition is
            // built and Init reads them.
            Environment.SetEnvironmentVariable(StandInSettings.Environment, environment);
            Environment.SetEnvironmentVariable(StandInSettings.Offline, offline);
            try
            {
                GalbeLorDefinition definition = new GalbeLorDefinition();
                definition.Init();
                return definition;
            }
            finally
            {
                // Cleared in finally so a throwing Init cannot leave them set for later tests.
                Environment.SetEnvironmentVariable(StandInSettings.Environment, null);
                Environment.SetEnvironmentVariable(StandInSettings.Offline, null);
            }
        }
    }
}
