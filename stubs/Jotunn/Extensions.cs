// Stand-in for Jotunn.Extensions: src imports the namespace but calls none of its extensions, so it only has to exist.
namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
    }
}
