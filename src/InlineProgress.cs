using System;

namespace DraveLix.Wpf;

/// <summary>Synchronous progress reporter for code that is already on the UI thread.</summary>
internal sealed class InlineProgress<T>(Action<T> handler) : IProgress<T>
{
    /// <summary>
    /// Runs the handler on the caller's thread before returning, unlike Progress&lt;T&gt;, which
    /// posts to a captured context.
    /// </summary>
    public void Report(T value) => handler(value);
}
