/*
 * Defines the option records behind the monitor-rule selection lists, plus helpers that read an
 * IHardwareHandleTable. ByKind picks one handle group by resource id and turns it into sorted,
 * labelled options. Snapshot collects the keys of all five handle groups into a case-insensitive
 * set. A null table yields empty results from both.
 */
using System.Collections.Generic;
using System.Linq;
using BRAVANIA.Core.Models;
using BRAVANIA.Motion.Abstractions;

namespace Plugin.Platform.Safety.Wpf.ViewModels;

public sealed record MonitorTagOption(string Label, string Category, MonitorConditionKind Kind, string Hardware, string VariablePath, MonitorVarType VarType)
{
    public string ResourcePath { get; init; } = string.Empty;
    /// <summary>
    /// Only the field that matches Kind is checked. The None placeholder has both fields empty, so
    /// it never counts as selected.
    /// </summary>
    public bool IsSelected => Kind == MonitorConditionKind.Hardware ? !string.IsNullOrEmpty(Hardware) : !string.IsNullOrEmpty(VariablePath);
    public static readonly MonitorTagOption None = new("（请选择）", string.Empty, MonitorConditionKind.Variable, string.Empty, string.Empty, MonitorVarType.Bool);
}

public sealed record MonitorRuleScopeOption(string Value, string Label);

public sealed record HardwareResourceOption(string Value, string Label);

internal static class MonitorHardwareOptions
{
    /// <summary>
    /// Option values are handle keys. Labels combine name, key, card id and local index, and are
    /// ordered by name ignoring case. An unknown resource id yields an empty list.
    /// </summary>
    public static IReadOnlyList<HardwareResourceOption> ByKind(IHardwareHandleTable? hardware, string resourceId)
        => hardware is null
            ? System.Array.Empty<HardwareResourceOption>()
            : GetHandles(hardware, resourceId).OrderBy(handle => handle.Name, System.StringComparer.OrdinalIgnoreCase)
                .Select(handle => new HardwareResourceOption(
                    handle.Key,
                    $"{handle.Name} [{handle.Key}] (Card {handle.CardId}, #{handle.LocalIndex})"))
                .ToArray();

    /// <summary>
    /// Axes is cast to IHardwareHandle so that it can be concatenated with the other groups. Keys
    /// that differ only in case collapse into one entry.
    /// </summary>
    public static HashSet<string> Snapshot(IHardwareHandleTable? hardware)
        => hardware is null
            ? new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            : hardware.Axes.Cast<IHardwareHandle>()
                .Concat(hardware.DigitalInputs).Concat(hardware.DigitalOutputs)
                .Concat(hardware.AnalogInputs).Concat(hardware.AnalogOutputs)
                .Select(handle => handle.Key)
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The resource ids are matched exactly and are case-sensitive. Any other value maps to no
    /// handles.
    /// </summary>
    private static IEnumerable<IHardwareHandle> GetHandles(IHardwareHandleTable hardware, string resourceId) => resourceId switch
    {
        "Axis" => hardware.Axes,
        "DigitalIn" => hardware.DigitalInputs,
        "DigitalOut" => hardware.DigitalOutputs,
        "AnalogIn" => hardware.AnalogInputs,
        "AnalogOut" => hardware.AnalogOutputs,
        _ => System.Array.Empty<IHardwareHandle>()
    };
}
