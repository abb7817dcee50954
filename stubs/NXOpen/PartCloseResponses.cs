// Stand-in for Siemens NX's NXOpen.PartCloseResponses: the answers to NX's questions when closing parts.
using System;

namespace NXOpen
{
    public class PartCloseResponses : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
