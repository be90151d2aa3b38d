/*
 * Collects the disposals and event unhooks of a native object built in steps, so a partly built
 * capture can be torn down from whatever step it reached. Dispose runs them once, newest first,
 * and hands each failure to the fault callback instead of throwing.
 */
namespace QuaveRel.Windows;

public sealed class ResourceCleanup(Action<Exception>? reportFault) : IDisposable
{
    private readonly object sync = new();
    private readonly Stack<Action> actions = new();

    /// <summary>Registers the value's disposal and returns the value.</summary>
    public T Own<T>(T value) where T : IDisposable
    {
        Add(value.Dispose);
        return value;
    }

    public void Add(Action action)
    {
        lock (sync) actions.Push(action);
    }

    /// <summary>
    /// Each action is taken off the stack before it runs, so a second Dispose runs nothing again.
    /// OutOfMemoryException is not caught.
    /// </summary>
    public void Dispose()
    {
        while (true)
        {
            Action action;
            lock (sync)
            {
                if (actions.Count == 0) return;
                action = actions.Pop();
            }
            try { action(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                try { reportFault?.Invoke(ex); }
                catch (Exception notify) when (notify is not OutOfMemoryException) { }
            }
        }
    }
}
