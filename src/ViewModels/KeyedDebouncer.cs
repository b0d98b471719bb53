using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CytaVex.Apps.MVVM.Services.Logging;

namespace CytaVex.Apps.MVVM.ViewModels;

/// <summary>
/// Collapses bursts per key: the first trigger for a key opens a window, and when it ends the
/// last action given for that key runs once. Keys are independent.
/// </summary>
public sealed class KeyedDebouncer<TKey>(TimeSpan window) where TKey : notnull
{
    private readonly Dictionary<TKey, Func<TKey, Task>> _pending = new();

    public void Trigger(TKey key, Func<TKey, Task> action)
    {
        lock (_pending)
        {
            var opensWindow = !_pending.ContainsKey(key);
            _pending[key] = action;
            if (!opensWindow) return;
        }

        _ = RunAfterWindowAsync(key);
    }

    private async Task RunAfterWindowAsync(TKey key)
    {
        await Task.Delay(window);
        Func<TKey, Task> action;
        lock (_pending)
        {
            action = _pending[key];
            _pending.Remove(key);
        }

        try
        {
            await action(key);
        }
        catch (Exception ex)
        {
            AppLog.Warning(ex, "Debounced action for {Key} failed.", key);
        }
    }
}
