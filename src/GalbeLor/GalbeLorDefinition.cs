/*
 * Registers the detection features with the VideoOS platform host as a plugin definition. A static
 * constructor reads every message id and Guid from StringTable and loads two images once per
 * process. Init then fills the item node, workspace, view item and toolbar lists, but only inside
 * an online Smart Client, and Close empties them again. The host reads the results through the
 * overridden properties, which return the same list instances this class fills.
 */
using App;
using App.Detection;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Client;

namespace GalbeLor
{
    public class GalbeLorDefinition : PluginDefinition
    {
        private List<ViewItemPlugin> _viewItemPlugins = new List<ViewItemPlugin>();
        private static Image _treeNodeImage;
        private static Image _pluginIcon;
        private List<ItemNode> _allPanelItemNodes = new List<ItemNode>();
        private List<WorkSpacePlugin> _workSpacePlugins = new List<WorkSpacePlugin>();
        private List<WorkSpaceToolbarPlugin> _workSpaceToolbarPlugins = new List<WorkSpaceToolbarPlugin>();
        /// <summary>
        /// Filled at construction and left alone by Init and Close, so ViewLayouts offers this
        /// layout even when Init returns early.
        /// </summary>
        private List<ViewLayout> _viewLayouts = new List<ViewLayout>()
        {
            new DetectionViewLayout()
        };

        internal static string SettingsMessageId;
        internal static string ExportStateMessageId;
        internal static string RefreshMessageId;
        internal static string DetectOnOffMessageId;
        internal static Guid PluginId;
        internal static Guid ItemNodeId;
        internal static Guid WorkSpacePluginId;
        internal static Guid ViewItemPluginId;
        internal static Guid SecondChildNodeId;
        internal static Guid ViewLayoutId;
        internal static Guid ToolbarPluginId;
        internal static Guid FifthChildNodeId;
        internal static Guid SixthChildNodeId;

        /// <summary>
        /// Runs once before first use of the type; a string that does not parse as a Guid makes new
        /// Guid throw, which surfaces as a TypeInitializationException and leaves the type
        /// unusable.
        /// </summary>
        static GalbeLorDefinition()
        {
            SettingsMessageId = StringTable.GetString121();
            ExportStateMessageId = StringTable.GetString122();
            RefreshMessageId = StringTable.GetString123();
            DetectOnOffMessageId = StringTable.GetString124();
            PluginId = new Guid(StringTable.GetString125());
            ItemNodeId = new Guid(StringTable.GetString126());
            WorkSpacePluginId = new Guid(StringTable.GetString127());
            ViewItemPluginId = new Guid(StringTable.GetString128());
            SecondChildNodeId = new Guid(StringTable.GetString129());
            ViewLayoutId = new Guid(StringTable.GetString130());
            ToolbarPluginId = new Guid(StringTable.GetString131());
            FifthChildNodeId = new Guid(StringTable.GetString132());
            SixthChildNodeId = new Guid(StringTable.GetString133());
            _treeNodeImage = ImageResources.LoadTreeNodeImage();
            _pluginIcon = ImageResources.LoadPluginIcon();
        }

        public GalbeLorDefinition()
        {
        }

        internal static Image TreeNodeImage => _treeNodeImage;

        public override void Init()
        {
            // Outside the Smart Client, or when it runs offline, the method returns before adding
            // anything, so the node, workspace, view item and toolbar lists stay empty.
            if (EnvironmentManager.Instance.EnvironmentType != EnvironmentType.SmartClient || EnvironmentManager.Instance.SmartClientInOfflineMode)
                return;
            // Root-level node (parent Guid.Empty) allowing many items; it reuses the same string
            // as the plugin Name and passes the tree node image in both image slots.
            this._allPanelItemNodes.Add(new ItemNode(ItemNodeId, Guid.Empty, StringTable.GetString134(), _treeNodeImage, StringTable.GetString135(), _treeNodeImage, Category.Text, true, ItemsAllowed.Many, null, null));
            this._workSpacePlugins.Add(new DetectionWorkSpacePlugin());
            this._viewItemPlugins.Add(new DetectionViewItemPlugin());
            this._workSpaceToolbarPlugins.Add(new DetectionToolbarPlugin(StringTable.GetString136()));
        }

        public override void Close()
        {
            // Clears the lists in place rather than replacing them, so any reference the host took
            // from the properties sees them empty too.
            this._allPanelItemNodes.Clear();
            this._workSpacePlugins.Clear();
            this._viewItemPlugins.Clear();
            this._workSpaceToolbarPlugins.Clear();
        }

        public override Guid Id => PluginId;

        public override Guid SharedNodeId => Guid.Empty;

        public override string Name => StringTable.GetString134();

        public override string Manufacturer => StringTable.GetString137();

        /// <summary>
        /// Built from the executing assembly's version each time the property is read.
        /// </summary>
        public override string VersionString => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public override bool IncludeInExport => false;

        public override Image Icon => _pluginIcon;

        public override List<ViewItemPlugin> ViewItemPlugins => this._viewItemPlugins;

        public override List<WorkSpacePlugin> WorkSpacePlugins => this._workSpacePlugins;

        public override List<WorkSpaceToolbarPlugin> WorkSpaceToolbarPlugins => this._workSpaceToolbarPlugins;

        public override List<ViewLayout> ViewLayouts => this._viewLayouts;
    }
}
