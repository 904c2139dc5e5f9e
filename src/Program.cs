using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Windows.Forms;

namespace VelraDex
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			var settings_file = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json")));
			var credential = settings_file["Credential"].ToObject<Credential>();
			var settings = settings_file["Settings"].ToObject<SettingsInfo>();

			Form1.credential = credential;
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new RestoreNavigator(credential, settings));
		}
	}
}
