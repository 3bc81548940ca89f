/*
 * Enumerations for a consumable's kind and its status, ordered Normal, Warning, Expired.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Models;

namespace Plugin.Platform.Safety.Wpf.ViewModels;

public enum ConsumableKind { Timer, Count }
public enum ConsumableStatus { Normal, Warning, Expired }
