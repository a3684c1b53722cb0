using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CodeModel.Blockly.Virtual;
using CodeModel.Updater.Diff;
using Eto.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Clipboard = Eto.Forms.Clipboard;

namespace CodeModel.Blockly.Blockly.Events
{
	public class BrowserNativeHandler
	{
		public readonly WebView browser;

		private int eventCount = 0;

		public bool EventRaisingEnabled { get; set; }

		/// <summary>
		/// Nesting depth of BlocklyEventsDisableWhile, changed only inside the UI dispatch there.
		/// </summary>
		private int BlocklyEventsDisableWhileCounter;

		public string lastEventType { get; set; }

		public bool OnWelcomeScreen { get; set; } = true;

		private string pre = "http://";

		// Originally we used to call window.external... to forward the event to the native C# thread. Since Eto 2.2.5 WebView onExecuteScript callback has become blocked,
		// so instead we just request a navigate to a URL path that describes the data. Because Eto only gives us the URL once it has navigated, we split this up over multiple navigates. First
		// we tell it how many segments are coming, then each segment
		private int segmentCount = 1;
		/// <summary>
		/// Counts segments received for the current payload and goes back to 0 after the last one.
		/// segmentCount keeps its value until the next length command.
		/// </summary>
		private int segmentIndex = 0;
		private StringBuilder segmentBuilder = new StringBuilder();

		public BrowserNativeHandler(WebView browser)
		{
			this.browser = browser;
			BProject.IEVersion = BProject.DetectIEVersion();

			// Both handlers see every navigation; each returns early by OnWelcomeScreen, so only
			// one of them acts.
			browser.DocumentLoading += WelcomeBrowser_ProcessCommand;
			browser.DocumentLoaded += WelcomeBrowser_DocumentLoaded;
			browser.DocumentLoading += BlocklyBrowser_ProcessCommand;
		}

		// this callback triggered when we should start to listen for events
		public void StartEventRaisingEnabled()
		{
			EventRaisingEnabled = true;
		}

		private void WelcomeBrowser_DocumentLoaded(object sender, WebViewLoadedEventArgs e)
		{
			if (!OnWelcomeScreen)
			{
				return;
			}

			LoadWelcomeScreenLatestNews();
		}

		public void SetWelcomeScreenHeader()
		{
			var html = new StringBuilder();

			if (!BProject.BrowserVersionIsValid)
			{
				html.Append($"<p>Detected Internet Explorer {BProject.IEVersionReadable}</p>");
				html.Append(
					"<p>This version of IE is not supported. Please upgrade to IE 9 or higher, by clicking on the following link:</p>");
				html.Append(
					"<p><a href='#' onclick=nativeNavigate('https://www.microsoft.com/en-gb/download/internet-explorer.aspx')>https://www.microsoft.com/en-gb/download/internet-explorer.aspx</a></p>");
				html.Append(
					"<p>Once updated, please re-open Waveform in order to be able to access the editor.</p>");
			}
			else
			{
				if (BProject.saveSession.DefaultProjectOpen)
				{
					html.Append(
						"<p>The default project sample has been found and loaded. Click on one of the workspaces to the right to view it in the block editor, ");
					html.Append(
						"then click on a block to see the generated model in the 3d view. If you make any edits to this project, ");
					html.Append(
						"then when you save you will be asked to specify a new project location. Alternatively you can:</p>");
				}
				html.Append("<p>Start a New empty project by clicking on <code>File -> New Project</code></p>");
				html.Append("<p>Open an existing project by clicking on <code>File -> Open Project</code></p>");
				html.Append("<p>Open a recent project by clicking on <code>File -> Recent Files</code></p>");
				html.Append(
					"<p>Note: Sample and Tutorial Projects can be found in the installation directory");

				if (BProject.saveSession.DefaultProjectOpen)
				{
					html.Append(
						$", which is <code>{System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(BProject.Instance.project.SolutionDir))}</code></p>");
				}

				html.Append(
					$"<p>Detected Internet Explorer {BProject.IEVersionReadable}</p>");
			}

			Application.Instance.Invoke(() =>
			{
				// Backslashes are escaped before quotes so the backslashes added for quotes are
				// not doubled, e.g. say "hi" becomes say \"hi\" inside the JS string literal.
				var stringVal = html.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"");
				browser.ExecuteScript($"insertHeaderHtml(\"{stringVal}\")");
			});
		}

		private void LoadWelcomeScreenLatestNews()
		{
			// Runs as a background thread so the download never holds up the UI or keeps the
			// process alive; the script call is sent back through Application.Instance.Invoke.
			var t = new System.Threading.Thread(async () =>
			{
				var html = await GetLatestNews();
				if (string.IsNullOrWhiteSpace(html))
				{
					return;
				}

				Application.Instance.Invoke(() =>
				{
					var htmlString = html.Replace("\\", "\\\\").Replace("\"", "\\\"");
					browser.ExecuteScript($"insertLatestNewsHtml(\"{htmlString}\")");
				});
			})
			{
				IsBackground = true
			};

			t.Start();
		}

