/*
 * Publishes free and total space of every ready fixed drive as read-only float variables, plus the
 * lowest free percentage among them. Start publishes once on the caller's thread, then a
 * background thread repeats the publish every ten seconds until Stop sets the shared event. Each
 * variable path is registered with the editor on its first write and afterwards only receives raw
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Prism.Ioc;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Safety.Monitoring;

[Singleton]
public sealed class DiskSpaceVariableProvider : IDisposable
{
	private const string GroupPrefix = "System/Disk";
	private const int SyncIntervalMs = 10_000;

	private readonly ILogService _logger;
	private readonly IVariableService? _variables;
	private readonly IVariableEditor? _editor;
	private Thread? _thread;
	private volatile bool _running;
	private readonly HashSet<string> _registered = new(StringComparer.OrdinalIgnoreCase);
	private readonly ManualResetEventSlim _stopEvent = new(false);

	public DiskSpaceVariableProvider(ILogService logger, IVariableService? variables = null)
	{
		_logger = logger;
		_variables = variables;
		_editor = variables as IVariableEditor;
	}

	public void Start()
	{
		if (_running || _variables is null)
			return;
		try
		{
			Publish();
		}
		catch (Exception ex)
		{
			_logger.Warn($"[DiskSpaceProvider] initial sync failed: {ex.Message}");
		}
		_running = true;
		// Clears a signal left by an earlier Stop, which would otherwise end the new loop at its
		// first wait.
		_stopEvent.Reset();
		_thread = new Thread(SyncLoop)
		{
			IsBackground = true,
			Name = "DiskSpaceProvider"
		};
		_thread.Start();
		_logger.Info("[DiskSpaceProvider] started");
	}

	public void Stop()
	{
		_running = false;
		_stopEvent.Set();
		_thread?.Join(2000);
		_thread = null;
	}

	public void Dispose() => Stop();

	private void SyncLoop()
	{
		// Start has already published, so the loop waits half a second before its own first sync
		// and exits if Stop came meanwhile.
		if (_stopEvent.Wait(500))
			return;
		while (_running)
		{
			try
			{
				Publish();
			}
			catch (Exception ex)
			{
				_logger.Warn($"[DiskSpaceProvider] sync failed: {ex.Message}");
			}
			// Waiting on the event instead of sleeping lets Stop end the loop without sitting out
			// the interval.
			if (_stopEvent.Wait(SyncIntervalMs))
				return;
		}
	}

	private void Publish()
	{
		double? minimumPercent = null;
		foreach (var info in DriveInfo.GetDrives())
		{
			// Skipping drives that report zero size also keeps the division below away from zero.
			if (info.DriveType != DriveType.Fixed || !info.IsReady || info.TotalSize <= 0)
				continue;
			var drive = NormalizeDrive(info.Name);
			// For example, 50 GiB free of 200 GiB gives 25 percent, FreeGb 50 and TotalGb 200,
			// each rounded to two decimals.
			var percent = info.AvailableFreeSpace / (double)info.TotalSize * 100d;
			var freeGb = info.AvailableFreeSpace / 1024d / 1024d / 1024d;
			var totalGb = info.TotalSize / 1024d / 1024d / 1024d;
			minimumPercent = minimumPercent is null ? percent : Math.Min(minimumPercent.Value, percent);
			SetVar(drive, "FreePercent", Math.Round(percent, 2), "可用空间百分比(%)");
			SetVar(drive, "FreeGb", Math.Round(freeGb, 2), "可用空间(GB)");
			SetVar(drive, "TotalGb", Math.Round(totalGb, 2), "总空间(GB)");
		}

		// When no drive qualified, the minimum variable is not written at all.
		if (minimumPercent is not null)
		{
			SetVar("System/Disk/MinimumFreePercent", Math.Round(minimumPercent.Value, 2),
				"固定磁盘最低可用空间百分比", "所有就绪固定磁盘中的最低可用空间百分比(%)");
		}
	}

	private void SetVar(string drive, string name, double value, string remarks)
		=> SetVar($"{GroupPrefix}/{drive}/{name}", value, drive + " " + name, remarks);

	private void SetVar(string path, double value, string displayName, string remarks)
	{
		// Add returns false for a path seen before, so each path is registered once, with its
		// first value as the default.
		if (_editor is not null && _registered.Add(path))
		{
			_editor.Register(new VariableDef
			{
				Path = path,
				DisplayName = displayName,
				Type = VarType.Float,
				DefaultValue = value,
				Source = VarSource.Internal,
				Access = VarAccess.R,
				Remarks = remarks,
				Kind = VariableKind.Property
			});
		}
		_variables!.SetRaw(path, value, VarQuality.Good, new WriteOrigin("Safety:DiskSpace"));
	}

	private static string NormalizeDrive(string name)
	{
		// "C:\" and "c:" both give "C:", a bare "d" gives "D:", and "/mnt/data/" only loses its
		// trailing slash.
		var s = name.TrimEnd('\\', '/');
		if (s.Length >= 2 && s[1] == ':')
			return s[..2].ToUpper(CultureInfo.InvariantCulture);
		return s.Length == 1 ? s.ToUpper(CultureInfo.InvariantCulture) + ":" : s;
	}
}
