/*
 * Declares a dual COM interface that extends ILShapeApi and IDisposable. It adds a version, an
 * implementor, feature bits and plugin accessors, most of them exposed both as a property and as a
 * get method, plus a data context plugin. Two further dual interfaces describe the screen
 * capturing and visual plugins.
 */
using com.sap.nw.nwbc.model.api.plugins.activity;
using System;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.api
{
	/// <remarks>
	/// ISAP: All exceptions that might come from here (method calls) shall be forwarded to the log file and not to the user!
	/// </remarks>
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface ILShapeAPI2_Prototype : com.sap.nw.nwbc.model.api.windowexternal.ILShapeApi, IDisposable
	{
		//1
		int version { get; }
		string getVersion();

		//2
		string implementor { get; }
		string getImplementor();

		//3
		string featureBits { get; }
		/// <summary>
		/// Checks a single named feature, while featureBits exposes the features as one string.
		/// </summary>
		bool doesFeatureExist(string featureBitName);

		//4
		IVisualPlugin visualPlugin { get; }
		IVisualPlugin getVisualPlugin();

		//5
		IHelpCenterPlugin helpCenterPlugin { get; }
		IHelpCenterPlugin getHelpCenterPlugin();

		//6
		IScreenCapturePlugin screenCapturingPlugin { get; }
		IScreenCapturePlugin getScreenCapturingPlugin();

        //7
        com.sap.nw.nwbc.extension_api.datacontext.IDataContext dataContextPlugin { get; }

    }

	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IScreenCapturePlugin
	{
		void isScreenCapturingEnabled([Out] bool screenCapturingEnabled);

		/// <summary>
		/// The Optional attribute lets COM callers omit silent.
		/// </summary>
		void captureScreen([In, Optional] bool silent);
	}

	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IVisualPlugin
	{
		void setCanvasTitle([In] string title);
	}
}