		private async Task<string> GetLatestNews()
		{
			try
			{
				using (HttpClient client = new HttpClient())
				{
					// ConfigureAwait(false) keeps the continuation off any captured context.
					var jsonData = await client.GetStringAsync(Constants.GetLatestNewsServerPath("win")).ConfigureAwait(false);

					if (string.IsNullOrWhiteSpace(jsonData))
					{
						return null;
					}

					// Expects an array of [id, subject, url] arrays, and the first entry is marked
					// NEW. Any network, parse or cast failure returns null, so no news is shown.
					JArray jsonArr = (JArray)JsonConvert.DeserializeObject(jsonData);
					var html = new StringBuilder();
					for (var i = 0; i < jsonArr.Count; i++)
					{
						var id = jsonArr[i][0].ToString();
						var subject = jsonArr[i][1].ToString();
						var url = jsonArr[i][2].ToString();
						html.Append(
							$"<span>{id}. </span><a href=\"#\" onclick=\"nativeNavigate('{url}')\">{subject}</a>");
						if (i == 0)
						{
							html.Append("&nbsp;<code>NEW</code>");
						}
						html.Append("<br />");
					}

					return html.ToString();
				}
			}
			catch (Exception)
			{
				return null;
			}
		}

		private void WelcomeBrowser_ProcessCommand(object sender, WebViewLoadingEventArgs e)
		{
			if (!OnWelcomeScreen)
			{
				return;
			}

			var url = e.Uri.ToString();
			if (string.IsNullOrWhiteSpace(url))
			{
				return;
			}

			if (url.StartsWith($"{pre}welcomelink/?url="))
			{
				// Cancelling keeps the WebView on the current page and only hands the link on.
				e.Cancel = true;
				OnClickLink(url.Substring(($"{pre}welcomelink/?url=").Length));
			}
		}

