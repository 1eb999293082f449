// Stand-in for the Microsoft.Web.WebView2 package, whose browser runtime is Windows-only: it fetches pages over HTTP, shows their text with clickable links and raises the events that Desktop.cs handles.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
	public class WebView2RuntimeNotFoundException : Exception { }

	public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }

	public class CoreWebView2Environment
	{
		/// <summary>
		/// Always returns this fixed text. The library returns the installed runtime's version and
		/// throws WebView2RuntimeNotFoundException when no runtime is installed, so that failure
		/// path never happens here.
		/// </summary>
		public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) => "stand-in";

		/// <summary>
		/// Both folders are ignored, and the environment is ready at once.
		/// </summary>
		public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) => Task.FromResult(new CoreWebView2Environment());
	}

	public class CoreWebView2Settings
	{
		/// <summary>
		/// These settings are only stored; nothing in this stub reads them.
		/// </summary>
		public bool IsWebMessageEnabled { get; set; } = true;
		public bool AreHostObjectsAllowed { get; set; } = true;
		public bool AreDevToolsEnabled { get; set; } = true;
		public bool IsStatusBarEnabled { get; set; } = true;
	}

	public class CoreWebView2NavigationStartingEventArgs : EventArgs
	{
		public string Uri { get; internal set; }
		public bool IsUserInitiated { get; internal set; }
		public bool Cancel { get; set; }
	}

	public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
	{
		public string Uri { get; internal set; }
		public bool IsUserInitiated { get; internal set; }
		public bool Handled { get; set; }
	}

	public class CoreWebView2NavigationCompletedEventArgs : EventArgs
	{
		public bool IsSuccess { get; internal set; }
		public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
	}

	public class CoreWebView2
	{
		readonly LinkLabel page = new LinkLabel { Dock = DockStyle.Fill, AutoSize = false, BackColor = Color.White };
		Uri current;

		public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
		public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
		public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
		public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
		public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

		internal CoreWebView2(Control view)
		{
			page.LinkClicked += (sender, e) => Follow((string)e.Link.LinkData);
			view.Controls.Add(page);
		}

		public void Navigate(string uri) => Load(uri, false);

		private void Follow(string attributes)
		{
			string uri = Resolve(attributes, "href");
			if (Attribute(attributes, "target") == "_blank")
			{
				CoreWebView2NewWindowRequestedEventArgs request = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, IsUserInitiated = true };
				NewWindowRequested?.Invoke(this, request);
				if (request.Handled) return;
			}
			Load(uri, true);
		}

		private async void Load(string uri, bool userInitiated)
		{
			CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = userInitiated };
			NavigationStarting?.Invoke(this, starting);
			string html = null;
			CoreWebView2WebErrorStatus failure = CoreWebView2WebErrorStatus.OperationCanceled;
			if (!starting.Cancel)
				try
				{
					using (WebClient client = new WebClient { Encoding = Encoding.UTF8 }) html = await client.DownloadStringTaskAsync(uri);
				}
				catch (WebException ex) { failure = ex.Response == null ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.Unknown; }
			if (html == null)
			{
				NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = failure });
				return;
			}
			current = new Uri(uri);
			// Block tags start a new line, <a> becomes a link over its text and other tags are dropped; white space folds.
			StringBuilder text = new StringBuilder();
			List<LinkLabel.Link> links = new List<LinkLabel.Link>();
			string opened = null;
			int from = 0, start = 0;
			foreach (Match tag in Regex.Matches(html, @"<(/?)(\w+)([^>]*)>"))
			{
				string words = WebUtility.HtmlDecode(Regex.Replace(html.Substring(from, tag.Index - from), @"\s+", " "));
				text.Append(AtLineStart(text) ? words.TrimStart() : words);
				from = tag.Index + tag.Length;
				string name = tag.Groups[2].Value.ToLowerInvariant();
				if (name == "a" && tag.Groups[1].Value == "")
				{
					opened = tag.Groups[3].Value;
					start = text.Length;
				}
				else if (name == "a" && opened != null)
				{
					links.Add(new LinkLabel.Link(start, text.Length - start, opened));
					opened = null;
				}
				else if (name == "iframe") FrameNavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs { Uri = Resolve(tag.Groups[3].Value, "src") });
				else if (!AtLineStart(text) && Regex.IsMatch(name, "^(br|p|div|h[1-6]|li|tr)$")) text.Append('\n');
			}
			page.Text = text.Append(WebUtility.HtmlDecode(html.Substring(from))).ToString();
			page.Links.Clear();
			foreach (LinkLabel.Link link in links) page.Links.Add(link);
			NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
		}

		private static bool AtLineStart(StringBuilder text) => text.Length == 0 || text[text.Length - 1] == '\n';

		private string Resolve(string attributes, string name) => new Uri(current, Attribute(attributes, name)).AbsoluteUri;

		private static string Attribute(string attributes, string name) => WebUtility.HtmlDecode(Regex.Match(attributes, name + "\\s*=\\s*[\"']([^\"']*)").Groups[1].Value);
	}
}

namespace Microsoft.Web.WebView2.WinForms
{
	public class WebView2 : Control
	{
		public CoreWebView2 CoreWebView2 { get; private set; }

		/// <summary>
		/// The environment argument is ignored and the call completes at once. The library's
		/// version starts a browser process and can fail.
		/// </summary>
		public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
		{
			if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
			return Task.CompletedTask;
		}
	}
}
