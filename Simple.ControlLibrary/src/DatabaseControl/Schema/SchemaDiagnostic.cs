namespace Simple.ControlLibrary.DatabaseControl.Schema
{
    /// <summary>
    /// Why one strategy of a schema question gave no answer: the error it raised, or that its
    /// result was not usable.
    /// </summary>
    public sealed class SchemaDiagnostic
    {
        public SchemaDiagnostic(string operation, string strategy, string message)
        {
            Operation = operation;
            Strategy = strategy;
            Message = message;
        }

        /// <summary>
        /// The question asked, for example "ListObjects".
        /// </summary>
        public string Operation { get; private set; }

        public string Strategy { get; private set; }

        public string Message { get; private set; }
    }
}
