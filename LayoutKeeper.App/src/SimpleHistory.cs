using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>One change that can be undone: the layout as it was before it, and what it was.</summary>
internal sealed record SimpleStep(Layout Before, string What);

/// <summary>The undo list of the Simple map and the tray: the layouts as they were before each change.</summary>
internal sealed class SimpleHistory
{
    /// <summary>Older steps than these are dropped.</summary>
    private const int Limit = 30;
    private readonly List<SimpleStep> _steps = new();

    /// <summary>A step was added or taken.</summary>
    public event Action? Changed;

    public bool CanUndo => _steps.Count > 0;

    public void Push(Layout before, string what)
    {
        _steps.Add(new SimpleStep(before, what));
        if (_steps.Count > Limit)
        {
            _steps.RemoveAt(0);
        }
        Changed?.Invoke();
    }

    /// <summary>The last step, taken off the list, or null when there is none.</summary>
    public SimpleStep? Pop()
    {
        if (_steps.Count == 0)
        {
            return null;
        }
        var step = _steps[^1];
        _steps.RemoveAt(_steps.Count - 1);
        Changed?.Invoke();
        return step;
    }

    /// <summary>An undo after a rename puts the old state back under the new name.</summary>
    public void Renamed(string oldName, string newName)
    {
        for (var i = 0; i < _steps.Count; i++)
        {
            if (string.Equals(_steps[i].Before.Name, oldName, StringComparison.OrdinalIgnoreCase))
            {
                _steps[i] = _steps[i] with { Before = _steps[i].Before with { Name = newName } };
            }
        }
    }

    /// <summary>A deleted layout's steps go, so an undo can't bring it back half-way.</summary>
    public void Deleted(string name)
    {
        if (_steps.RemoveAll(s => string.Equals(s.Before.Name, name, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            Changed?.Invoke();
        }
    }
}
