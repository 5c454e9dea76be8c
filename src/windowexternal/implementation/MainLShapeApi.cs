/*
 * Main window's LShapeApi, which differs from the base only by a trace label carrying its instance
 * number.
 */
using System;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class MainLShapeApi : LShapeApi
    {
        public override String ToString()
        {
            return "MainLShapeApi#" + _instanceNumber;
        }
    }
}
