/*
 * Turns a dictionary of tag fields into a SapGuiTagData object by matching each key against the
 * names in TagConsts.Params. Most values are copied as text. The screen number loses its leading
 * zeros, the tag flag becomes a boolean, and the lifetime code becomes a LifetimeT value. Unknown
 * keys and unknown lifetime codes are logged as warnings and otherwise ignored.
 */
using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.trace;

namespace  com.sap.nw.nwbc.httpruntime.tag
{
    internal static class SAPGUITagParser
    {
        #region map internal data pair to SAPGUIttagData object
        /// <summary>
        /// Each field is set only if its key is present, so missing keys leave the values of a
        /// freshly created SapGuiTagData.
        /// </summary>
        internal static SapGuiTagData ParseSAPGUITag(Dictionary<string, string> data)
        {
            SapGuiTagData result = new SapGuiTagData();
            foreach (KeyValuePair<string, string> pair in data)
            {
                switch (pair.Key)
                {
                    case TagConsts.Params.PROGRAM_NAME:
                        result.ProgramName = pair.Value;
                        break;
                    case TagConsts.Params.SCREEN_NUMBER:
                        result.ScreenNumber = ParseScreenNo(pair.Value);
                        break;
                    case TagConsts.Params.TAG_ID:
                        result.TagId = pair.Value;
                        break;
                    case TagConsts.Params.GUI_SCRIPT_ID:
                        result.ScriptId = pair.Value;
                        break;
                    case TagConsts.Params.SAP_TAG:
                        // True only for exactly "X". Any other value, including "x" or an empty
                        // string, gives false.
                        result.CustomerTag = TagConsts.Values.CustomerTag.Equals(pair.Value);
                        break;
                    case TagConsts.Params.LIFETIME:
                        // An empty or null code and "T" both mean Transient, and "S" means
                        // Persistent. Any other code is logged and leaves Lifetime as it was.
                        if (string.IsNullOrEmpty(pair.Value))
                        {
                            result.Lifetime = SapGuiTagData.LifetimeT.Transient;
                        }
                        else if (pair.Value == "T")
                        {
                            result.Lifetime = SapGuiTagData.LifetimeT.Transient;
                        }
                        else if (pair.Value == "S")
                        {
                            result.Lifetime = SapGuiTagData.LifetimeT.Persistent;
                        }
                        else
                        {
                            Log.Warn("ParseSAPGUITag: Unknown lifetime value='" + pair.Value + "'");
                        }
                        break;
                    case TagConsts.Params.DATA_ELEMENT:
                        result.DataElement = pair.Value;
                        break;
                    default:
                        Log.Warn("HttpRuntime: Tag Service -> Unknown Tag data key='" + pair.Key + "' with value='" + pair.Value + "'");
                        break;
                }
            }
            return result;
        }
        #endregion

        #region excess utils

        /// <summary>
        /// Strips leading zeros by counting them. "0100" gives "100", "100" is returned unchanged,
        /// and "0000" gives an empty string because the count reaches the length.
        /// </summary>
        private static string ParseScreenNo(string value)
        {
            int i = 0;
            while (i < value.Length)
            {
                if (value[i] != '0')
                {
                    break;
                }
                i++;
            }
            return (i > 0 ? value.Substring(i) : value);
        }

        #endregion
    }

    #region excess their's utils

    /// <summary>
    /// Key names and the flag value expected in the tag data. They are constants so the parser's
    /// switch can use them as case labels.
    /// </summary>
    internal static class TagConsts
    {

        internal static class Params
        {
            public const string PROGRAM_NAME = "PROGRAM_NAME";

            public const string SCREEN_NUMBER = "SCREEN_NUMBER";
            public const string TAG_ID = "TAG_ID";

            public const string GUI_SCRIPT_ID = "GUI_SCRIPT_ID";
            public const string SAP_TAG = "IS_SAP_TAG";

            public const string LIFETIME = "LIFETIME";
            public const string DATA_ELEMENT = "DATA_ELEMENT";
        }

        internal static class Values
        {
            public const string CustomerTag = "X";
        }

    }

    #endregion
}
