namespace ScreenshotCapture.Editor.Operations;

/// <summary>Linear undo/redo history.</summary>
public sealed class UndoRedoManager
{
    private readonly Stack<UndoableAction> _undo = new();
    private readonly Stack<UndoableAction> _redo = new();

    /// <summary>
    /// Runs the action's redo side and records it; a new edit discards the undone ones.
    /// </summary>
    public void Push(UndoableAction action)
    {
        action.Redo();
        _undo.Push(action);
        _redo.Clear();
    }

    /// <summary>Reverts the most recent action, if any.</summary>
    public void Undo()
    {
        if (_undo.TryPop(out var action))
        {
            action.Undo();
            _redo.Push(action);
        }
    }

    /// <summary>Re-applies the most recently undone action, if any.</summary>
    public void Redo()
    {
        if (_redo.TryPop(out var action))
        {
            action.Redo();
            _undo.Push(action);
        }
    }
}
