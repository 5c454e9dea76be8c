/*
 * Exposes the Fiori launchpad callbacks that page script reaches through COM and turns them into
 * runtime foundation events and navigation. The page reports readiness through doEventFlpReady or
 * doEventFlpReady2. The second one also hands over the script object that GetSessionTimeOut and
 * NotifyUserActive later invoke through the stored script executor. Ready handling marks the
 * active FioriConnection usable, consumes the startup intent once and starts a sub connection when
 * none exists. doNavigate takes resolved targets, including those carrying the calling-session
 * marker added by the resolve scripts, builds a node and raises navigation or SAP GUI resolution.
 */
using System;
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.browser;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
  #region call from fiori

  [ComVisible(true)]
  [ClassInterface(ClassInterfaceType.AutoDual)]
  public class FioriEpcmApi : MainEpcmApi
  {
    /// <summary>
    /// Executor passed to the constructor, kept here so the launchpad calls in this class can
    /// invoke functions on the stored launchpad interface object.
    /// </summary>
    private ScriptExecutor _flpScriptExecutor;

    /// <summary>
    /// Forwards user activity to the launchpad script; nothing is invoked while no executor is
    /// held.
    /// </summary>
    public void NotifyUserActive()
    {
      using (new Footprint())
      {
        if (_flpScriptExecutor != null)
          _flpScriptExecutor.Invoke(_flpInterface, "notifyUserActivity");
      }
    }

    /// <summary>
    /// Fallback of 5 minutes, returned until a value has been read from the launchpad.
    /// </summary>
    private int _flpSessionTimeoutMinutes = 5;
    /// <summary>
    /// Once true, GetSessionTimeOut returns the cached minutes without calling script again.
    /// </summary>
    private bool _isFlpSessionTimeoutSet = false;
    /// <summary>
    /// Set by the first doEventFlpReady and cleared by ResetFlpReady; _flpReady2 is set by
    /// doEventFlpReady2 and is not cleared in this class, so after that call GetFlpReady stays
    /// true.
    /// </summary>
    private bool _flpReady = false;
    private bool _flpReady2 = false;

    public int GetSessionTimeOut()
    {
      // Script is asked only while the executor and interface exist and no value is cached yet; a
      // failed conversion leaves the flag unset, so the next call asks again.
      if (_flpScriptExecutor != null && _flpInterface != null && !_isFlpSessionTimeoutSet)
      {
        object result = _flpScriptExecutor.Invoke(_flpInterface, "getSessionTimeoutMinutes");
        // A null reply keeps the current value, the default or an earlier one, without caching.
        if (result is null)
          return _flpSessionTimeoutMinutes;

        // A successful script response carries the minutes in Result; any other reply is converted
        // directly, e.g. a plain reply of 30 caches 30.
        if (result is IJavascriptResponse && (result as IJavascriptResponse).Success)
        {
          IJavascriptResponse resp = (IJavascriptResponse)result;
          try
          {
            _flpSessionTimeoutMinutes = Convert.ToInt32(resp.Result);
            _isFlpSessionTimeoutSet = true;
          }
          catch (Exception e)
          {
            Log.LogException(e, "Could not obtain FLP session timeout");
          }
        }
        else
        {
          try
          {
            _flpSessionTimeoutMinutes = Convert.ToInt32(result);
            _isFlpSessionTimeoutSet = true;
          }
          catch (Exception e)
          {
            Log.LogException(e, "Could not obtain FLP session timeout");
          }
        }
      }

      return _flpSessionTimeoutMinutes;
    }
    #endregion
    /// <summary>
    /// The same executor also goes to the base class; the copy kept here is what the launchpad
    /// calls above use.
    /// </summary>
    public FioriEpcmApi(LShapeApi helper, Features features, ScriptExecutor scriptExecutor) : base(helper, features, scriptExecutor)
    {
      _flpScriptExecutor = scriptExecutor;
    }

    public override string ToString()
    {
      return "FioriEpcmApi#" + _instanceNumber;
    }

    public void CannotResolveIbn(string intent)
    {
      using (new Footprint())
      {
        IRuntimeEvents events = HttpRuntime.INSTANCE.GetFoundationEvents();
        events.OnCannotResolveIntent(intent);
      }
    }

    public void doSetFlpVersion(string versionString)
    {
      using (new Footprint())
      {
        using (new Footprint())
        {
          IRuntimeEvents events = HttpRuntime.INSTANCE.GetFoundationEvents();
          events.EvGetFlpVersion(versionString);
        }
      }
    }

    public void GetUI5Theme(string themeResult)
    {
      using (new Footprint())
      {
        IRuntimeEvents events = HttpRuntime.INSTANCE.GetFoundationEvents();
        events.EvGetFlpTheme(themeResult);
      }
    }

    private String _tabId;

    /// <summary>
    /// Set-once: the setter stores a value only while the current one is not set, so later SetTabId
    /// calls have no effect and ready events keep reporting the first tab id.
    /// </summary>
    public string TabId
    {
      get { return _tabId; }
      set
      {
        if (!_tabId.IsSet())
          _tabId = value;
      }
    }

    public void SetTabId(string tabId)
    {
      TabId = tabId;
    }

    public void SetLanguage(string language, string tabId)
    {
      using (new Footprint())
      {
        IRuntimeEvents events = HttpRuntime.INSTANCE.GetFoundationEvents();
        events.EvSetFlpLanguage(language, tabId);
      }
    }

    public void ResetFlpReady()
    {
      lock (this)
      {
        _flpReady = false;
      }
    }

    /// <summary>
    /// Reports ready when either ready event has arrived or the polling timeout flag is raised, so
    /// callers stop waiting in any of these cases.
    /// </summary>
    public bool GetFlpReady()
    {
      lock (this)
      {
        return _flpReady || _flpReady2 || RuntimeUtil.FlpPollingTimeoutRaised;
      }
    }

    /// <summary>
    /// Handles only the first readiness report: while either flag is already set the call does
    /// nothing, so the ready event, the startup navigation and the sub connection creation are not
    /// repeated.
    /// </summary>
    public void doEventFlpReady(bool isInternal = false)
    {
      lock (this)
      {
        if (!_flpReady && !_flpReady2)
        {
          _flpReady = true;
          // Only a FioriConnection gets the ready handling; for other connection types the flag is
          // still set.
          Connection activeConn = WindowExternal.Session.Connection;
          if (activeConn is FioriConnection)
          {
            using (new Footprint())
            {
              IRuntimeEvents events = HttpRuntime.INSTANCE.GetFoundationEvents();
              events.EvFlpReadyToUse(true, this.TabId);
              ((FioriConnection)activeConn).FlpReadyToUse = true;

              // navigate only, when intent is specified (this default behavior is router-dependent)
              if (CommandLineOptions.SapNwbcUrl?.Intent?.IsSet() == true) NavigateFlpStartupUrl();
            }

            // Sub connection creation runs outside the footprint scope, is started asynchronously
            // and happens only when none exists yet.
            if (((FioriConnection)activeConn).SubConnection == null)
            {
              Log.Verbose("There is no sub connection for current fiori connection, try to create it asynchronously ");
              ((FioriConnection)activeConn).CreateSubConnectionAsync();
            }
          }
        }
      }
    }

    private object _flpInterface;

    /// <summary>
    /// Unlike doEventFlpReady, this runs its ready handling on every call. It stores the launchpad
    /// interface before taking the lock, and that interface is what GetSessionTimeOut and
    /// NotifyUserActive later invoke.
    /// </summary>
    public void doEventFlpReady2(object pInterface)
    {
      _flpInterface = pInterface;

      lock (this)
      {
        _flpReady2 = true;
        Connection activeConn = WindowExternal.Session.Connection;
        if (activeConn is FioriConnection)
        {
          using (new Footprint())
          {
            IRuntimeEvents events = HttpRuntime.INSTANCE.GetFoundationEvents();
            events.EvFlpReadyToUse(true, this.TabId);
            ((FioriConnection)activeConn).FlpReadyToUse = true;

            // navigate only, when intent is specified (this default behavior is router-dependent)
            if (CommandLineOptions.SapNwbcUrl?.Intent?.IsSet() == true) NavigateFlpStartupUrl();
          }

          if (((FioriConnection)activeConn).SubConnection == null)
          {
            Log.Verbose("There is no sub connection for current fiori connection, try to create it asynchronously ");
            ((FioriConnection)activeConn).CreateSubConnectionAsync();
          }
        }
      }
    }

    public void UI5ThemeChanged()
    {
      using (new Footprint())
      {
        IRuntimeEvents events = HttpRuntime.INSTANCE.GetFoundationEvents();
        events.EvFlpThemeChanged();
      }
    }

    /// <summary>
    /// Builds the feature string the launchpad reads to learn which callbacks this client supports;
    /// four bits are set unconditionally, and native SAP GUI navigation is set only under a
    /// condition.
    /// </summary>
    public override String getNwbcFeatureBits()
    {
      using (new Footprint())
      {
        FeatureBits bits = new FeatureBits();

        FioriConnection activeConnection = HttpRuntimeUtil.ActivePrimaryConnectionIgnoreType as FioriConnection;
        // Without an active FioriConnection the default GUI type is used, so native navigation is
        // still offered if the required SAP GUI is installed.
        var guiType = activeConnection?.SapGuiType ?? FlpSapGuiTypeID.DefaultSapGui;

        // definition of the content of getNwbcFeatureBits() is within the homeless world - it's something in between of HTML5 and SAPGUI for Windows specification
        // newer GUI types should be explicitly enumerated and all other should fall to old (default) guis
        if (RuntimeUtil.IsRequiredSapguiVersionInstalled && guiType != FlpSapGuiTypeID.WebGui)
          bits.Set(FeatureBits.NWBC_NATIVE_SAPGUI_NAV);

        bits.Set(FeatureBits.NWBC_FLP_LOGOUT);
        bits.Set(FeatureBits.NWBC_NAVMODES);
        bits.Set(FeatureBits.NWBC_FLP_READY);
        bits.Set(FeatureBits.NWBC_FLP_READY_CALLBACK);

        var result = bits.ToString();
        Log.Verbose("FioriEpcmApi: FeatureBits returned - " + result);
        return result;
      }
    }

    public void doLogOff(string logOffUrl)
    {
      using (new Footprint())
      {
        IRuntimeEvents events = HttpRuntime.INSTANCE.GetFoundationEvents();
        events.EvDemandLogOff(logOffUrl);
      }
    }

    /// <summary>
    /// Returns false for an empty target, for a transaction-view target when the required SAP GUI
    /// is missing, when the session has no connection, or when the connectivity check fails;
    /// otherwise it raises navigation and returns true.
    /// </summary>
    public override bool doNavigate(string target, object mode = null, object winFeatures = null, object winName = null, object history = null, object targetTitle = null, object context = null, object postBodyObj = null)
    {
      using (new Footprint())
      {
        if (!target.IsSet())
          return false;

        if (target.Contains(RuntimeUtil.EpFlpTransactionViewPrefix) && !RuntimeUtil.IsRequiredSapguiVersionInstalled)
          return false;

        String encodedAppState = "";
        string callingSessionId = "";
        EpcmNavMode navMode = EpcmNavMode.Inplace;
        // A target carrying the calling-session marker is split from the end: the text after the
        // last marker is the session id, then the next trailing fragment, if any, is the encoded app state.
        // For "u#state#sapNwbcCallingSession42" this gives session "42", app state "#state" and
        // target "u".
        if (target.Contains("#") && target.Contains("#sapNwbcCallingSession"))
        {
          callingSessionId = target.Substring(target.LastIndexOf("#sapNwbcCallingSession") + "#sapNwbcCallingSession".Length);
          target = target.Replace("#sapNwbcCallingSession" + callingSessionId, "");

          encodedAppState = target.Contains("#") ? target.Substring(target.LastIndexOf("#")) : "";
          if (encodedAppState.IsSet()) target = target.Replace(encodedAppState, "");

          // With the marker, only a mode whose text is "inplace" in any letter case keeps in-place
          // navigation; every other mode, null included, opens a new window.
          if (mode != null && mode.ToString().ToLowerInvariant().Equals("inplace"))
            navMode = EpcmNavMode.Inplace;
          else
            navMode = EpcmNavMode.New;
        }else 
        {
          // Without the marker the current session is the caller, and a parsed in-place mode is
          // still turned into New, so this path never navigates in place.
          navMode = EnumExtensionMethods.Parse(EpcmNavMode.Inplace, mode);
          callingSessionId = WindowExternal.Session.Id.ToString();
          if(navMode == EpcmNavMode.Inplace)
            navMode = EpcmNavMode.New;
        }
        
        // Any mode other than in-place falls back to New when no window features are given, e.g.
        // Replace with null winFeatures.
        if (navMode != EpcmNavMode.Inplace && winFeatures == null)
          navMode = EpcmNavMode.New;

        Connection connection = WindowExternal.Session.Connection;

        if (connection != null)
        {
          SapguiUrl sapguiUrl = new SapguiUrl(target);

          string host;
          Uri url = HttpRuntimeUtil.GetHostByUrl(connection, out host);

          // A relative target gets the session connection's host prefixed, or the host of a remote
          // connection with the same system id when VerifyHost finds one.
          if (target.StartsWith("/"))
          {
            Log.Verbose("Target contains relative URL and should be enhanced by host");

            // in this special case verify whether the remote connection with same SID is active
            // verification:
            // load the remote connection id (it means we check whether we are connect system with SID[SID -> systemId])
            VerifyHost(sapguiUrl, ref host);

            target = host + target;
            Log.Verbose("Target URL after adding of host is : " + target);
          }

          string sapUser = RuntimeUtil.GetUrlParameterValue(target, "sap-user");
          if (sapUser.IsSet() && sapUser.Length > 12)               //user should not be preserved when different host is used
            URLTools.RemoveURLParamater(ref target, "sap-user");    //sap-user is used to pass user identity which is stored in clear text in the url -> GDPR problem
                                                                   
          var fioriConnection = HttpRuntimeUtil.ActivePrimaryConnectionIgnoreType as FioriConnection;
          var guiType = fioriConnection?.SapGuiType;


          // The connectivity check runs only for targets with a transaction when the GUI type is
          // Transactional; guiType is null without an active FioriConnection, so the check is
          // skipped then.
          if (sapguiUrl != null && sapguiUrl.Transaction.IsSet() && guiType == FlpSapGuiTypeID.Transactional) //check connectivity only for transactional apps from CDM1.3
          {
            Log.Verbose("Target contains transaction : " + sapguiUrl.Transaction + ", and GUI type is set to check connectivity => call NiPing");

            if (!NiPing.TryToConnect(target))
              return false;
          }
          else
          {
            Log.Verbose("No need to check connectivity using NiPing, target is : " + target + ", and the gui type is " + guiType);
          }

          // The node id is taken from the target after host and parameter changes, e.g. a
          // transaction ABC gives "QL:ABC".
          String nodeId = "QL:" + new SapguiUrl(target).Transaction;


          MutableNode node;
          // A target left with only an app state, no service and no transaction, becomes a
          // Category node on the connection URL plus the app state; anything else becomes an SAP
          // GUI node on the full target.
          if (encodedAppState.IsSet() && sapguiUrl.Service == null && !sapguiUrl.Transaction.IsSet())
            node = new MutableNode(connection, targetTitle as string ?? "Home",
              nodeId, url + encodedAppState, CanvasAppType.Category);
          else
            node = new MutableNode(connection, targetTitle as string ?? "SAP GUI",
              nodeId, target, CanvasAppType.FLP_SapGui);
          
          IRuntimeEvents events = HttpRuntime.INSTANCE.GetFoundationEvents();

          // Transaction-view targets are resolved as portal SAP GUI targets; other targets are
          // navigated with the calling session id and the mode attached.
          if (target.Contains(RuntimeUtil.EpFlpTransactionViewPrefix))
            RuntimeUtil.ResolvePortalSapGuiTarget(node, connection, events, true);
          else {
            NavigationContext navCtx = new NavigationContext(node);
            if (callingSessionId.IsSet())
              navCtx.CallingSessionId = callingSessionId.FetchSessionId();

            navCtx.NavigationMode = navMode.ToLsapiNavMode();
            events.OnNavigate(navCtx);
          }
        }
        else
        {
          return false;
        }
        return true;
      }
    }

    /// <summary>
    /// Leaves host unchanged unless a remote connection has the target's system id and a URL
    /// parameter; in that case the URL becomes the host.
    /// </summary>
    private static void VerifyHost(SapguiUrl sapguiUrl, ref string host)
    {
      HttpConnection remoteConnection = HttpRuntimeUtil.GetRemoteConnectionBySystemId(sapguiUrl.SystemId);
      Log.Verbose("The active remote connection is equal : " + remoteConnection);

      if (remoteConnection != null && remoteConnection.SystemId.IsSet() && remoteConnection.SystemId.Equals(sapguiUrl.SystemId) && remoteConnection.GetSysParamValue(SystemInfoParamT.Url).IsSet())
      {
        host = remoteConnection.GetSysParamValue(SystemInfoParamT.Url);
        Log.Verbose("There is a remote connection which has the same system id which is provided in target URL => use host of remote connection which is equal : " + host);
      }
    }

    /// <summary>
    /// Raises the startup intent event and then clears the intent, so the IsSet checks in the ready
    /// handlers skip this navigation on later ready reports.
    /// </summary>
    private void NavigateFlpStartupUrl()
    {
      using (new Footprint())
      {
        if (!CommandLineOptions.SapNwbcUrl.CompleteUrl.IsSet())
          return;

        IRuntimeEvents events = HttpRuntime.INSTANCE.GetFoundationEvents();
        events.EvResolveStartupIntent(CommandLineOptions.SapNwbcUrl.Intent);
        CommandLineOptions.SapNwbcUrl.Intent = "";
      }
    }
  }
}
