// Stand-in for the Jotunn.Extensions and Jotunn.Tools namespaces: the mod imports them but calls
// nothing in them, so each holds one empty type for its using directive to resolve.
namespace Jotunn.Extensions
{
    public static class NamespaceAnchor
    {
    }
}

namespace Jotunn.Tools
{
    public static class NamespaceAnchor
    {
    }
}
