using System;

namespace NordeVan
{
    /// <summary>
    /// An update failure whose message is meant for the player as it is. NeedsAdmin marks a
    /// missing write access, which a restart as administrator may cure.
    /// </summary>
    internal class UpdateException : Exception
    {
        public readonly bool NeedsAdmin;

        public UpdateException(string message, bool needsAdmin = false) : base(message)
        {
            NeedsAdmin = needsAdmin;
        }
    }
}
