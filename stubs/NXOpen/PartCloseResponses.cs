// Stand-in for Siemens NX's NXOpen.PartCloseResponses: the answers to NX's questions when closing parts.
namespace NXOpen
{
    public class PartCloseResponses
    {
    }
}
