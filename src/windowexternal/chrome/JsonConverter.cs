/*
 * Converts between the JSON strings exchanged with page script and .NET values, using
 * JavaScriptSerializer. Incoming parameter lists must be a JSON array and become an object array
 * for reflection calls. Outgoing results are serialized with two registered converters, so JsNode
 * and ImmutableArrayImpl values become JSON objects with the fields chosen below.
 */
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation;
using System;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.chrome
{
    public class JsonConverter
    {
        /// <summary>
        /// Returns null for null or empty input and for any JSON that is not a top-level array;
        /// reflection callers pass that null on as "no arguments". For example, ["n1",2] becomes {
        /// "n1", 2 }, while {"a":1} gives null.
        /// </summary>
        internal static Object[] ParseParamsFromJson(string parameters)
        {
            if (!String.IsNullOrEmpty(parameters))
            {
                var deserializedJsonObj = new JavaScriptSerializer().DeserializeObject(parameters);
                if (deserializedJsonObj is Array)
                {
                    Array tempParams = deserializedJsonObj as Array;
                    // Copied into a new object[] so the caller always gets exactly object[],
                    // whatever array type the serializer produced.
                    Object[] methodParams = new object[tempParams.Length];
                    tempParams.CopyTo(methodParams, 0);
                    return methodParams;
                }
            }
            return null;
        }

        internal static string ConvertObjectToJson(Object jsObject)
        {
            // A null result, including a call that was never dispatched, becomes an empty string
            // rather than the JSON literal null.
            if( jsObject == null )
                return String.Empty;

            JavaScriptSerializer jsonConvert = new JavaScriptSerializer();
            // Both converters are registered on every call because a new serializer is built each
            // time.
            jsonConvert.RegisterConverters(new JavaScriptConverter[] { new JsNodeJavaScriptConverter() });
            jsonConvert.RegisterConverters(new JavaScriptConverter[] { new ImmutableArrayJavaScriptConverter() });
            return jsonConvert.Serialize(jsObject);
        }
    }

    /// <summary>
    /// This JavaScriptConverter enables the JavaScriptSerializer to serialize JsNode object appropriatly.
    /// </summary>
    internal class JsNodeJavaScriptConverter : JavaScriptConverter
    {
        /// <summary>
        /// Serialization only; deserializing yields null.
        /// </summary>
        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            return null;
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            if (!(obj is JsNode))
                return null;

            JsNode node = (JsNode)obj;
            IDictionary<string, object> result = new Dictionary<string, object>();

            // Null string members are written as empty strings, so these fields always reach
            // script as strings.
            result["_id"] = node.getId() != null ? node.getId() : "";
            result["_displayName"] = node.getDisplayName() != null ? node.getDisplayName() : "";
            result["_description"] = node.getDescription() != null ? node.getDescription() : "";
            result["_disabled"] = node.getIsDisabled();
            result["_emphasized"] = node.getIsEmphasized();
            result["_hidden"] = node.getIsHidden();
            result["_childrenLoaded"] = node.childrenLoaded();
            result["_hasChildren"] = node.hasChildren();
            result["_iconUrl"] = node.IconUrl != null ? node.IconUrl : "";
            result["_url"] = node.getUrl() != null ? node.getUrl() : "";
            result["_homePageDisplayName"] = node.getHomePageDisplayName() != null ? node.getHomePageDisplayName() : "";
            result["_isServiceMap"] = node.getIsServiceMap();
            result["_level"] = node.getLevel();
            // Children are left to the same serializer, so any JsNode among them passes through
            // this converter again and the tree nests.
            result["_children"] = node.Children;

            return result;
        }

        public override IEnumerable<Type> SupportedTypes
        {
            get { return new Type[] { typeof(JsNode) }; }
        }

    }

    /// <summary>
    /// This JavaScriptConverter enables the JavaScriptSerializer to serialize ImmutableArrayImpl object appropriatly.
    /// </summary>
    class ImmutableArrayJavaScriptConverter : JavaScriptConverter
    {
        /// <summary>
        /// Like the JsNode converter, this one only serializes.
        /// </summary>
        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            return null;
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            if (!(obj is ImmutableArrayImpl))
                return null;

            ImmutableArrayImpl immutableArrayImpl = (ImmutableArrayImpl)obj;
            IDictionary<string, object> result = new Dictionary<string, object>();

            // Produces {"count": n, "collection": [...]}. With count 2 the collection holds at(0)
            // and at(1) in that order, each serialized by the same serializer.
            result["count"] = immutableArrayImpl.count;
            ArrayList objects = new ArrayList();
            for (int i = 0; i < immutableArrayImpl.count; i++)
                objects.Add(immutableArrayImpl.at(i));

            result["collection"] = objects;
            return result;
        }

        public override IEnumerable<Type> SupportedTypes
        {
            get { return new Type[] { typeof(ImmutableArrayImpl) }; }
        }
    }
}
