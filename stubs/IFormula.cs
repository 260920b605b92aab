// Stand-in for the native charting host's IFormula: the bridge only keeps its address.
namespace fox.api
{
    public struct IFormula
    {
    }
}
