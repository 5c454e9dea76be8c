using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    /// <summary>
    /// AutoDual exposes a dual COM interface so page scripts can bind members by name or by
    /// dispatch id.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SidepanelLShapeApi : LShapeApi
    {
        public override string ToString()
        {
            return "SidepanelLShapeApi#" + _instanceNumber;
        }
    }
}
