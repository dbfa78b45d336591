/*
 * Models one editable per-process rule that the UI binds to through INotifyPropertyChanged. Most
 * setters go through SetField, which raises that property's own change event only when the value
 * differs. Those setters then call OnRuleUiChanged so the computed DisplayTitle, DisplayBadge,
 * DisplaySummary and AllowedCoreSummary refresh too. Stored priorities and the core mode are table
 * strings, and the Format helpers map them to display text. Clone produces an independent copy for
 * editing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CoreAffinity;

public sealed class ProcessRule : INotifyPropertyChanged
{
    /// <summary>
    /// Each new rule gets a fresh GUID, formatted with a format string taken from the table.
    /// </summary>
    private string _ruleId = Guid.NewGuid().ToString(StringTable.Get(824));
    private bool _isEnabled = true;
    private string _processName = string.Empty;
    private string _processPriority = StringTable.Get(196);
    private string? _threadPriority = StringTable.Get(191);
    private int? _priorityProfileIndex;
    private string? _threadIoPriority = StringTable.Get(196);
    private string _coreMode = StringTable.Get(61);
    private int _primaryCoreId;
    private int _secondaryCoreId;
    /// <summary>
    /// Render and input core ids start at -1, while primary and secondary start at 0.
    /// </summary>
    private int _renderCoreId = -1;
    private int _inputCoreId = -1;
    private List<int> _allowedCoreIds = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string RuleId
    {
        get => _ruleId;
        set => SetField(ref _ruleId, value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (SetField(ref _isEnabled, value))
            {
                OnRuleUiChanged();
            }
        }
    }

    public string ProcessName
    {
        get => _processName;
        set
        {
            if (SetField(ref _processName, value))
            {
                OnRuleUiChanged();
            }
        }
    }

    public string ProcessPriority
    {
        get => _processPriority;
        set
        {
            if (SetField(ref _processPriority, value))
            {
                OnRuleUiChanged();
            }
        }
    }

    public string? ThreadPriority
    {
        get => _threadPriority;
        set
        {
            if (SetField(ref _threadPriority, value))
            {
                OnRuleUiChanged();
            }
        }
    }

    /// <summary>
    /// This setter skips SetField, so changing the index raises no event and does not refresh any
    /// display property.
    /// </summary>
    public int? PriorityProfileIndex
    {
        get => _priorityProfileIndex;
        set => _priorityProfileIndex = value;
    }

    public string? ThreadIoPriority
    {
        get => _threadIoPriority;
        set
        {
            if (SetField(ref _threadIoPriority, value))
            {
                OnRuleUiChanged();
            }
        }
    }

    public string CoreMode
    {
        get => _coreMode;
        set
        {
            if (SetField(ref _coreMode, value))
            {
                OnRuleUiChanged();
            }
        }
    }

    public int PrimaryCoreId
    {
        get => _primaryCoreId;
        set
        {
            if (SetField(ref _primaryCoreId, value))
            {
                OnRuleUiChanged();
            }
        }
    }

    public int SecondaryCoreId
    {
        get => _secondaryCoreId;
        set
        {
            if (SetField(ref _secondaryCoreId, value))
            {
                OnRuleUiChanged();
            }
        }
    }

    public int RenderCoreId
    {
        get => _renderCoreId;
        set
        {
            if (SetField(ref _renderCoreId, value))
            {
                OnRuleUiChanged();
            }
        }
    }

    /// <summary>
    /// Raises only its own InputCoreId event. DisplaySummary never reads this value, so there is
    /// nothing derived to refresh.
    /// </summary>
    public int InputCoreId
    {
        get => _inputCoreId;
        set => SetField(ref _inputCoreId, value);
    }

    /// <summary>
    /// SetField compares lists by reference. Adding or removing items in the existing list raises
    /// nothing, so only assigning a new list refreshes the UI.
    /// </summary>
    public List<int> AllowedCoreIds
    {
        get => _allowedCoreIds;
        set
        {
            if (SetField(ref _allowedCoreIds, value))
            {
                OnRuleUiChanged();
            }
        }
    }

    public string DisplayTitle => string.IsNullOrWhiteSpace(ProcessName)
        ? StringTable.Get(792)
        : ProcessName;

    public string DisplayBadge => IsEnabled ? StringTable.Get(400) : StringTable.Get(793);

    /// <summary>
    /// Sorts a copy of the ids and leaves the stored list in its order. For example, [3, 1] yields
    /// prefix+"1", separator, prefix+"3". An empty list shows a fixed entry instead.
    /// </summary>
    public string AllowedCoreSummary => AllowedCoreIds.Count == 0
        ? StringTable.Get(794)
        : string.Join(StringTable.Get(159), AllowedCoreIds.OrderBy(core => core).Select(core => $"{StringTable.Get(724)}{core}"));

    /// <summary>
    /// Chooses a layout by core mode. Modes 61 and 60 share one layout, and 67 and 39 each have
    /// their own. Any other value, including mode 155, falls through to the last layout with
    /// primary core, thread priority and I/O priority.
    /// </summary>
    public string DisplaySummary
    {
        get
        {
            string coreMode = CoreMode;
            if (coreMode == StringTable.Get(61) || coreMode == StringTable.Get(60))
            {
                return $"{FormatCoreMode(CoreMode)}{StringTable.Get(802)}{AllowedCoreSummary}{StringTable.Get(803)}{PrimaryCoreId}";
            }

            if (CoreMode == StringTable.Get(67))
            {
                return FormatCoreMode(CoreMode) + StringTable.Get(800) + AllowedCoreSummary + StringTable.Get(801);
            }

            if (CoreMode == StringTable.Get(39))
            {
                return $"{FormatCoreMode(CoreMode)}{StringTable.Get(798)}{PrimaryCoreId}{StringTable.Get(799)}{SecondaryCoreId}{StringTable.Get(796)}{FormatThreadPriority(ThreadPriority)}";
            }

            return $"{FormatCoreMode(CoreMode)}{StringTable.Get(795)}{PrimaryCoreId}{StringTable.Get(796)}{FormatThreadPriority(ThreadPriority)}{StringTable.Get(797)}{FormatThreadIoPriority(ThreadIoPriority)}";
        }
    }

    /// <summary>
    /// The initializer runs every setter, but the new object has no subscribers yet, so no events
    /// reach anyone. ToList gives the clone its own list, so editing the clone's cores does not
    /// touch the original.
    /// </summary>
    public ProcessRule Clone() => new ProcessRule
    {
        RuleId = RuleId,
        IsEnabled = IsEnabled,
        ProcessName = ProcessName,
        ProcessPriority = ProcessPriority,
        ThreadPriority = ThreadPriority,
        PriorityProfileIndex = PriorityProfileIndex,
        ThreadIoPriority = ThreadIoPriority,
        CoreMode = CoreMode,
        PrimaryCoreId = PrimaryCoreId,
        SecondaryCoreId = SecondaryCoreId,
        RenderCoreId = RenderCoreId,
        InputCoreId = InputCoreId,
        AllowedCoreIds = AllowedCoreIds.ToList()
    };

    /// <summary>
    /// Raised after any change that can alter the four computed properties. Bindings would
    /// otherwise keep stale text.
    /// </summary>
    private void OnRuleUiChanged()
    {
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(DisplayBadge));
        OnPropertyChanged(nameof(DisplaySummary));
        OnPropertyChanged(nameof(AllowedCoreSummary));
    }

    /// <summary>
    /// Returns true only when the stored value actually changed. Callers use that result to decide
    /// whether to raise the derived-property events. CallerMemberName supplies the calling
    /// property's name.
    /// </summary>
    private bool SetField<T>(
        ref T storage,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value))
        {
            return false;
        }

        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Maps each recognised stored thread-priority string to its display string. Unrecognised
    /// values, including null, are returned unchanged.
    /// </summary>
    private static string? FormatThreadPriority(string? value)
    {
        if (value == StringTable.Get(187))
        {
            return StringTable.Get(809);
        }

        if (value == StringTable.Get(188))
        {
            return StringTable.Get(815);
        }

        if (value == StringTable.Get(190))
        {
            return StringTable.Get(810);
        }

        if (value == StringTable.Get(189))
        {
            return StringTable.Get(811);
        }

        if (value == StringTable.Get(191))
        {
            return StringTable.Get(812);
        }

        if (value == StringTable.Get(192))
        {
            return StringTable.Get(816);
        }

        if (value == StringTable.Get(193))
        {
            return StringTable.Get(817);
        }

        return value;
    }

    /// <summary>
    /// Works like FormatThreadPriority for I/O priority. Entry 189 maps to the same display entry
    /// 811 in both helpers.
    /// </summary>
    private static string? FormatThreadIoPriority(string? value)
    {
        if (value == StringTable.Get(194))
        {
            return StringTable.Get(818);
        }

        if (value == StringTable.Get(195))
        {
            return StringTable.Get(819);
        }

        if (value == StringTable.Get(189))
        {
            return StringTable.Get(811);
        }

        if (value == StringTable.Get(196))
        {
            return StringTable.Get(813);
        }

        return value;
    }

    /// <summary>
    /// Internal so other code in the assembly can show mode names the same way. Unknown modes pass
    /// through unchanged.
    /// </summary>
    internal static string FormatCoreMode(string value)
    {
        if (value == StringTable.Get(61))
        {
            return StringTable.Get(820);
        }

        if (value == StringTable.Get(60))
        {
            return StringTable.Get(221);
        }

        if (value == StringTable.Get(155))
        {
            return StringTable.Get(821);
        }

        if (value == StringTable.Get(39))
        {
            return StringTable.Get(822);
        }

        if (value == StringTable.Get(67))
        {
            return StringTable.Get(823);
        }

        return value;
    }
}