		public void OnClickLink(string url)
		{
			if (string.IsNullOrWhiteSpace(url))
			{
				return;
			}

			Uri uri;
			// Only absolute http or https URLs are opened, in the shell's default handler;
			// anything else is ignored.
			if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
				(uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
			{
				return;
			}

			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
		}

		private void BlocklyBrowser_ProcessCommand(object sender, WebViewLoadingEventArgs e)
		{
			if (OnWelcomeScreen)
			{
				return;
			}

			var url = e.Uri.ToString();
			if (string.IsNullOrWhiteSpace(url))
			{
				return;
			}

			// Sets how many segments the next data command arrives in; nothing is dispatched here.
			if (url.StartsWith($"{pre}length/?url="))
			{
				e.Cancel = true;
				segmentCount = int.Parse(url.Substring(($"{pre}length/?url=").Length));
			}
			else if (url.StartsWith($"{pre}log/?url="))
			{
				e.Cancel = true;
				ExtractDataFromUri(url, $"{pre}log/?url=");
			}
			else if (url.StartsWith($"{pre}loadcomplete/?url="))
			{
				e.Cancel = true;
			}
			else if (url.StartsWith($"{pre}change/?url="))
			{
				e.Cancel = true;
				// Each segment is only buffered; OnChange runs once the last segment has been
				// appended.
				if (ExtractDataFromUri(url, $"{pre}change/?url="))
				{
					OnChange(segmentBuilder.ToString());
				}
			}
			else if (url.StartsWith($"{pre}copy/?url="))
			{
				e.Cancel = true;
				if (ExtractDataFromUri(url, $"{pre}copy/?url="))
				{
					OnCopy(segmentBuilder.ToString());
				}
			}
			else if (url.StartsWith($"{pre}paste/?url="))
			{
				e.Cancel = true;
				OnPaste();
			}
			else if (url.StartsWith($"{pre}rename/?url="))
			{
				e.Cancel = true;
				if (ExtractDataFromUri(url, $"{pre}rename/?url="))
				{
					JArray jsonArr = (JArray)JsonConvert.DeserializeObject(segmentBuilder.ToString());
					// The rename payload is a JSON array [oldName, newName]; any other length is
					// ignored.
					if (jsonArr.Count == 2)
					{
						OnRename(jsonArr[0].ToString(), jsonArr[1].ToString());
					}
				}
			}
			else if (url.Contains("?url="))
			{
				int qs = url.IndexOf("?url=");
				var b64UrlStr = url.Substring(qs + ("?url=").Length);
				string decodedUrl = DecodeUrlBase64(b64UrlStr);
			}
		}

		/// <summary>
		/// Appends one decoded segment and returns true once segmentCount segments are in
		/// segmentBuilder. The first segment clears the buffer. With segmentCount 3, the first two
		/// calls return false and the third returns true and resets the index.
		/// </summary>
		private bool ExtractDataFromUri(string addr, string start)
		{
			var b64UrlStr = addr.Substring((start).Length);
			string decodedUrl = DecodeUrlBase64(b64UrlStr);

			if (segmentIndex == 0)
			{
				segmentBuilder.Clear();
			}

			segmentBuilder.Append(decodedUrl);
			segmentIndex++;

			if (segmentIndex >= segmentCount)
			{
				segmentIndex = 0;
				return true;
			}

			return false;
		}

		private static string DecodeUrlBase64(string str)
		{
			// Maps the URL-safe alphabet back to standard base64 and restores the padding, e.g. a
			// length of 6 (mod 4 = 2) gets "==". A length of 1 mod 4 is not valid and
			// FromBase64String throws. ASCII decoding turns bytes above 0x7F into '?'.
			var replaced = str.Replace('_', '/').Replace('-', '+');
			switch ((str.Length % 4))
			{
				case 2: replaced += "=="; break;
				case 3: replaced += "="; break;
			}
			var conv = Convert.FromBase64String(replaced);
			return Encoding.ASCII.GetString(conv);
		}

		private void OnCopy(string xml)
		{
			if (string.IsNullOrWhiteSpace(xml))
			{
				return;
			}

			// when copy from the workspace you only get a xml tag back around the copied block
			// when copying from the toolbox you get a xml tag inside which there will be multiple <block tags
			// when you close waveform our xml parse functions require the <xml xmlns="http://www.w3.org/1999/xhtml"> tag
			var doc = System.Xml.Linq.XDocument.Parse(xml);
			// A bare block root is wrapped in an xml element carrying the same namespace, so the
			// clipboard text always has an xml root.
			var elem = doc.FirstNode as System.Xml.Linq.XElement;
			if (elem.Name.LocalName.ToLower() != "xml")
			{
				var ns = elem.Attribute("xmlns").Value;
				elem.SetAttributeValue("xmlns", null);
				xml = $"<xml xmlns=\"{ns}\">{xml}</xml>";
			}

			BProject.Instance.UIDispatchAction(() =>
			{
				Clipboard.Instance.Text = xml;
			});
		}

		private void OnPaste()
		{
			BProject.Instance.UIDispatchAction(() =>
			{
				var xml = Clipboard.Instance.Text;

				if (string.IsNullOrWhiteSpace(xml))
				{
					// user has nothing in the clipboard
					return;
				}

				// Single quotes are escaped as well, and backslashes go first so that added
				// escapes are not doubled.
				var xmlAsStringArg = string.IsNullOrEmpty(xml) ? "" : xml.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");
				var jsEventHandlerCall = $"pasteXml(\"{xmlAsStringArg}\")";
				browser.ExecuteScript(jsEventHandlerCall);
			});
		}

		public void OnRename(string oldName, string newName, bool updateJSIfIsActiveWorkspace = false)
		{
			var inst = BProject.Instance;

			// Cancels any processing pass in flight before the trees are changed.
			inst.Master.processBlocklyThreadCancelToken?.Cancel();

			// I don't know why it is critical that we use the Windows UI Dispatcher for this, but if you don't then you will get a Sum of all Exceptions error
			// because Blockly itself is trying to update it's UI and does not like being blocked
			inst.UIDispatchAction(() =>
			{
				inst.UIToggleEnabled(false);

				// Starts at the selected tree and is lowered to the earliest tree the rename
				// touched; trees from that index on are marked dirty.
				var minDirtyTreeIndex = new SandboxLib.GUI.Obj<int>(inst.Master.SelectedTreeIndex);
				var manager = new VirtualBlockManager();

				manager.CommitTransaction(() => PerformRenameTransaction(oldName, newName, manager, minDirtyTreeIndex, updateJSIfIsActiveWorkspace));

				inst.Master.SetIsDirtyPoint(minDirtyTreeIndex.Value, 0);
				inst.Master.newBlocklyUserChangesNeedProcessing = true;
				inst.UIToggleEnabled(true);
				// blockly may not expect us to change own model dependent on big object or container block, so as a precaution we 
				// mark everything as dirty so that they can re-generate their dependencies
				BProject.UserSelection.SetAllSelectedDirty(); // blockly could of resulted in a different model being generated

			});
		}

		/// <summary>
		/// Visits every tree. Timeline workspaces rename the variable. Export items whose
		/// ProcessName or UVName equals oldName exactly are updated and saved.
		/// </summary>
		private static void PerformRenameTransaction(string oldName, string newName, VirtualBlockManager manager, SandboxLib.GUI.Obj<int> minDirtyTreeIndex, bool updateJSIfIsActiveWorkspace)
		{
			// in this context we want to commit the properties directly. We don't need to worry about input generation because our method
			// does not affect the available params
			var inst = BProject.Instance;
			for (var i = 0; i < inst.Master.Trees.Count; i++)
			{
				var tree = inst.Master.Trees[i];
				var item = inst.Master.GetItemFor(tree);

				if (item is Models.TimelineItem)
				{
					var workspace = manager.GetWorkspace(tree);
					if (workspace.RenameVariable(oldName, newName, updateJSIfIsActiveWorkspace))
					{
						// value changes to the first block require us to recompile from the lowest index
						minDirtyTreeIndex.Value = Math.Min(i, minDirtyTreeIndex.Value);
					}
				}
				else if (item is Models.ExportItem)
				{
					var exportItem = item as Models.ExportItem;
					var updated = false;
					if (exportItem.ExportInfo.ProcessName == oldName)
					{
						exportItem.ExportInfo.ProcessName = newName;
						updated = true;
					}

					if (exportItem.ExportInfo.UVName == oldName)
					{
						exportItem.ExportInfo.UVName = newName;
						updated = true;
					}

					if (updated)
					{
						minDirtyTreeIndex.Value = Math.Min(i, minDirtyTreeIndex.Value);
						exportItem.Save(true);
					}
				}
			}
		}

		private void OnChange(string eventJson)
		{
			// Serialize Json string to Object
			// https://stackoverflow.com/questions/20032053/serializing-polymorphic-types-concrete-subclasses-of-a-base-object-with-json-n#20054818
			var jsonO = (JObject)JsonConvert.DeserializeObject(eventJson);

			// The type is lowercased before matching. Unknown types throw NotImplementedException.
			// Change events not on a field, and UI events other than "selected", produce no event
			// but are still counted.
			var type = ((string)jsonO["type"]).ToLower();
			if (!EventRaisingEnabled)
			{
				return;
			}

			BlocklyEvent ev = null;

			switch (type)
			{
				case "create":
					var createData = ((JToken)jsonO).ToObject<BlocklyEventsCreate>();
					ev = new CreateBlockEvent(this, createData);
					break;
				case "delete":
					var deleteData = ((JToken)jsonO).ToObject<BlocklyEventsDelete>();
					ev = new DeleteBlockEvent(this, deleteData);
					break;
				case "change":
					var changeData = ((JToken)jsonO).ToObject<BlocklyEventsChange>();
					if (changeData.element == "field")
					{
						ev = new ChangeBlockFieldValueEvent(this, changeData);
					}
					break;
				case "move":
					var moveData = ((JToken)jsonO).ToObject<BlocklyEventsMove>();
					ev = new BlockMovedEvent(this, moveData);
					break;
				case "ui":
					var UIData = ((JToken)jsonO).ToObject<BlocklyEventsUI>();
					if (UIData.element == "selected")
					{
						ev = new BlockSelectedEvent(this, UIData);
					}
					break;
				default:
					throw new NotImplementedException(type);
			}

			if (BProject.Instance.Master?.SelectedTree == null)
			{
				// It's possible that the event was sent too late and the workspace closed and user nulled
				// the selected item/tree
				return;
			}

			if (ev != null)
			{
				// Events are queued on the selected tree and applied later by processing, which
				// the flag requests; autosave starts too.
				BProject.Instance.Master.SelectedTree.queuedEvents.Enqueue(ev);
				BProject.Instance.Master.newBlocklyUserChangesNeedProcessing = true;
				BProject.saveSession.StartAutosave();
			}

			eventCount++;
			lastEventType = type;
		}

		public void BlocklyEventsEnable()
		{
			BProject.Instance.UIDispatchAction(() =>
			{
				browser.ExecuteScript($"Blockly.Events.enable();");
			});
		}

		public void BlocklyEventsDisable()
		{
			BProject.Instance.UIDispatchAction(() =>
			{
				browser.ExecuteScript($"Blockly.Events.disable();");
			});
		}

		public void BlocklyEventsDisableWhile(Action action)
		{
			// Runs the action on the UI thread and waits, so it has finished when this returns.
			// Only the outermost call disables and re-enables Blockly events.
			BProject.Instance.UIDispatchActionAndWait(() =>
			{
				// App variable to count how many BlocklyEventsDisableWhile are doing their job. As this is nestable, the counter allows
				// us to ensure that we don't call BlocklyEventsEnable too soon
				if (BlocklyEventsDisableWhileCounter == 0)
				{
					BlocklyEventsDisable();
				}

				BlocklyEventsDisableWhileCounter++;
				action();
				BlocklyEventsDisableWhileCounter--;

				if (BlocklyEventsDisableWhileCounter == 0)
				{
					BlocklyEventsEnable();
				}
			});
		}
	}
}
