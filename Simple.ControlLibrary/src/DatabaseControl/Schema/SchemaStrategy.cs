using System;
using System.Threading;
using System.Threading.Tasks;

namespace Simple.ControlLibrary.DatabaseControl.Schema
{
    /// <summary>
    /// One way of satisfying a schema question. Strategies are tried in order;
    /// the first whose result passes IsUsable wins.
    /// </summary>
    internal sealed class SchemaStrategy<T>
    {
        /// <summary>
        /// Run receives the chain's cancellation token. IsUsable decides whether the chain stops
        /// here or moves on.
        /// </summary>
        public SchemaStrategy(string name, Func<CancellationToken, Task<T>> run, Func<T, bool> isUsable)
        {
            Name = name;
            Run = run;
            IsUsable = isUsable;
        }

        public string Name { get; private set; }

        public Func<CancellationToken, Task<T>> Run { get; private set; }

        public Func<T, bool> IsUsable { get; private set; }
    }
}
