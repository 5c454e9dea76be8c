/*
 * Bridges .NET code and page script objects through late-bound COM reflection with
 * Type.InvokeMember. GetJsPostBodyForDoNavigate flattens a script post-body object into a
 * name=value query string wrapped in a Postbody, or takes a string as it is. CreateJsArray and
 * CreateJsErrorObject build script objects by calling constructors on the window object that a
 * ScriptHandler returns. ParseJsObject reads named members from either a COM script object or a
 * dictionary. The methods are static and share no state, and most failures inside the reflective
 * calls are logged and turned into null or empty results rather than thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.windowexternal
{
    /// <summary>
    /// Class holding methods 
    /// - to get a post body from a JS object created from a postbody in JS using the POST_BODY constructor
    /// - to create a JS array usable in JS, i.e. in a scripting call 
    /// </summary>
    #region class JsHelper
    [ComVisible(false)]
    internal static class JsHelper
    {
        #region Method GetJsPostBodyForDoNavigate

        /// <summary>
        /// Null input gives Postbody(null), and so does an object that is neither a string nor a
        /// COM marshal-by-ref object. A string is taken unchanged. A script object is read by one
        /// of two enumeration paths, chosen by the probe below.
        /// </summary>
        [ComVisible(false)]
        internal static Postbody GetJsPostBodyForDoNavigate(object postBodyObj, bool isPortalConnection)
        {
            // Stays null when no branch assigns it, and a null value also suppresses the portal
            // suffix at the end.
            String parameters = null;

            if (postBodyObj != null)
            {
                if (!(postBodyObj is String))
                {
                    Type postBodyObjType = postBodyObj.GetType();
                    // Only COM objects that cross by reference are walked; any other non-string
                    // object falls through with parameters still null.
                    if (postBodyObjType.IsCOMObject && postBodyObjType.IsMarshalByRef)
                    {
                        bool isIE8AndBefore = false;

                        // DispID -4 is the same as "[DISPID=DISPID_NEWENUM]"
                        // IE 8 does not implement DISPID_NEWENUM for method "toString()", we also get an exception here for IE7, which is OK
                        try
                        {
                            // The probe calls the member with DispID -4 and discards the result.
                            // Success selects the enumerator path below, and any exception selects
                            // the length/valueOf path.
                            postBodyObjType.InvokeMember("[DispID=-4]", BindingFlags.InvokeMethod,
                                null, postBodyObj, new object[] { });

                            Log.Debug("GetJSPostBodyForDoNavigate: IE version seems to be <= IE8 => use old implementation to parse post body");
                            isIE8AndBefore = true;
                        }
                        catch (Exception)
                        {
                            // an exception indicates IE9 or higher, where the member is not avaiable anymore
                            // in this case this [DispID=-4] member is not available in IE9, we get an exception here
                            Log.Debug("GetJsPostBodyForDoNavigate: IE version seems to be greater than IE8 => use new implementation to parse post body");
                        }

                        // Anything thrown by either path outside the per-item handlers lands in
                        // the outer catch and leaves parameters null, because the built string is
                        // only assigned once a loop finishes. Examples are a failed cast of length
                        // or a missing enumerator method.
                        try
                        {
                            if (!isIE8AndBefore)
                            {
                                //IE9
                                //prepare post body parameters
                                

                                object length = postBodyObjType.InvokeMember("length",
                                                   BindingFlags.GetProperty, null, postBodyObj, new object[] { });

                                StringBuilder sb = new StringBuilder();
                                // The (int) cast unboxes, so length must come back as a boxed int;
                                // anything else throws into the outer catch.
                                for (int i = 0, count = (int)length; i < count; i++)
                                {
                                    try
                                    {
                                        // Each index is read by calling valueOf(i) and then
                                        // reading the property named by the index digits on that
                                        // result, which yields an item with name and value
                                        // members.
                                        object jsparam = postBodyObjType.InvokeMember("valueOf",
                                                              BindingFlags.InvokeMethod, null, postBodyObj, new object[] { i });

                                        Type jsParamType = jsparam.GetType();
                                        object jsItemObj = jsParamType.InvokeMember(i.ToString(),
                                                                   BindingFlags.GetProperty, null, jsparam, null);

                                        Type jsItemType = jsItemObj.GetType();
                                        object jsItemName = jsItemType.InvokeMember("name",
                                                               BindingFlags.GetProperty, null, jsItemObj, new object[] { });

                                        object jsItemValue = jsItemType.InvokeMember("value",
                                                               BindingFlags.GetProperty, null, jsItemObj, new object[] { });

                                        // Names are appended unescaped, while values go through
                                        // Uri.EscapeDataString. A null name drops the "name="
                                        // part, and a null value leaves the value empty.
                                        if (jsItemName != null)
                                        {
                                            sb.Append(jsItemName).Append('=');
                                        }

                                        if (jsItemValue != null)
                                        {
                                            sb.Append(Uri.EscapeDataString(jsItemValue.ToString()));
                                        }

                                        // The separator goes only between items, so two items a
                                        // and b with values "x y" and "1" produce "a=x%20y&b=1".
                                        if (i < count - 1)
                                        {
                                            sb.Append('&');
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failing item is logged and skipped, and the loop moves
                                        // on to the next index.
                                        Log.LogException(ex, "HttpRuntime -> EPCM -> doNavigate... parsing postBodyObj parameter with IE9 approach fails");
                                    }
                                }
                                parameters = sb.ToString();

                            }
                            else
                            {
                                // The DispID -4 member yields an enumerator over the items; it is
                                // invoked a second time here because the probe threw its result
                                // away.
                                object jsContext = postBodyObjType.InvokeMember("[DispID=-4]", BindingFlags.InvokeMethod,
                                                null, postBodyObj, new object[] { });


                                if (jsContext != null)
                                {
                                    Object[] nullargsArray = new Object[] { };

                                    Type jsContextType = jsContext.GetType();


                                    //put the primitive methods in local vars, so that they aren't re-retrieved in the loop

                                    MethodInfo getCurrentMethod = jsContextType.GetMethod("get_Current");

                                    // The enumerator's members are looked up once by reflection on
                                    // its runtime type and then invoked at each step.
                                    MethodInfo moveNextMethod = jsContextType.GetMethod("MoveNext");

                                    MethodInfo resetMethod = jsContextType.GetMethod("Reset");

                                    // Reset rewinds the enumerator before the first MoveNext, so
                                    // iteration starts at the first item.
                                    resetMethod.Invoke(jsContext, nullargsArray);


                                    StringBuilder paramStrBuffer = new StringBuilder();
                                    Object moveResult = moveNextMethod.Invoke(jsContext, nullargsArray);
                                    // Iteration continues while MoveNext returns a boxed true, and
                                    // null or false ends it. A non-boolean result makes CompareTo
                                    // throw into the outer catch.
                                    while (moveResult != null && true.CompareTo(moveResult) == 0)
                                    {
                                        // Get current item object
                                        Object currentItemObj = getCurrentMethod.Invoke(jsContext, nullargsArray);

                                        // A null current item is skipped, but MoveNext still
                                        // advances past it.
                                        if (currentItemObj != null)
                                        {
                                            // Get current item type
                                            Type currentItemType = currentItemObj.GetType();
                                            try
                                            {
                                                // Get item name and value
                                                Object itemName = currentItemType.InvokeMember("name", BindingFlags.GetProperty, null, currentItemObj, nullargsArray);

                                                Object itemValue = currentItemType.InvokeMember("value", BindingFlags.GetProperty, null, currentItemObj, nullargsArray);

                                                // Add &name=value
                                                if (itemName != null)
                                                {
                                                    paramStrBuffer.Append(itemName).Append('=');
                                                }
                                                if (itemValue != null)
                                                {
                                                    paramStrBuffer.Append(Uri.EscapeDataString(itemValue.ToString()));
                                                }
                                                // Unlike the other path, '&' follows every item, so
                                                // the same two items give "a=x%20y&b=1&".
                                                paramStrBuffer.Append('&');
                                            }
                                            catch (Exception ex)
                                            {
                                                Log.LogException(ex, "HttpRuntime -> EPCM -> doNavigate... parsing postBodyObj parameter");
                                            }

                                        }

                                        moveResult = moveNextMethod.Invoke(jsContext, nullargsArray);
                                    }

                                    parameters = paramStrBuffer.ToString();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(ex, "HttpRuntime -> EPCM -> doNavigate... parsing postBodyObj parameter");
                        }
                    }
                }
                else
                {
                    // A string post body is used verbatim, with no escaping or reformatting.
                    parameters = postBodyObj as String;
                }

                // for portal connections a POST request is made
                if (isPortalConnection && parameters != null)
                {
                    // The suffix is added to whatever string was built. For example "a=1" becomes
                    // "a=1&UsePost=true&RelativeNavBase=", with RelativeNavBase left empty.
                    parameters += "&UsePost=true";
                    parameters += "&RelativeNavBase=";
                }
            }

            return new Postbody(parameters);
        }
        #endregion

        #region Method CreateJsArray
        /// <summary>
        /// Null or empty items return null without calling scriptHandler. Otherwise a VBArray is
        /// constructed on the window object from items and then converted with toArray, a two-step
        /// route from a .NET array to a script array. The scriptHandler call and GetType sit
        /// outside the try, so an exception there or a null window reaches the caller; failures in
        /// the two script calls are logged and return null.
        /// </summary>
        [ComVisible(false)]
        internal static Object CreateJsArray(Object[] items, ScriptHandler scriptHandler)
        {
            if (items == null || items.Length == 0)
            {
                return null;
            }

            Object win = scriptHandler.Invoke();
            Type winType = win.GetType();

            try
            {
                /*create a VBArray Object*/
                Object vbArray = winType.InvokeMember("VBArray",
                                    BindingFlags.CreateInstance | BindingFlags.InvokeMethod, null, win, new Object[] { items });



                /*create a JS Array from the VBArray with the 'toArray' method */
                return vbArray.GetType().InvokeMember("toArray",
                                    BindingFlags.InvokeMethod, null, vbArray, new Object[] { });
            }
            catch (Exception ex)
            {
                Log.Error("Creation of JSArray fails: ", ex.Message);
            }

            return null;
        }
        #endregion

        #region Method ParseJsObject
        /// <summary>
        /// A COM script object has each name read as a property, and a dictionary has each name
        /// read as a key. Either way the result holds one entry per requested name, with null where
        /// the member is absent or fails to read. For example, names {"a","b"} with dictionary
        /// {a:1} give {a:1, b:null}.
        /// </summary>
        [ComVisible(false)]
        internal static Dictionary<String, Object> ParseJsObject(Object jsObject, String[] names)
        {
            // Empty names return null, while a null jsObject or one neither script object nor
            // dictionary returns an empty dictionary. A null names array throws.
            if (names.Length == 0)
                return null;

            Dictionary<String, Object> members = new Dictionary<string,object>();

            //If script object is passed, then parse the optional arguments in that script object.
            if (jsObject != null)
            {
                Type argsType = jsObject.GetType();
                if (argsType.IsCOMObject && argsType.IsMarshalByRef)
                {
                    foreach (String name in names)
                    {
                        // Pre-seeding with null keeps the entry when the read below throws. Add
                        // sits outside the try, so a name repeated in names throws
                        // ArgumentException out of the method, whereas the dictionary branch
                        // simply overwrites.
                        members.Add(name, null);
                        try
                        {
                            // get the optional argument
                            members[name] = argsType.InvokeMember(name, BindingFlags.GetProperty, null, jsObject, new object[] { });
                        }
                        catch (COMException comEx)
                        {
                            // DISP_E_UNKNOWNNAME: the optional member is not set
                            if (comEx.ErrorCode != unchecked((int)0x80020006))
                            {
                                // Any other COM error is logged, and the entry keeps its null.
                                Log.LogException(comEx, "HttpRuntime -> ShellApi -> GetOptionalArgsFromJsObject -> try to invoke member with name: " + name);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(ex, "HttpRuntime -> ShellApi -> GetOptionalArgsFromJsObject -> try to invoke member with name: " + name);
                        }
                    }
                }
                // The JSON proxy (Chromium) hands the script object over as a dictionary.
                else if (jsObject is IDictionary<String, Object> json)
                {
                    // ContainsKey guards the indexer, which would throw KeyNotFoundException for a
                    // missing key.
                    foreach (String name in names)
                        members[name] = json.ContainsKey(name) ? json[name] : null;
                }
            }

            return members;
        }
        #endregion

        #region Method CreateJsErrorObject
        /// <summary>
        /// Builds a script Error through the window object. It copies the exception message into
        /// message, the full exception text including the stack trace into description, and the
        /// exception's full type name into name. Errors while constructing or setting properties
        /// are logged and return null. As in CreateJsArray, the scriptHandler call and the window's
        /// GetType run outside the try.
        /// </summary>
        [ComVisible(false)]
        internal static Object CreateJsErrorObject(Exception exception, ScriptHandler scriptHandler)
        {

            Object win = scriptHandler.Invoke();
            Type winType = win.GetType();

            try
            {
                /*create a Error Object*/
                Object jsErrorObject = winType.InvokeMember("Error",
                                        BindingFlags.CreateInstance | BindingFlags.InvokeMethod, null, win, new Object[] { });

                /*assign exception properties message, description, name */
                jsErrorObject.GetType().InvokeMember("message", BindingFlags.SetProperty,
                    null, jsErrorObject, new Object[] { exception.Message });

                jsErrorObject.GetType().InvokeMember("description", BindingFlags.SetProperty,
                   null, jsErrorObject, new Object[] { exception.ToString() });

                jsErrorObject.GetType().InvokeMember("name", BindingFlags.SetProperty,
                   null, jsErrorObject, new Object[] { exception.GetType().ToString() });

                // The object is returned only after all three properties are set; a failure midway
                // discards the partly filled object.
                return jsErrorObject;
            }
            catch (Exception ex)
            {
                Log.Error("Creation of JS Error object fails: ", ex.Message);
            }

            return null;
        }
        #endregion



    }
    #endregion
}
