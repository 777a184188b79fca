// Replacement of the other mod's API (CUCoreLib) that the skin replacer calls.
namespace CUCoreLib
{
}
