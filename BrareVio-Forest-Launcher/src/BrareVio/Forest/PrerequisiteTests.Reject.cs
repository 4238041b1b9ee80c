using System;

namespace BrareVio.Forest
{
    internal static partial class PrerequisiteTests
    {
        /// <summary>
        /// Passes only when the action throws a T (a subclass counts); no exception, or any other
        /// one, fails the check.
        /// </summary>
        internal static void Reject<T>(Action action) where T : Exception
        {
            try { action(); } catch (T) { return; }
            throw new Exception("Expected " + typeof(T).Name);
        }
    }
}
