/*
 * Declares a non-generic Dictionary mapping strings to objects.
 */
namespace System.Collections.Generic
{
    internal class Dictionary : Dictionary<string, object>
    {
        public Dictionary()
        {
        }
    }
}
