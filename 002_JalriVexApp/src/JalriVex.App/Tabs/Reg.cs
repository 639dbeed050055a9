using System.Windows;
using System.Windows.Controls;
using JalriVex.Core;

namespace JalriVex.App.Tabs;

/// <summary>
/// Register tables and the controls that go into them: mono headers, quiet dividers, numbered rows,
/// and monospaced cells carrying money.
/// </summary>
public static partial class Reg
{
    public sealed record Col<T>(string Header, double Width, System.Func<T, FrameworkElement> Cell, double Star = 1);

    /// <summary>Collects the repaint actions of derived cells so they can all be re-read together.</summary>
    public sealed class Derived
    {
        /// <summary>
        /// Readers run in the order they were added, and a reader added twice runs twice.
        /// </summary>
        readonly System.Collections.Generic.List<System.Action> _reread = new();

        /// <summary>Forget every registered reader, before the rows are rebuilt.</summary>
        public void Clear() => _reread.Clear();

        /// <summary>Register one row's reader.</summary>
        public void Add(System.Action reread) => _reread.Add(reread);

        /// <summary>Re-read every registered cell.</summary>
        public void Run()
        {
            // A reader must not call Add or Clear while this loop runs, since changing the list
            // mid-enumeration throws InvalidOperationException.
            foreach (var read in _reread)
                read();
        }
    }
}
