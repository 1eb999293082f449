/*
 * Runs one desktop window per project folder: it starts a Node host script as a child process,
 * waits for it to print a loopback address, and then shows that address in a WebView2 control
 * limited to that origin. Main builds a mutex name from a SHA-256 hash of the uppercased parent
 * folder path. A second launch brings the existing window forward and exits. StartHost reads the
 * child's output on background threads and hands each line to the UI thread through Post, where it
 * opens the panel, closes the form or updates the status label. Closing the form closes the
 * child's standard input.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

sealed class Desktop : Form
{
	/// <summary>
	/// The trailing space is part of the prefix, so the text after it is exactly the address passed
	/// to OpenPanel.
	/// </summary>
	const string Ready = "SQUADHARBOR_READY ";
	const string ApplyUpdate = "SQUADHARBOR_APPLY_UPDATE";
	readonly string project;
	readonly Label status;
	Process host;
	/// <summary>
	/// Stays null until OpenPanel accepts an address; while it is null, "Waiting" lines from the
	/// host update the status label.
	/// </summary>
	Uri origin;
	/// <summary>
	/// Written from the stderr reader thread; it keeps only the latest non-blank line, which is
	/// shown if the host exits with a non-zero code.
	/// </summary>
	string lastError;

	[DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr window, int command);
	[DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);

	[STAThread]
	static void Main()
	{
		Application.EnableVisualStyles();
		// The project root is the parent of the folder that holds the executable.
		string projectPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
		string instanceId;
		// Uppercasing first makes paths that differ only in letter case give the same id;
		// BitConverter turns the hash into hyphen-separated hex.
		using (SHA256 hash = SHA256.Create()) instanceId = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(projectPath.ToUpperInvariant())));
		// launched is false when another process already owns this mutex, meaning that project is
		// already open.
		using (Mutex single = new Mutex(true, "Local\\SquadHarbor-" + instanceId, out bool launched))
		{
			if (!launched)
			{
				using (Process current = Process.GetCurrentProcess())
				foreach (Process existing in Process.GetProcessesByName(current.ProcessName))
				using (existing)
				{
					try
					{
						// Skips this process, processes with no window, and processes that share
						// the name but run a different executable; MainModule can throw for
						// processes it cannot read, and the catches below ignore those.
						if (existing.Id == current.Id || existing.MainWindowHandle == IntPtr.Zero || !string.Equals(existing.MainModule.FileName, current.MainModule.FileName, StringComparison.OrdinalIgnoreCase)) continue;
						// Command 9 is SW_RESTORE, which un-minimizes the window before it is
						// brought to the front.
						ShowWindowAsync(existing.MainWindowHandle, 9);
						SetForegroundWindow(existing.MainWindowHandle);
						break;
					}
					catch (Win32Exception) { }
					catch (InvalidOperationException) { }
				}
				return;
			}
			Application.Run(new Desktop(projectPath));
		}
	}

	private Desktop(string project)
	{
		this.project = project;
		Text = "SquadHarbor";
		ClientSize = new Size(1180, 780);
		MinimumSize = new Size(660, 470);
		StartPosition = FormStartPosition.CenterScreen;
		BackColor = Color.FromArgb(24, 28, 23);
		Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		status = new Label
		{
			Text = "Starting SquadHarbor…",
			Dock = DockStyle.Fill,
			ForeColor = Color.White,
			Font = new Font("Segoe UI", 13f),
			TextAlign = ContentAlignment.MiddleCenter,
			Padding = new Padding(36)
		};
		Controls.Add(status);
		// The host starts only after the form is shown, so its window handle exists for the
		// BeginInvoke calls in Post.
		Shown += (sender, e) => StartHost();
	}

	private void StartHost()
	{
		try
		{
			// Used as a check: it throws WebView2RuntimeNotFoundException when the runtime is
			// missing, before any process is started.
			CoreWebView2Environment.GetAvailableBrowserVersionString();
			string node = Path.Combine(project, ".runtime", "windows-x64", "node.exe");
			// Falls back to node.exe found on PATH; if that cannot be started, Process.Start
			// throws Win32Exception.
			if (!File.Exists(node)) node = "node.exe";
			ProcessStartInfo start = new ProcessStartInfo(node, "\"" + Path.Combine(project, "scripts", "launch-host.mjs") + "\" --wait --desktop-host")
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				WorkingDirectory = project,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using (Process current = Process.GetCurrentProcess()) start.EnvironmentVariables["SQUADHARBOR_DESKTOP_PID"] = current.Id.ToString();
			// Clears any inherited value, so only an install found below can set it.
			start.EnvironmentVariables.Remove("SQUADHARBOR_DOCKER_DESKTOP");
			foreach (string install in new[]
			{
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DockerDesktop"),
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Docker", "Docker")
			})
			{
				string binary = Path.Combine(install, "resources", "bin");
				string executable = Path.Combine(install, "Docker Desktop.exe");
				if (!Directory.Exists(binary) || !File.Exists(executable)) continue;
				// Puts the Docker bin folder first on the child's PATH; break means the first
				// matching install wins.
				start.EnvironmentVariables["Path"] = binary + ";" + start.EnvironmentVariables["Path"];
				start.EnvironmentVariables["SQUADHARBOR_DOCKER_DESKTOP"] = executable;
				break;
			}
			host = Process.Start(start);
			host.OutputDataReceived += (sender, e) =>
			{
				if (string.IsNullOrEmpty(e.Data)) return;
				Post(() =>
				{
					if (e.Data.StartsWith(Ready, StringComparison.Ordinal)) OpenPanel(e.Data.Substring(Ready.Length));
					else if (e.Data == ApplyUpdate) Close();
					else if (origin == null && e.Data.StartsWith("Waiting", StringComparison.Ordinal)) status.Text = e.Data;
				});
			};
			host.ErrorDataReceived += (sender, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lastError = e.Data; };
			host.BeginOutputReadLine();
			host.BeginErrorReadLine();
			ThreadPool.QueueUserWorkItem(_ =>
			{
				// Blocks a pool thread until the host exits; exit code 0 leaves the window as it
				// is.
				host.WaitForExit();
				if (host.ExitCode != 0) Post(() => ShowError(lastError ?? "The local host exited unexpectedly."));
				host.Dispose();
			});
		}
		catch (WebView2RuntimeNotFoundException)
		{
			ShowError("Run setup.cmd to install Microsoft Edge WebView2 Runtime, then reopen SquadHarbor.");
		}
		catch (Win32Exception)
		{
			ShowError("Run setup.cmd to check Node.js and Docker, then reopen SquadHarbor.");
		}
		catch (Exception ex) { ShowError(ex.Message); }
	}

	private void Post(Action callback)
	{
		// BeginInvoke throws once the window handle is gone, so callbacks that arrive after
		// closing are dropped.
		try { BeginInvoke(callback); }
		catch (InvalidOperationException) { }
	}

	private async void OpenPanel(string address)
	{
		if (!Uri.TryCreate(address, UriKind.Absolute, out Uri parsed) || parsed.Scheme != "http" || parsed.Host != "127.0.0.1" || parsed.AbsolutePath != "/" || parsed.Port < 1024 || parsed.UserInfo != "")
		{
			ShowError("The local host returned an invalid address.");
			return;
		}
		origin = parsed;
		WebView2 web = new WebView2 { Dock = DockStyle.Fill, Visible = false };
		Controls.Add(web);
		try
		{
			CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(project, ".runtime", "webview2"));
			// An await may finish after the form has closed, so each one is followed by this
			// check.
			if (IsDisposed || web.IsDisposed) return;
			await web.EnsureCoreWebView2Async(environment);
			if (IsDisposed || web.IsDisposed) return;
			CoreWebView2 core = web.CoreWebView2;
			core.Settings.IsWebMessageEnabled = false;
			core.Settings.AreHostObjectsAllowed = false;
			core.Settings.AreDevToolsEnabled = false;
			core.Settings.IsStatusBarEnabled = false;
			core.NavigationStarting += (sender, e) =>
			{
				if (IsLocal(e.Uri)) return;
				e.Cancel = true;
				// Any navigation outside the origin is cancelled; only user-initiated ones go on
				// to OpenExternal.
				if (e.IsUserInitiated) OpenExternal(e.Uri);
			};
			core.FrameNavigationStarting += (sender, e) => e.Cancel = !IsLocal(e.Uri);
			core.NewWindowRequested += (sender, e) =>
			{
				// No WebView popup windows are ever created; local popup requests are simply
				// dropped.
				e.Handled = true;
				if (e.IsUserInitiated && !IsLocal(e.Uri)) OpenExternal(e.Uri);
			};
			core.NavigationCompleted += (sender, e) =>
			{
				if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) ShowError("The desktop window could not load the local control panel. Reopen SquadHarbor to retry.");
			};
			core.Navigate(parsed.AbsoluteUri);
			status.Visible = false;
			web.Visible = true;
			web.BringToFront();
		}
		catch (Exception ex)
		{
			if (!IsDisposed) ShowError(ex.Message);
		}
	}

	private bool IsLocal(string address)
	{
		Uri candidate;
		// Only scheme, host and port are compared, so any path on the origin counts as local.
		return Uri.TryCreate(address, UriKind.Absolute, out candidate) && candidate.Scheme == origin.Scheme && candidate.Host == origin.Host && candidate.Port == origin.Port && candidate.UserInfo == "";
	}

	private void OpenExternal(string address)
	{
		Uri candidate;
		// Only https addresses without user info are opened in the default browser; anything else
		// is ignored without a message.
		if (!Uri.TryCreate(address, UriKind.Absolute, out candidate) || candidate.Scheme != "https" || candidate.UserInfo != "") return;
		try
		{
			ProcessStartInfo start = new ProcessStartInfo(candidate.AbsoluteUri);
			start.UseShellExecute = true;
			using (Process.Start(start)) { }
		}
		catch (Win32Exception) { MessageBox.Show(this, "Could not open your default browser.", Text); }
	}

	private void ShowError(string error)
	{
		// BringToFront places the label above the web view, which stays in Controls.
		status.Text = "SquadHarbor could not start\n\n" + error;
		status.Visible = true;
		status.BringToFront();
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		// Closing stdin sends end-of-input to the host; the form does not kill the process.
		try { if (host != null) host.StandardInput.Close(); }
		catch (InvalidOperationException) { }
		base.OnFormClosed(e);
	}
}
