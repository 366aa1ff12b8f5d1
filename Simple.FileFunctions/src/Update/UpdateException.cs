using System;

namespace Simple.FileFunctions.Update
{
    /// <summary>
    /// A failure raised anywhere along the update path - transfer, verification, staging or registration - carrying a
    /// message meant to be shown to the user.</summary>
    [Serializable]
    public class UpdateException : Exception
    {
        /// <summary>
        /// The message is shown to users as it stands, so it should be written for them.
        /// </summary>
        public UpdateException(string message) : base(message) { }
        public UpdateException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// This constructor keeps the exception serializable, as Serializable requires.
        /// </summary>
        protected UpdateException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
