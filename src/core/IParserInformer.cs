/*
 * Declares callbacks for each added node's tag dictionary and for reporting a final total.
 */
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.httpruntime.core
{
    [ComVisible(false)]
    public interface IParserInformer
    {
        void OnAddNode(Dictionary<string, string> inTags);

        void PrintResults(int total);
    }
}
