namespace ScreenshotCapture.Editor.Operations;

/// <summary>A reversible edit: the action that makes it and the one that reverts it.</summary>
public sealed class UndoableAction
{
    private readonly Action _redo;
    private readonly Action _undo;

    public UndoableAction(string description, Action redo, Action undo)
    {
        Description = description;
        _redo = redo;
        _undo = undo;
    }

    /// <summary>Gets a short text naming the edit, e.g. "Add Rectangle".</summary>
    public string Description { get; }

    /// <summary>Makes (or remakes) the edit.</summary>
    public void Redo() => _redo();

    /// <summary>Reverts the edit.</summary>
    public void Undo() => _undo();
}
