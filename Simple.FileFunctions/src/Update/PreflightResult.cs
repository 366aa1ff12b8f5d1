using System.Collections.Generic;

namespace Simple.FileFunctions.Update
{
    /// <summary>
    /// What a pre-flight check found - a list of reasons the update must not proceed, and a list of things an Administrator
    /// should be aware of.</summary>
    public sealed class PreflightResult
    {
        /// <summary>
        /// Blockers and warnings are kept apart; only blockers affect CanProceed.
        /// </summary>
        private readonly List<string> _blockers = new List<string>();
        private readonly List<string> _warnings = new List<string>();

        public IList<string> Blockers { get { return _blockers; } }
        public IList<string> Warnings { get { return _warnings; } }

        /// <summary>
        /// Warnings never stop the update.
        /// </summary>
        public bool CanProceed { get { return _blockers.Count == 0; } }

        public void Block(string reason) { _blockers.Add(reason); }
        public void Warn(string reason) { _warnings.Add(reason); }

        /// <summary>
        /// Returns an empty string when there are no blockers.
        /// </summary>
        public string BlockerSummary { get { return string.Join(System.Environment.NewLine, _blockers.ToArray()); } }
    }
}
