/*
 * On Awake, resets the static StartupSettings to defaults, overrides them from the viewer.config
 * XML in the streaming assets folder, and marks them initialized. Helper.Load opens the file as a
 * stream: through a blocking UnityWebRequest on Android and File.Open elsewhere. It then uses
 * reflection to assign each child element's text to the public static StartupSettings property
 * named by that element's name attribute.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

using aux;
using UnityEngine;
using UnityEngine.Networking;

namespace config
{
	public sealed class StartupSettingsManager : MonoBehaviour
	{
		public const string ConfigurationFileName = "viewer.config";
		public const string spellChekerConfigFileName = "spell.cheker.config";


		private void Awake()
		{
			// default values
			StartupSettings.StartUpAction = StartupSettings.StartUpActionEnum.ShowProjectsWindow;
			StartupSettings.Revision = "0";
			StartupSettings.RevisionHash = string.Empty;
			StartupSettings.IsBinaryConsolidated = true;
			StartupSettings.Language = Evvirel.LanguageId.None;
			StartupSettings.RunDorviLin = false;
			StartupSettings.HaveBeenInitialized = false;
			StartupSettings.IsRetinaForciblyActivated = false;
			StartupSettings.UIScale = 1f;

			// load from file
			var path = Path.Combine(PlatformHelperShared.StreamingAssetsPath, ConfigurationFileName);
			// Values from the file override the defaults above; a missing or unreadable file
			// leaves the defaults in place.
			Helper.Load(path);

			// When IsBinaryConsolidated is true, RunDorviLin is forced to false even if the file
			// set it to true.
			if (StartupSettings.IsBinaryConsolidated)
			{
				StartupSettings.RunDorviLin = false;
			}

			// Set after loading, so it is true even if loading failed or the file set it to false.
			StartupSettings.HaveBeenInitialized = true;

			LogAfterAppStarts.Log("Loaded startup settings:\n    " + StartupSettings.ToString2());
		}
	}

	// helper implementation
	static class Helper
	{
		public static void Load(string path)
		{
			Stream stream = null;
			try
			{
				if (Application.platform == RuntimePlatform.Android)
				{
					// On Android the streaming assets path is read through a web request, so it is
					// turned into a URI first.
					if (!ProjectHelperShared.IsUri(path))
					{
						path = ProjectHelperShared.ToUri(path);
					}
					using (var webRequest = new UnityWebRequest(path))
					{
						webRequest.downloadHandler = new DownloadHandlerBuffer();
						webRequest.SendWebRequest();
						// This busy-wait blocks Awake until the request finishes.
						while (!webRequest.isDone)
						{
						}
						// An error is only logged and the code continues. If data is null, the
						// MemoryStream constructor throws and the catch below leaves stream null.
						if (!string.IsNullOrEmpty(webRequest.error))
						{
							Debug.LogError("an error occurred while opening: '" + path + "'");
						}
						var bytes = webRequest.downloadHandler.data;
						stream = new MemoryStream(bytes);
						Debug.Log(string.Format("load file: {0}, size: {1}", path, bytes?.Length));
					}
				}
				else
				{
					stream = File.Open(path, FileMode.Open, FileAccess.Read);
				}
			}
			catch (System.Exception ex)
			{
				Debug.LogException(ex);
				stream = null;
			}

			// Load returns at once on a null stream; otherwise the stream is disposed after
			// parsing.
			Load(stream);
			stream?.Dispose();
		}

		private static void Load(Stream stream)
		{
			if (stream == null)
			{
				return;
			}

			try
			{
				// init xml
				var xmlReaderSettings = new XmlReaderSettings();
				xmlReaderSettings.IgnoreWhitespace = true;
				xmlReaderSettings.IgnoreComments = true;

				// DTD processing is prohibited, and whitespace and comment nodes are skipped, so
				// only element children need to be handled.
				var xmlReader = XmlReader.Create(new XmlTextReader(stream) { DtdProcessing = DtdProcessing.Prohibit }, xmlReaderSettings);

				var xmlDoc = new XmlDocument();
				xmlDoc.Load(xmlReader);

				var mainNode = xmlDoc.DocumentElement;

				var type = typeof(StartupSettings);
				foreach (XmlNode node in mainNode.ChildNodes)
				{
					try
					{
						// extract
						var name = node.Attributes["name"].Value;
						// get the property
						PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
						if (property != null)
						{
							// Enum text goes through Enum.Parse, which is case-sensitive in this
							// overload. Other text is converted with the invariant culture, so
							// decimals must use a dot.
							var value = property.PropertyType.IsEnum
										 ? System.Enum.Parse(property.PropertyType, node.InnerText)
										 : System.Convert.ChangeType(node.InnerText, property.PropertyType, CultureInfo.InvariantCulture);
							// SetValue on a static property ignores its target argument, so
							// passing the Type object here has no effect.
							property.SetValue(type, value, null);
						}
						else
						{
							Debug.LogWarningFormat("Can't find property '{0}' in type '{1}'", name, type.Name);
						}
					}
					catch (System.Exception ex)
					{
						Debug.LogException(ex);
					}
				}
			}
			catch (System.Exception ex)
			{
				// Failures that affect the whole document, such as malformed XML, are reported
				// through DebugConsole and leave the remaining settings unread.
				DebugConsole.LogError("{0}", ex);
			}
		}
	}
}
