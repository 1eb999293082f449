/*
 * Runs end-to-end xUnit tests of the Desktop form. Each test builds the form by reflection with an
 * install folder, then pumps the Windows Forms message loop until the stub browser's page or the
 * status label shows the expected text. Open installs a WindowsFormsSynchronizationContext first,
 * so continuations awaited inside the form are posted back to the test thread, where Until runs
 * them through Application.DoEvents. Page reads the LinkLabel that the stub adds as the WebView2's
 * first child. Field reads private fields by name, so renaming status, origin or host in the form
 * breaks these tests.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Each test opens the Desktop form as Main would, with an install folder: stubs/, or a temporary one with its own host script.
public class DesktopTests
{
	/// <summary>
	/// Goes four folders up from the test binaries, so the stubs folder is only found if the build
	/// output stays at that depth.
	/// </summary>
	static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

	[Fact]
	public void OpensThePanel()
	{
		string data = Temporary();
		string docker = Path.Combine(data, "Programs", "DockerDesktop");
		Directory.CreateDirectory(Path.Combine(docker, "resources", "bin"));
		File.WriteAllText(Path.Combine(docker, "Docker Desktop.exe"), "");
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
		Form desktop = Open(Stubs);
		// The variable is cleared right after Open, so only what the form reads while it is built
		// and shown sees the temporary folder.
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
		// The form runs inside the test process, so the panel should report this process's id.
		Until(() => Page(desktop).Contains("Desktop process id: " + Process.GetCurrentProcess().Id));
		Assert.Contains("Docker Desktop: " + Path.Combine(docker, "Docker Desktop.exe"), Page(desktop));
		Assert.False(Field<Label>(desktop, "status").Visible);
		desktop.Close();
	}

	[Fact]
	public void KeepsTheBrowserOnThePanel()
	{
		Form desktop = Open(Stubs);
		Until(() => Page(desktop).Contains("Path asked for: /"));
		CoreWebView2 core = desktop.Controls.OfType<WebView2>().Single().CoreWebView2;
		int completed = 0;
		core.NavigationCompleted += (sender, e) => completed++;
		// Counts completions from this point on, so the wait below ends after this first
		// navigation. The https address on the origin's port must leave the status label hidden.
		core.Navigate("https://localhost:" + Field<Uri>(desktop, "origin").Port + "/");
		Until(() => completed == 1);
		Assert.False(Field<Label>(desktop, "status").Visible);
		// Appending "projects" assumes origin ends with a slash.
		core.Navigate(Field<Uri>(desktop, "origin") + "projects");
		Until(() => Page(desktop).Contains("Path asked for: /projects"));
		desktop.Close();
	}

	[Fact]
	public void ShowsHostStatusAndStartFailures()
	{
		// This host prints a line and keeps running because stdin stays open.
		ShowsStatus(Host("console.log('Waiting for Docker to start'); process.stdin.resume();"), "Waiting for Docker to start");
		// An empty folder has no host script or runtime, so starting the host fails.
		ShowsStatus(Temporary(), "could not start\n\nRun setup.cmd to check Node.js and Docker, then reopen SquadHarbor.");
		ShowsStatus(Host("console.error('port 80 is taken'); process.exit(1);"), "could not start\n\nport 80 is taken");
		ShowsStatus(Host("console.log('SQUADHARBOR_READY http://localhost:1234/'); process.stdin.resume();"), "could not start\n\nThe local host returned an invalid address.");
	}

	[Fact]
	public void ClosingTheWindowEndsTheHost()
	{
		Form desktop = Open(Stubs);
		Until(() => Page(desktop).Contains("Path asked for: /"));
		// The id is read before Close, and then the process list is polled until no process has
		// that id.
		int id = Field<Process>(desktop, "host").Id;
		desktop.Close();
		Until(() => Process.GetProcesses().All(process => process.Id != id));
	}

	[Fact]
	public void ApplyUpdateClosesTheWindow()
	{
		Form desktop = Open(Stubs);
		Until(() => Page(desktop).Contains("Path asked for: /"));
		desktop.Controls.OfType<WebView2>().Single().CoreWebView2.Navigate(Field<Uri>(desktop, "origin") + "update");
		Until(() => desktop.IsDisposed);
	}

	static Form Open(string install)
	{
		SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		// Desktop is looked up by name in the assembly that defines WebView2. Its non-public
		// constructor takes the install folder.
		Form desktop = (Form)Activator.CreateInstance(typeof(WebView2).Assembly.GetType("Desktop"), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { install }, null);
		desktop.Show();
		return desktop;
	}

	static void ShowsStatus(string install, string text)
	{
		Form desktop = Open(install);
		Until(() => Field<Label>(desktop, "status").Text.EndsWith(text));
		desktop.Close();
	}

	static string Host(string script)
	{
		string install = Temporary();
		Directory.CreateDirectory(Path.Combine(install, "scripts"));
		Directory.CreateDirectory(Path.Combine(install, ".runtime", "windows-x64"));
		File.WriteAllText(Path.Combine(install, "scripts", "launch-host.mjs"), script);
		// Each temporary install gets its own copy of the runtime executable from stubs.
		File.Copy(Path.Combine(Stubs, ".runtime", "windows-x64", "node.exe"), Path.Combine(install, ".runtime", "windows-x64", "node.exe"));
		return install;
	}

	static string Temporary() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

	static T Field<T>(Form desktop, string name) => (T)desktop.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(desktop);

	static string Page(Form desktop)
	{
		WebView2 web = desktop.Controls.OfType<WebView2>().SingleOrDefault();
		// Returns empty until the WebView2 exists, is visible and holds the stub's page control.
		return web != null && web.Visible && web.Controls.Count > 0 ? web.Controls[0].Text : "";
	}

	static void Until(Func<bool> done)
	{
		// Polls every 10 ms and fails the test once 20 seconds have passed.
		for (Stopwatch watch = Stopwatch.StartNew(); !done(); Thread.Sleep(10))
		{
			Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "Timed out");
			Application.DoEvents();
		}
	}
}
