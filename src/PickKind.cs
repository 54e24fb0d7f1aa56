/*
 * Classifies what a cursor pick hit: nothing, terrain, water or an object.
 */
namespace XRays
{
    internal enum PickKind
    {
        None = 0,
        Terrain = 1,
        Water = 2,
        Object = 3,
    }
}
