/*
 * Wraps a navigation tree node as a COM-visible object for page script, holding display values
 * copied from a Node and a child list that is filled on demand. Script calls getChildren with a
 * success callback and an optional error callback. AsyncHelper hands both to InternalGetChildren,
 * which queues work on the UI thread. That work loads the children once, through FindNodeById and
 * PopulateChildren, under a one-slot semaphore, then passes them to the success callback.
 * ConvertToJsNode builds each child wrapper, fills it through the internal setters and turns theme
 * icons into embedded PNG data URLs.
 */
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.httpruntime.windowexternal.chrome;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using Ambits = com.sap.nw.nwbc.httpruntime.util.Ambits;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    /// <summary>
    /// AutoDual exposes the public members to script through COM; members marked ComVisible(false)
    /// stay hidden from it.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class JsNode : IJsNode
    {
        private readonly string _id;
        private readonly string _displayName;
        private string _description = "";
        private bool _disabled;
        private bool _emphasized;
        private bool _hidden;
        private bool _childrenLoaded;
        private bool _hasChildren;
        private readonly string _url;
        private string _iconUrl = "";
        private string _homePageDisplayName;
        private bool _isServiceMap;
        /// <summary>
        /// PopulateChildren appends to this list. InternalGetChildren calls PopulateChildren only
        /// while _childrenLoaded is false, so a finished load is not repeated.
        /// </summary>
        private readonly List<IJsNode> _children = new List<IJsNode>();
        /// <summary>
        /// Depth in the tree; PopulateChildren gives each child its parent's level plus one.
        /// </summary>
        private readonly int _level;
        private readonly ScriptHandler _scriptHandler;
        private readonly ScriptExecutor _scriptExecutor;
        /// <summary>
        /// A one-slot semaphore, so only one load runs at a time and a second request sees the list
        /// the first one filled.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _childrenLoading = new System.Threading.SemaphoreSlim(1, 1);

        public JsNode(string id, string displayName, string url, int level, ScriptHandler scriptHandler, ScriptExecutor scriptExecutor)
        {
            _scriptHandler = scriptHandler;
            _scriptExecutor = scriptExecutor;
            _id = id;
            _displayName = displayName;
            _url = url;
            _level = level;
        }

        public string getId() { return _id; }
        public string getDisplayName() { return _displayName; }
        public string getDescription() { return _description; }
        public string getUrl() { return _url; }
        public int getLevel() { return _level; }
        /// <summary>
        /// Also true before loading when the source node reported children through the HasChildren
        /// setter, so script can show an expander without fetching.
        /// </summary>
        public Boolean hasChildren()
        {
            if (_children.Count > 0 || _hasChildren) return true;
            else return false;
        }
        public Boolean childrenLoaded() { return _childrenLoaded; }

        /// <summary>
        /// Always returns null, because results reach script only through the callbacks. With no
        /// success callback nothing is queued.
        /// </summary>
        public object getChildren(object success, object error = null)
        {
            if (success == null)
            {
                Log.Verbose("JsNode.getChildren returns null, because success callback is not defined");
                return null;
            }

            AsyncHelper.AsyncDelegate asyncCallback = InternalGetChildren;
            // The array order, success then error, is the order InternalGetChildren reads from
            // args.
            AsyncHelper.AsyncExecute(new object[] { success, error }, asyncCallback);
            return null;
        }

        public Boolean getIsDisabled() { return _disabled; }
        public Boolean getIsEmphasized() { return _emphasized; }
        public Boolean getIsHidden() { return _hidden; }
        public string getIconUrl() { return _iconUrl; }
        public string getHomePageDisplayName() { return _homePageDisplayName; }
        public Boolean getIsServiceMap() { return _isServiceMap; }

        #region Internal implementation
        [ComVisible(false)]
        internal object InternalGetChildren(object[] args)
        {
            object success = args[0];
            object error = args[1];
            // A string success value selects JSON output instead of a script array. The same value
            // is still the target passed to InvokeCallback.
            bool toJson = success is string;
            object jsArray = null;

            using (new Footprint<Ambits.WindowExternal>(null, "nodeId=", _id, "displayName=", _displayName))
            {
                UI.Thread.BeginRun(async (TaskState taskState, object[] objs) =>
                {
                    // One request at a time, so a second request waits for the children the first loads.
                    await _childrenLoading.WaitAsync();
                    try
                    {
                        using (new Footprint(null, _displayName, "Loaded=", _childrenLoaded, "[", _children.Count, "]"))
                        {
                            // Find the current node again and get the latest version and get the children.
                            if (!_childrenLoaded)
                            {
                                // The node is looked up again by id rather than kept as a
                                // reference. A null result makes PopulateChildren return without
                                // setting _childrenLoaded, so the next request tries again.
                                Node node = await HttpRuntime.INSTANCE.GetFoundationEvents().FindNodeById(_id);

                                await PopulateChildren(this, node, _level, _scriptHandler, _scriptExecutor);
                            }

                            object[] children = new object[_children.Count];
                            for (int i = 0; i < _children.Count; i++)
                            {
                                children[i] = _children[i];
                            }

                            if (toJson) jsArray = JsonConverter.ConvertObjectToJson(children);
                            else jsArray = JsHelper.CreateJsArray(children, _scriptHandler);
                            // The callback runs while the semaphore is still held, so a waiting
                            // request starts only after this one has been delivered.
                            AsyncHelper.InvokeCallback(success, new object[] { jsArray }, _scriptHandler, _scriptExecutor);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("JsNode.getChildren fails when calling internal api method: ", e.Message);
                        AsyncHelper.ErrorHandler(e, error, _scriptHandler, _scriptExecutor);
                    }
                    finally { _childrenLoading.Release(); }
                });
            }
            // Read right after BeginRun queues the work, so script must rely on the callback and
            // not on this return value.
            return jsArray;
        }

        internal static async System.Threading.Tasks.Task PopulateChildren(JsNode jsNode, Node node, int level, ScriptHandler scriptHandler, ScriptExecutor scriptExecutor)
        {
            if (node == null)
                return;
            // The level is raised before conversion, so the children of a level-0 node get level
            // 1.
            level++;
            // Only children that pass the URL and VISIBLE filter flags become wrappers.
            foreach (Node child in (await node.FilterChildren(FilterFlags.URL | FilterFlags.VISIBLE)))
            {
                jsNode.AddChild(await ConvertToJsNode(child, level, jsNode, null, scriptHandler, scriptExecutor));
            }
            // Set only after every child was added; an exception on the way leaves it false.
            jsNode.ChildrenLoaded = true;
        }

        internal static async Task<JsNode> ConvertToJsNode(Node node, int level, JsNode parent, string optionalRootTitle, ScriptHandler scriptHandler, ScriptExecutor scriptExecutor)
        {
            // A null node gives a null wrapper.
            if (node == null)
                return null;
         
            string id = string.Empty;
            if (node.Id.IsSet()) id = node.Id;
            string displayName = string.Empty;
            string url = string.Empty;
            // A node with no parent and no title gets the translated index-page text and an empty
            // URL. When a title is passed, the node's own DisplayName is used, not the title.
            if (parent == null && optionalRootTitle == null) displayName = Translation.Get(NwbcTextID.SH_INDEX_PAGE);
            else
            {
                if (node.DisplayName.IsSet()) displayName = node.DisplayName;
                if (node.Url.IsSet()) url = node.Url;
            }

            NavigationFolder navFolder = null;
            if( node is NavigationFolder)
            {
                navFolder = (NavigationFolder)node;
                // Icon URIs are identified here before IconUris is read below.
                navFolder.IdentifyIconUris();
            }

            JsNode jsNode = new JsNode(id, displayName, url, level, scriptHandler, scriptExecutor);
            jsNode.Description = node.Description;
            jsNode.Disabled = node.IsDisabled;
            jsNode.Emphasized = node.IsEmphasized;
            jsNode.Hidden = node.IsHidden;
            jsNode.IconUrl = node.IconUris.ToResIcons().BestValidIconUrl48X48;
            // Records whether the source has children, so hasChildren() can answer before loading.
            jsNode.HasChildren = await node.HasChildren();
            jsNode.ChildrenLoaded = false;
            jsNode.IsServiceMap = node.IsServiceMap;
            jsNode.HomePageDisplayName = navFolder != null ? navFolder.HomePageDisplayName : null;
            // A top-level node with no icon gets the default workcenter icon as a data URL.
            if (node.Parent == null && !jsNode.IconUrl.IsSet())
            {
                jsNode.IconUrl = "data:image/png;base64," + ThemeManager.GetBase64StringForIcon("workcenter48x48", 48, 48);
            }

            // An icon the theme holds is replaced by its 48x48 PNG as base64 data. Otherwise a
            // top-level node gets the workcenter icon, even if it had a non-theme URL.
            if (ThemeManager.CurrentInstance.ContainsIcon(jsNode.IconUrl))
            {
                jsNode.IconUrl = "data:image/png;base64," + ThemeManager.GetBase64StringForIcon(jsNode.IconUrl, 48, 48);
            }
            else if (node.Parent == null)
            {
                jsNode.IconUrl = "data:image/png;base64," + ThemeManager.GetBase64StringForIcon("workcenter48x48", 48, 48);
            }
            return jsNode;
        }

        internal void AddChild(IJsNode childNode)
        {
            _children.Add(childNode);
        }

        /// <summary>
        /// Only this setter is public; all of these are hidden from COM and used by ConvertToJsNode
        /// and PopulateChildren.
        /// </summary>
        [ComVisible(false)]
        public bool HasChildren { set { _hasChildren = value; } }
        [ComVisible(false)]
        internal bool ChildrenLoaded { set { _childrenLoaded = value; } }
        [ComVisible(false)]
        internal string Description { set { _description = value; } }
        [ComVisible(false)]
        internal bool Disabled { set { _disabled = value; } }
        [ComVisible(false)]
        internal bool Emphasized { set { _emphasized = value; } }
        [ComVisible(false)]
        internal bool Hidden { set { _hidden = value; } }
        [ComVisible(false)]
        internal string IconUrl { get { return _iconUrl; } set { _iconUrl = value; } }
        [ComVisible(false)]
        internal string HomePageDisplayName { set { _homePageDisplayName = value; } }
        [ComVisible(false)]
        internal bool IsServiceMap { set { _isServiceMap = value; } }
        [ComVisible(false)]
        internal List<IJsNode> Children { get => _children; }
        #endregion
        /// <summary>
        /// Formats as display name followed by the id in brackets.
        /// </summary>
        public override String ToString() { return _displayName + " [" + _id + "]"; }
    }
}
