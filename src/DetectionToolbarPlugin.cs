using System.Collections.Generic;
using GalbeLor;
using VideoOS.Platform;
using VideoOS.Platform.Client;

using WF = System.Windows.Controls;

namespace App.Detection
{
	/// <summary>
	/// This class defines a toolbar that is visible in the users work space.
	/// </summary>
	internal class DetectionToolbarPlugin : WorkSpaceToolbarPlugin
    {
        /// <summary>
        /// One instance is created in Init and the same one is returned on every request, so all
        /// toolbars share its options and receivers.
        /// </summary>
        private DetectionToolbarInstance _toolbarInstance;
        private readonly string _title;

        public DetectionToolbarPlugin(string title) { _title = title; }

        /// <summary>
        /// Overrides <see cref="WorkSpaceToolbarPlugin.Id"/>.
        /// <para></para><para></para>
        /// The ID of the WorkSpaceToolbarPlugin instance; must the GUID that corresponds to your implementation.
        /// </summary>
        public override System.Guid Id { get { return GalbeLorDefinition.ToolbarPluginId; } }
        /// <summary>
        /// Overrides <see cref="WorkSpaceToolbarPlugin.Name"/>.
        /// <para></para><para></para>
        /// This is the name that will be displayed in the client.
        /// </summary>
        public override string Name { get { return StringTable.GetString134(); } }

        /// <summary>
        /// Overrides <see cref="WorkSpaceToolbarPlugin.Init"/>.
        /// <para></para><para></para>
        /// This method is called when the plugin is loaded, and can perform instance initialization.
        /// </summary>
        public override void Init()
        {
            _toolbarInstance = new DetectionToolbarInstance(_title);

            // The toolbar appears only in this plugin's workspace and only in Normal state.
            WorkSpaceToolbarPlaceDefinition.WorkSpaceIds = new List<System.Guid>() { GalbeLorDefinition.WorkSpacePluginId };
            WorkSpaceToolbarPlaceDefinition.WorkSpaceStates = new List<WorkSpaceState> { WorkSpaceState.Normal };
        }

        public override void Close()
        {
            // Close unregisters the shared instance's receivers; it will register them again if
            // Init is called on it later.
            _toolbarInstance.Close();
        }

        /// <summary>
        /// Overrides <see cref="WorkSpaceToolbarPlugin.GenerateWorkSpaceToolbarPluginInstance"/>.
        /// <para></para><para></para>
        /// GenerateWorkSpaceToolbarPluginInstance is used to generate a new instance of the specific WorkSpaceToolbarPlugin.
        /// </summary>
        /// <returns><see cref="WorkSpaceToolbarPluginInstance"/></returns>
        public override WorkSpaceToolbarPluginInstance GenerateWorkSpaceToolbarPluginInstance() { return _toolbarInstance; }
    }
}
