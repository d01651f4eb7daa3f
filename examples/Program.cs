// The start: does the client's part for the plug-in on the SDK stand-in, and no more.
// Usage: mono GalbeLor.Example.exe [video file used as the cameras' recording]
using System;
using System.Collections.Generic;
using GalbeLor;
using VideoOS.Platform.Client;
using VideoOS.Platform.Util;

namespace GalbeLor.Example
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			// A connected Smart Client.
			Environment.SetEnvironmentVariable(StandInSettings.Environment, "SmartClient");
			// Passing null removes the variable, so the example always runs connected, even if the
			// shell has it set.
			Environment.SetEnvironmentVariable(StandInSettings.Offline, null);
			if (args.Length > 0)
				Environment.SetEnvironmentVariable(StandInSettings.Recordings, args[0]);

			var definition = new GalbeLorDefinition();
			definition.Init();
			Console.WriteLine("Plug-in: " + definition.Name + " " + definition.Id + " " + definition.VersionString);
			foreach (WorkSpacePlugin workSpace in definition.WorkSpacePlugins)
				Console.WriteLine("Workspace: " + workSpace.Name + " " + workSpace.Id);
			foreach (ViewItemPlugin viewItem in definition.ViewItemPlugins)
				Console.WriteLine("View item: " + viewItem.Name + " " + viewItem.Id);
			foreach (WorkSpaceToolbarPlugin toolbar in definition.WorkSpaceToolbarPlugins)
				Console.WriteLine("Toolbar: " + toolbar.Name + " " + toolbar.Id);
			foreach (ViewLayout layout in definition.ViewLayouts)
				Console.WriteLine("Layout: " + layout.DisplayName + " " + layout.Id);

			int failures = 0;
			// Keyed by step name, so with several plug-ins of one kind only the last Close per
			// kind is kept. The closes run after every init step.
			var started = new Dictionary<string, Action>();
			foreach (WorkSpacePlugin workSpace in definition.WorkSpacePlugins)
				failures += Step("workspace Init", () =>
				{
					workSpace.Init();
					Console.WriteLine("  view " + workSpace.ViewAndLayoutItem.Name + ": " + workSpace.ViewAndLayoutItem.Layout.Length + " item(s), item 0 is " + workSpace.ViewAndLayoutItem.ViewItemId(0));
					// Registered only after Init and the printout succeed, so a workspace whose
					// Init threw is never closed.
					started["workspace Close"] = workSpace.Close;
				});
			foreach (WorkSpaceToolbarPlugin toolbar in definition.WorkSpaceToolbarPlugins)
				failures += Step("toolbar Init and its instance", () =>
				{
					toolbar.Init();
					// Registered before the instance is made, so the toolbar is still closed when
					// its instance fails.
					started["toolbar Close"] = toolbar.Close;
					WorkSpaceToolbarPluginInstance instance = toolbar.GenerateWorkSpaceToolbarPluginInstance();
					instance.Init(null);
					Console.WriteLine("  toolbar instance: " + instance.Title);
				});
			foreach (ViewItemPlugin viewItem in definition.ViewItemPlugins)
			{
				failures += Step("view item Init", () =>
				{
					viewItem.Init();
					started["view item Close"] = viewItem.Close;
				});
				// If the control type can't load, the exception surfaces inside Step and is
				// counted, and the run goes on.
				failures += Step("view item manager and its control", () => CreateControl(viewItem));
			}

			foreach (KeyValuePair<string, Action> close in started)
				failures += Step(close.Key, close.Value);
			definition.Close();
			Console.WriteLine(failures + " step(s) failed");
			// Failures show only in the printed count. The exit code is 0 either way.
			return 0;
		}

		// Kept apart: the control is WPF, so under Mono this method can't even start.
		private static void CreateControl(ViewItemPlugin viewItem)
		{
			ViewItemManager manager = viewItem.GenerateViewItemManager();
			ViewItemWpfUserControl control = manager.GenerateViewItemWpfUserControl();
			control.Init();
			Console.WriteLine("  control: " + control.GetType().FullName);
			control.Close();
		}

		/// <summary>
		/// Returns 1 for any exception and 0 otherwise, so summing the results counts failed steps.
		/// </summary>
		private static int Step(string name, Action action)
		{
			try
			{
				action();
				Console.WriteLine(name + ": done");
				return 0;
			}
			catch (Exception ex)
			{
				Console.WriteLine(name + ": failed: " + ex.GetType().Name + ": " + ex.Message);
				return 1;
			}
		}
	}
}
