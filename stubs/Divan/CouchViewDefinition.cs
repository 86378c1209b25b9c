// Stand-in for the Divan CouchDB client (no registry serves it): only the members MyInventory calls.

namespace Divan
{
    /// <summary>
    /// One view of a design document: its name and its JavaScript map function.
    /// </summary>
    public class CouchViewDefinition
    {
        internal CouchViewDefinition(string name, string map)
        {
            Name = name;
            Map = map;
        }

        internal string Name { get; private set; }
        internal string Map { get; private set; }
    }
}
