using System;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.DocumentTracking;
using Oblatix.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Holders;
[assembly: AssemblyInfo(@"PluginCreationTime: 12/08/2021 8:20:56 AM (UTC)
PluginBuildVersion: 3.8.4
PluginCreator: 00000000-0000-0000-0000-000000000000
ManicTimeVersion: 3.8.4.0
PluginCreatorEmail: plugin.author@mail.example
PluginCreatorName: Jordan Smith
PluginId: 19efc450-90c2-4631-849b-f38562e5e95a
PluginName: AutoCAD")]

namespace Holders
{
	internal class AssemblyInfoAttribute : Attribute
	{
		public AssemblyInfoAttribute(string str)
		{
		}
	}
}
