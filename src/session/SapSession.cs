/*
 * Runs a session for one node that owns at most one window-external object at a time, created
 * lazily by whichever of WindowExternal or SetDataContext needs it first. The Fiori variant is
 * picked when the connection is of Fiori type and the node's canvas app type is not WebGui;
 * otherwise the plain variant is used. SetDataContext with a context binds that object to a COM
 * facade for the node's canvas, and with null it disposes and drops the object. IsDirty reads the
 * object's dirty flag, and CheckFlp decides whether a URL or the loaded page belongs to a Fiori
 * launchpad.
 */
using System;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation;
using com.sap.nw.nwbc.model.api.datacontext;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.httpruntime.session
{
	public class SapSession : Session
	{
		private HttpRuntimeWindowExternal _windowExternal;

		public SapSession(Node node)
			: base(node)
		{
		}

        /// <value><c>true</c> if this instance is flp content; otherwise, <c>false</c>.</value>
        public bool IsFlpContent
        {
            get
            {
                // Both conditions must hold, so WebGui content on a Fiori connection still gets
                // the plain window external.
                return (Connection.Type == ConnectionType.FIORI && !Node.CanvAppType.Equals(CanvasAppType.WebGui));
            }
        }
        /// <summary>
        /// Gets the window external.
        /// </summary>
        /// <value>The window external.</value>
        public IWindowExternal WindowExternal
        {
            get
            {
                // The variant is chosen once, at creation; a later change of IsFlpContent only
                // takes effect after SetDataContext(null) drops the object.
                if (_windowExternal == null)
                {
                    _windowExternal = IsFlpContent ? 
                        new HttpRuntimeFioriWindowExternal(this) : 
                        new HttpRuntimeWindowExternal(this);
                }
                
                return _windowExternal;
            }
        }

        /// <summary> Check  the flp sap ushell object.
        /// 
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public bool CheckFlp(string url)
        {
            // A case-insensitive substring match ends the check without running any script, e.g. a
            // URL ending in "/FioriLaunchpad.html" gives true.
            if (url.ToLowerInvariant().Contains("fiorilaunchpad"))
            {
                return true;
            }

            try
            {
                // The script defines isFlp, which returns true only when a global sap object
                // exists and is truthy.
                var script = "";
                script += "{\n";
                script += "  function isFlp(){\n";
                script += "     if(typeof sap === 'undefined' || !sap)\n";
                script += "     {\n";
                script += "       return false;\n";
                script += "     }\n";
                script += "     return true ;\n";
                script += "  }\n";
                script += "}";
                ScriptExecutor.Invoke(null, null, script);
                // The script is run first, then isFlp is called late-bound through reflection on
                // the object ScriptHandler returns, with no arguments, and the result is cast to
                // bool.
                var scriptObject = ScriptHandler.Invoke();
                var isFlp = scriptObject.GetType().InvokeMember("isFlp", System.Reflection.BindingFlags.InvokeMethod, null, scriptObject, new object[0]);

                return (bool)isFlp;
            }
            catch (Exception e)
            {
                // Any failure, such as a script error, a missing member or a non-bool result, is
                // logged and the method falls through to false.
                Log<Ambits.Browser>.LogException(e, "Trying to check the flp sap ushell object");
            }
            return false;
        }

		public override bool IsDirty()
		{
			// With no window external there is nothing to be dirty, so the result is false.
			return _windowExternal != null && _windowExternal.Dirty;
		}

		public override void SetDataContext(IDataContextInternal dataContextInternal, CallbackExecutor callbackExecutor)
		{
			using (new Footprint(null, "dataContext=", dataContextInternal, ", CallbackExecutor=", callbackExecutor))
			{
				base.SetDataContext(dataContextInternal, callbackExecutor);

				if (dataContextInternal != null)
				{
					// This uses the same creation rule as the WindowExternal getter, so whichever
					// runs first creates the object.
					if (_windowExternal == null)
					{					
                        _windowExternal = IsFlpContent ? 
                            new HttpRuntimeFioriWindowExternal(this) : 
                            new HttpRuntimeWindowExternal(this);
                        
					}

					Author author = Author.ForCanvas(Node);

                    // Each non-null context rebinds the existing object to a new facade built with
                    // the author of this node's canvas and the given executor.
                    _windowExternal.SetDataContext(dataContextInternal.GetComFacade(author, callbackExecutor));
				}
				else if (_windowExternal != null)
				{
					// After teardown, the next access to WindowExternal builds a fresh object.
					_windowExternal.Dispose();
					_windowExternal = null;
				}
			}
		}
	}
}
