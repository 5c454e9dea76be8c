/*
 * Turns the ABAP server's navigation XML into NavigationNode objects. Parse comes in an
 * XmlTextReader and an XmlReader overload and walks the reader from its current position. It
 * collects the text of each item's child elements into a dictionary; at each item end tag it
 * notifies informers and builds a leaf or folder through ParseNode. It returns at the end of the
 * first user menu, SAP menu or favorites tree, with the reader on that end tag. Menu-info blocks
 * and side-panel or link-collection lists are consumed by helpers that advance the same reader
 * past their end tags, and after the user menu ends PimpCanvasAppType reclassifies search-provider
 * nodes.
 */
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;

namespace com.sap.nw.nwbc.httpruntime.navigation.abap
{
	/// <summary> Class for parsing ABAP XML:
	/// - used in ADataProvider, when we are parsing XML,
	/// - used in ReadMenuStateInfo
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public static class ABAPNavigationTreeParser
	{
		/// <summary>
		/// REPORT_TYPE value that makes ParseNode build a NavigationFolder; every other value
		/// yields a NavigationLeaf.
		/// </summary>
		private const string kABAPXML_REPORTTYPE_FL = "FL";
		private const string kABAPXML_REPORTTYPE_LPD = "LPD_REF";

		/// <summary>
		/// Element names that open and close the trees and their info blocks; Parse matches both
		/// start and end tags against them.
		/// </summary>
		public const string kUSER_MENU = "USER_MENU";

		public const string kSAP_MENU = "SAP_MENU";

		public const string kFAVORITES = "FAVORITES";

		public const string kUSER_MENU_INFO = "USER_MENU_INFO";

		public const string kSAP_MENU_INFO = "SAP_MENU_INFO";

		/// <summary>
		/// Child element holding a node ID, read both inside an item and inside SIDE_PANELS or
		/// LINK_COLLECTIONS lists.
		/// </summary>
		public const string kABAPXML_UNIQUE_ID = "UNIQUE_ID";

		/// <summary>
		/// Reads the items of one tree (user menu, SAP menu or favorites) into treeNodes up to the
		/// tree's end tag; treeType names that tree, or Unknown when no tree ended.
		/// </summary>
		/// <param name="reader"></param>
		/// <param name="treeNodes"></param>
		public static void Parse(ref XmlTextReader reader, List<NavigationNode> treeNodes, Connection connection, List<IParserInformer> informers, bool disableNodes, out NavigationNodeType treeType)
		{
			// Text of the current item's child elements keyed by element name. The same instance
			// is reused for every item and handed to informers, so an informer that keeps it will
			// see it cleared at the next item start.
			Dictionary<string, string> nodeParams = new Dictionary<string, string>();
			string actualTag = null;
			List<string> sidePanelIDs = null;
			List<string> linkCollectionIDs = null;
			bool informersExist = informers != null && informers.Count > 0;
			try
			{
				// Tree type taken from the last tree start tag; every node built afterwards gets
				// it, and it stays Unknown for items that come before any tree tag.
				NavigationNodeType type = NavigationNodeType.Unknown;
				while (reader.Read())
				{
					// As in the XmlReader overload: an empty element such as <SIDE_PANELS/> has no
					// end tag, so reading its content would swallow the following items.
					if (reader.IsEmptyElement)
					{
						continue;
					}
					switch (reader.NodeType)
					{
						case XmlNodeType.SignificantWhitespace:
						case XmlNodeType.Whitespace:
							{
							}
							break;
						case XmlNodeType.Document:
							{
							}
							break;
						case XmlNodeType.Element:
							{
								actualTag = reader.Name;
								switch (actualTag)
								{
									case "item":
										// A new item drops everything collected for the previous
										// one; actualTag is nulled so text lying directly inside
										// item is not stored.
										nodeParams.Clear();
										actualTag = null;
										sidePanelIDs = null;
										linkCollectionIDs = null;
										break;
									case "SIDE_PANELS":
										// The helper consumes the whole list up to its end tag, so
										// UNIQUE_ID values inside it never reach nodeParams and
										// cannot replace the item's own ID.
										sidePanelIDs = ParseSidePanelOrLinkCollections(reader);
										break;
									case "LINK_COLLECTIONS":
										linkCollectionIDs = ParseSidePanelOrLinkCollections(reader);
										break;
									case "NAVIGATION_TREE":
									case ABAPNavigationTreeParser.kUSER_MENU:
										type = NavigationNodeType.UserMenuTree;
										break;
									case ABAPNavigationTreeParser.kSAP_MENU:
										type = NavigationNodeType.SapMenuTree;
										break;
									case ABAPNavigationTreeParser.kFAVORITES:
										type = NavigationNodeType.FavoritesTree;
										break;
									case ABAPNavigationTreeParser.kUSER_MENU_INFO:
										// Consumes the info block through its end tag and sets
										// connection flags; an empty <USER_MENU_INFO/> is skipped
										// by the empty-element check and never gets here.
										ParseMenuInfo(reader, connection as HttpConnection, kUSER_MENU_INFO);
										break;
									case ABAPNavigationTreeParser.kSAP_MENU_INFO:
										ParseMenuInfo(reader, connection as HttpConnection, kSAP_MENU_INFO);
										break;
									case "FAVORITES_INFO":
										ParseMenuInfo(reader, connection as HttpConnection, "FAVORITES_INFO");
										break;
									default:
										// Ignore other tags
										break;
								}
							}
							break;
						case XmlNodeType.EndElement:
							{
								actualTag = reader.Name;
								switch (actualTag)
								{
									case "item":
										// Informers run before ParseNode, so they also see items
										// that ParseNode then rejects for lacking REPORT_TYPE.
										if (informersExist)
										{
											foreach (IParserInformer informer in informers)
											{
												informer.OnAddNode(nodeParams);
											}
										}

										//ParseNode, copy the values to the node
										NavigationNode currentNode = ParseNode(nodeParams, connection, type);
										// Rejected items add nothing. For accepted ones on an
										// HttpConnection, each ES_SERVICE node replaces
										// EsProvider, so the last such node in the document wins.
										if (currentNode != null)
										{
											// Null lists are passed on when the item had no
											// SIDE_PANELS or LINK_COLLECTIONS, or when they held
											// no UNIQUE_ID.
											currentNode.SetSidePanelApplicationIDs(sidePanelIDs);
											currentNode.SetLinkCollectionIDs(linkCollectionIDs);
											if (disableNodes)
											{
												currentNode.SetDisabled(true);
											}
											treeNodes.Add(currentNode);
										}

										// set ES provider
										if (currentNode != null && currentNode.CanvAppType.Equals(CanvasAppType.ES_SERVICE) && connection is HttpConnection)
										{
											((HttpConnection)connection).EsProvider = currentNode;
										}
										break;
									case "NAVIGATION_TREE":
									case ABAPNavigationTreeParser.kUSER_MENU:
										// Only the user menu triggers the enterprise-search pass,
										// and it runs over the whole treeNodes list, not only over
										// nodes added by this call.
										treeType = NavigationNodeType.UserMenuTree;
										PimpCanvasAppType(treeNodes, connection);
										return;
									case ABAPNavigationTreeParser.kSAP_MENU:
										treeType = NavigationNodeType.SapMenuTree;
										return;
									case ABAPNavigationTreeParser.kFAVORITES:
										treeType = NavigationNodeType.FavoritesTree;
										return;
									default:
										// Ignore other tags
										break;
								}
							}
							break;
						case XmlNodeType.Text:
							{
								// Text is stored under the name of the last element or end tag
								// read, and only the first value per name is kept. An element such
								// as <TEXT></TEXT> yields no Text node, so its key stays absent.
								if (actualTag != null && !nodeParams.ContainsKey(actualTag))
								{
									nodeParams.Add(actualTag, reader.Value);
								}
							}
							break;
						default:
							{
								// Ignore unknown elements
								break;
							}
					}
				}
			}
			catch (XmlException e)
			{
				// Errors are only logged; nodes added before the failure stay in treeNodes and
				// treeType ends as Unknown.
				Log.LogException(e, "Failed to parse XML. Exception text: " + e.Message);
			}
			catch (Exception e)
			{
				Log.LogException(e, "Failed to parse! ");
			}
			// Reached when the reader runs out, or after a caught exception, without any tree end
			// tag.
			treeType = NavigationNodeType.Unknown;
		}

		public static void Parse(ref XmlReader reader, List<NavigationNode> treeNodes, Connection connection, List<IParserInformer> informers, bool disableNodes, out NavigationNodeType treeType)
		{
			Dictionary<string, string> nodeParams = new Dictionary<string, string>();
			string actualTag = null;
			List<string> sidePanelIDs = null;
			List<string> linkCollectionIDs = null;
			// Assigned up front so that the asx:abap return, which sets nothing, still reports
			// Unknown.
			treeType = NavigationNodeType.Unknown;
			bool informersExist = informers != null && informers.Count > 0;
			try
			{
				NavigationNodeType type = NavigationNodeType.Unknown;
				while (reader.Read())
				{
					// Same empty-element skip as in the XmlTextReader overload; an empty <item/>
					// therefore produces neither a node nor an informer call.
					if (reader.IsEmptyElement)
					{
						continue;
					}
					switch (reader.NodeType)
					{
						case XmlNodeType.SignificantWhitespace:
						case XmlNodeType.Whitespace:
							{
							}
							break;
						case XmlNodeType.Document:
							{
							}
							break;
						case XmlNodeType.Element:
							{
								actualTag = reader.Name;
								switch (actualTag)
								{
									case "item":
										nodeParams.Clear();
										actualTag = null;
										sidePanelIDs = null;
										linkCollectionIDs = null;
										break;
									case "SIDE_PANELS":
										// With an XmlReader argument this binds to the XmlReader
										// helper overload, which walks the list the same way as
										// the XmlTextReader one.
										sidePanelIDs = ParseSidePanelOrLinkCollections(reader);
										break;
									case "LINK_COLLECTIONS":
										linkCollectionIDs = ParseSidePanelOrLinkCollections(reader);
										break;
									case "NAVIGATION_TREE":
									case ABAPNavigationTreeParser.kUSER_MENU:
										type = NavigationNodeType.UserMenuTree;
										break;
									case ABAPNavigationTreeParser.kSAP_MENU:
										type = NavigationNodeType.SapMenuTree;
										break;
									case ABAPNavigationTreeParser.kFAVORITES:
										type = NavigationNodeType.FavoritesTree;
										break;
									case ABAPNavigationTreeParser.kUSER_MENU_INFO:
										ParseMenuInfo(reader, connection as HttpConnection, kUSER_MENU_INFO);
										break;
									case ABAPNavigationTreeParser.kSAP_MENU_INFO:
										ParseMenuInfo(reader, connection as HttpConnection, kSAP_MENU_INFO);
										break;
									case "FAVORITES_INFO":
										ParseMenuInfo(reader, connection as HttpConnection, "FAVORITES_INFO");
										break;
									default:
										// Ignore other tags
										break;
								}
							}
							break;
						case XmlNodeType.EndElement:
							{
								actualTag = reader.Name;
								switch (actualTag)
								{
									case "item":
										if (informersExist)
										{
											foreach (IParserInformer informer in informers)
											{
												informer.OnAddNode(nodeParams);
											}
										}

										//ParseNode, copy the values to the node
										NavigationNode currentNode = ParseNode(nodeParams, connection, type);
										if (currentNode != null)
										{
											currentNode.SetSidePanelApplicationIDs(sidePanelIDs);
											currentNode.SetLinkCollectionIDs(linkCollectionIDs);
											if (disableNodes)
											{
												currentNode.SetDisabled(true);
											}
											treeNodes.Add(currentNode);
										}

										// set ES provider
										if (currentNode != null && currentNode.CanvAppType.Equals(CanvasAppType.ES_SERVICE) && connection is HttpConnection)
										{
											((HttpConnection)connection).EsProvider = currentNode;
										}
										break;
									case "NAVIGATION_TREE":
									case ABAPNavigationTreeParser.kUSER_MENU:
										treeType = NavigationNodeType.UserMenuTree;
										PimpCanvasAppType(treeNodes, connection);
										return;
									case ABAPNavigationTreeParser.kSAP_MENU:
										treeType = NavigationNodeType.SapMenuTree;
										return;
									case ABAPNavigationTreeParser.kFAVORITES:
										treeType = NavigationNodeType.FavoritesTree;
										return;
									// End of the ABAP envelope: returns with treeType still
									// Unknown when no tree end tag came first.
									case "asx:abap":
										return;
									default:
										// Ignore other tags
										break;
								}
							}
							break;
						case XmlNodeType.Text:
							{
								if (actualTag != null && !nodeParams.ContainsKey(actualTag))
								{
									nodeParams.Add(actualTag, reader.Value);
								}
							}
							break;
						default:
							{
								// Ignore unknown elements
								break;
							}
					}
				}
			}
			catch (XmlException e)
			{
				// An exception raised while the reader sits on the asx:abap end tag comes after
				// the envelope's content was read and is only logged as a warning.
				if (reader.NodeType == XmlNodeType.EndElement && reader.Name.Equals("asx:abap"))
				{
					Log.Warn("Tree is parsed until end element, means tree is completely parsed, but there is exception which could be ignored: " + e.Message);
				}
				else
				{
					// Any other XML error is logged, and a translated error message is also passed
					// to ShowMessageBoxAndCloseClient.
					Log.LogException(e, "Failed to parse XML. Exception text: " + e.Message);
					String messageType = Translation.Get(NwbcTextID.SH_MESSAGE_TYPE_ERROR);
					String message = Translation.Get(NwbcTextID.TXTID_FND_NAVIGATION_TREE_FAILED_3, e.Message);
					NwbcConfiguration.Instance.ShowMessageBoxAndCloseClient(message, messageType, false);
				}
			}
			catch (Exception e)
			{
				Log.LogException(e, "Failed to parse! ");
			}
			treeType = NavigationNodeType.Unknown;
		}

		/// <summary>
		/// Reclassifies nodes as enterprise-search services, and needs an HttpConnection whose
		/// EsProvider is set, which Parse does on reading an ES_SERVICE item. A node qualifies when
		/// it is an ABAP node whose URL contains EsProviderPath and starts with the ES_END_POINT
		/// system parameter, and whose sap-client matches the connection's client. Exceptions are
		/// only logged, so nodes changed before a failure keep their changes.
		/// </summary>
		private static void PimpCanvasAppType(List<NavigationNode> treeNodes, Connection connection)
		{
			try
			{
				HttpConnection httpConnection = connection as HttpConnection;
				if (httpConnection == null || httpConnection.EsProvider == null)
				{
					return;
				}
				foreach (NavigationNode node in treeNodes)
				{
					if (node.Url.IsSet() && node.Url.Contains(httpConnection.EsProviderPath) && node.CanvAppType.Equals(CanvasAppType.ABAP))
					{
						bool sapClient;
						// A URL without sap-client gets the connection's client added and counts
						// as matching; the URL stays changed even if the end-point test then
						// fails. Example: with client 100 and no sap-client in the URL, the
						// parameter is set to 100 and sapClient is true.
						if (!RuntimeUtil.GetUrlParameterValue(node.Url, "sap-client").IsSet())
						{
							string url = node.Url;
							RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-client", connection.GetSysParamValue(SystemInfoParamT.CLIENT));
							node.SetUrl(url);
							sapClient = true;
						}
						else
						{
							// An existing sap-client must equal a non-empty connection client: a
							// URL carrying sap-client 200 on client 100 is left as an ABAP node.
							sapClient = connection.GetSysParamValue(SystemInfoParamT.CLIENT).IsSet() && connection.GetSysParamValue(SystemInfoParamT.CLIENT).Equals(RuntimeUtil.GetUrlParameterValue(node.Url, "sap-client"));
						}
						bool endPoint = connection.GetSysParamValue(SystemInfoParamT.ES_END_POINT).IsSet() && node.Url.StartsWith(connection.GetSysParamValue(SystemInfoParamT.ES_END_POINT));

						if (sapClient && endPoint)
						{
							node.AppType = AppType.SERVICE_FROM_ENTERPRISE_SEARCH;
							Log.Verbose("Search Provider: " + node.DisplayName + " was identified as enterprise search provider, its canvas app type was changed to ES ");
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Warn("It was not possible to pimp canvas app type for enterprise search providers: " + e);
			}
		}

		/// <summary>
		/// Parses values from MENU_INFO tag. Fills browser session data.
		/// </summary>
		/// <param name="reader">instance of xml reader</param>
		/// <param name="httpConnection">httpConnection instance, for filling session data</param>
		/// <param name="menuInfoName">name of the node name</param>
		private static void ParseMenuInfo(XmlReader reader, HttpConnection httpConnection, string menuInfoName)
		{
			string actualTag = null;
			// Reads on until the end tag named menuInfoName, so the caller's loop continues after
			// the block; without that tag it reads to the end of the input.
			while (reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						{
							actualTag = reader.Name;
						}
						break;
					case XmlNodeType.EndElement:
						{
							if (reader.Name != null && reader.Name.Equals(menuInfoName))
							{
								return;
							}
						}
						break;
					case XmlNodeType.Text:
						{
							switch (actualTag)
							{
								// Flags are only ever set here, never reset, and only for the
								// exact value X. MENU_EMPTY under USER_MENU_INFO sets
								// HasOnlySapMenu, and ANSWER_CACHABLE under SAP_MENU_INFO clears
								// SapMenuIsInvalid. A FAVORITES_INFO block is read through without
								// effect.
								case "MENU_EMPTY":
									if (menuInfoName.Equals(kUSER_MENU_INFO))
									{
										if ("X".Equals(reader.Value))
										{
											httpConnection.HasOnlySapMenu = true;
										}
									}
									break;
								case "ANSWER_CACHABLE":
									if (menuInfoName.Equals(kSAP_MENU_INFO))
									{
										if ("X".Equals(reader.Value))
										{
											httpConnection.SapMenuIsInvalid = false;
										}
									}
									break;
								default:
									// Ignore other tags
									break;
							}
						}
						break;
				}
			}
		}

		/// <summary>
		/// Collects the text of every UNIQUE_ID element up to the first SIDE_PANELS or
		/// LINK_COLLECTIONS end tag. It returns null, not an empty list, when none is found. Any
		/// other end tag clears the flag, so text after &lt;/UNIQUE_ID&gt; is not collected. XML
		/// errors are logged and whatever was collected so far is returned.
		/// </summary>
		private static List<string> ParseSidePanelOrLinkCollections(XmlTextReader reader)
		{
			List<string> result = null;
			bool uniqueIdTagFound = false;
			try
			{
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.SignificantWhitespace:
						case XmlNodeType.Whitespace:
							{
							}
							break;
						case XmlNodeType.Document:
							{
							}
							break;
						case XmlNodeType.Element:
							{
								if (ABAPNavigationTreeParser.kABAPXML_UNIQUE_ID.Equals(reader.Name))
								{
									uniqueIdTagFound = true;
								}
							}
							break;
						case XmlNodeType.EndElement:
							{
								if ("SIDE_PANELS".Equals(reader.Name) || "LINK_COLLECTIONS".Equals(reader.Name))
								{
									return result;
								}
								uniqueIdTagFound = false;
							}
							break;
						case XmlNodeType.Text:
							{
								if (uniqueIdTagFound)
								{
									if (result == null)
									{
										result = new List<string>();
									}
									result.Add(reader.Value);
								}
							}
							break;
						default:
							{
								// Ignore unknown elements
								break;
							}
					}
				}
			}
			catch (XmlException e)
			{
				Log.LogException(e, "Failed to parse SidePanels/LinkCollections sub-part inside XML");
			}
			return result;
		}

		/// <summary>
		/// Same walk for a plain XmlReader, used by the XmlReader Parse overload; callers holding
		/// an XmlTextReader bind to the other overload because it is more specific.
		/// </summary>
		private static List<string> ParseSidePanelOrLinkCollections(XmlReader reader)
		{
			List<string> result = null;
			bool uniqueIdTagFound = false;
			try
			{
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.SignificantWhitespace:
						case XmlNodeType.Whitespace:
							{
							}
							break;
						case XmlNodeType.Document:
							{
							}
							break;
						case XmlNodeType.Element:
							{
								if (ABAPNavigationTreeParser.kABAPXML_UNIQUE_ID.Equals(reader.Name))
								{
									uniqueIdTagFound = true;
								}
							}
							break;
						case XmlNodeType.EndElement:
							{
								if ("SIDE_PANELS".Equals(reader.Name) || "LINK_COLLECTIONS".Equals(reader.Name))
								{
									return result;
								}
								uniqueIdTagFound = false;
							}
							break;
						case XmlNodeType.Text:
							{
								if (uniqueIdTagFound)
								{
									if (result == null)
									{
										result = new List<string>();
									}
									result.Add(reader.Value);
								}
							}
							break;
						default:
							{
								// Ignore unknown elements
								break;
							}
					}
				}
			}
			catch (XmlException e)
			{
				Log.LogException(e, "Failed to parse SidePanels/LinkCollections sub-part inside XML");
			}
			return result;
		}


		/// <summary>
		/// Gets Dictionary with some paramters from ABAP server and create NavigationNode and store all parameters
		/// </summary>
		/// <param name="inParams">Dictionary with the values</param>
		/// <returns>New NavigationNode with stored values</returns>
		public static NavigationNode ParseNode(System.Collections.Generic.Dictionary<string, string> inParams, Connection connection)
		{
			// Builds the node with tree type Unknown; Parse itself calls the private overload with
			// the type of the enclosing tree.
			return ParseNode(inParams, connection, NavigationNodeType.Unknown);
		}


		/// <summary>
		/// Gets Dictionary with some paramters from ABAP server and create NavigationNode and store all parameters
		/// </summary>
		/// <param name="inParams">Dictionary with the values</param>
		/// <returns>New NavigationNode with stored values</returns>
		private static NavigationNode ParseNode(System.Collections.Generic.IDictionary<string, string> inParams, Connection connection, NavigationNodeType type)
		{
			NavigationNode result;

			if (!inParams.ContainsKey("REPORT_TYPE"))
			{
				// No REPORT_TYPE no Tree :-)
				Log.Error("HttpRuntime: Waw! No type for ABAP NODE");
				return null;
			}


			// Without UNIQUE_ID the ID is NAV: plus a new GUID, so it differs on every parse and
			// cannot be matched across loads.
			string nodeId = inParams.ContainsKey(kABAPXML_UNIQUE_ID) ? inParams[kABAPXML_UNIQUE_ID] : "NAV:" + System.Guid.NewGuid();

			// Only FL makes a folder; every other report type, LPD_REF included, makes a leaf.
			if (!kABAPXML_REPORTTYPE_FL.Equals(inParams["REPORT_TYPE"]))
			{
				result = new NavigationLeaf(connection, nodeId, type);
			}
			else
			{
				result = new NavigationFolder(connection, nodeId, type);
			}



			// Every collected key is applied through a setter, ignored, or logged as unknown;
			// unknown keys do not stop the node from being built.
			foreach (System.Collections.Generic.KeyValuePair<string, string> entry in inParams)
			{
				switch (entry.Key)
				{
					case "REPORT_TYPE":
						// NavigationNode: AppType
						result.SetAppType(entry.Value);
						break;
					case "DESCRIPTION":
						// NavigationNode: TreeDescription
						result.SetDescription(entry.Value);
						break;
					case "TEXT":
						// NavigationNode: TreeDisplayname
						result.SetDisplayName(entry.Value);
						break;
					case "UNIQUE_ID":
						// NavigationNode: TreeID
						break;
					case "URL":
						// NavigationNode: TreeURL
						string url = entry.Value;
						// Every backslash is replaced; for example, a value x\y\z becomes x/y/z.
						if (url.Contains("\\"))
						{
							// Some backends are sending backslashes in URL, which needs to be replaced (Backslash in URL is invalid and not indentified correctly)
							url = url.Replace("\\", "/");									
						}
						result.SetUrl(url);
						break;
					case "AGR_NAME":
						// NavigationNode: AgrName
						result.SetAgrName(entry.Value);
						break;
					case "APPLICATION_ALIAS":
						break;
					case "CLIENT_TYPE":
						break;
					case "OBJECT_ID":
						// NavigationNode: ObjectId
						result.SetObjectId(entry.Value);
						break;
					case "PARENT_ID":
						// NavigationNode: ParentID
						result.SetParentId(entry.Value);
						break;
					case "ORIGIN_ID":
						// NavigationNode: OriginID
						result.SetOriginId(entry.Value);
						break;
					case "MENU_LEVEL":
						// NavigationNode: LevelID
						result.SetMenuLevel(entry.Value);
						break;
					case "SORT_ORDER":
						// NavigationNode: sortOrder
						result.SetSortOrder(entry.Value);
						break;
					case "TARGET_SYSTEM":
						// NavigationNode: TargetSystem
						result.SetTargetSystem(entry.Value);
						break;
					case "REF_ID":
						// NavigationNode: mRefID
						result.SetRefId(entry.Value);
						break;
					case "NWBC_CONTEXT":
						// NavigationNode: TreeParam
						break;
					case "ICON":
						result.SetServerDefinedIconURL(entry.Value);
						break;
					case "ICON_FOR_SERVICE_MAP":
						result.SetServiceMapIconURL(entry.Value);
						break;
					case "IS_HIDDEN":
						// Flags are true only for exactly X; x, a blank or any other value sets
						// false.
						result.SetHidden("X".Equals(entry.Value));
						break;
					case "IS_DISABLED":
						result.SetDisabled("X".Equals(entry.Value));
						break;
					case "IS_EMPHASIZED":
						result.SetEmphasized("X".Equals(entry.Value));
						break;
					case "IS_REPORT":
						break;
					case "IS_NEW_CREATE":
						// NavigationNode: TreeIMustCreateNewSession
						break;
					case "IS_HOME_PAGE":
						// NavigationNode: isHomeTree
						result.SetHomePage("X".Equals(entry.Value));
						break;
					case "FOR_PRINT":
						break;
					case "IS_SERVICE_MAP":
						// NavigationNode: serviceMap
						result.SetServiceMap("X".Equals(entry.Value));
						break;
					case "SINGLE_TOP_LEVEL":
						result.SetSingleTopLevel("X".Equals(entry.Value));
						break;
					case "IS_TOP_LEVEL":
						break;
					case "HAS_CHILDREN":
						// NavigationNode: hasChildren
						result.SetHasChildren("X".Equals(entry.Value));
						break;
					case "DONT_CACHE":
						break;
					case "LINK_COLLECTION":
						result.SetLinkCollection("X".Equals(entry.Value));
						break;
					case "INHERITED":
						break;
					case "MENU_ENTRY":
						result.SetMenuEntry("X".Equals(entry.Value));
						break;
					case "FORCE_SAPGUI":
						break;
					case "URL_BASE":
					case "URL_HASH":
						break;
					case "IS_SIDE_PANEL":
						result.SetSidePanel("X".Equals(entry.Value));
						break;
					case "IS_SELDOMLY_USED":
						result.SetRarelyUsed("X".Equals(entry.Value));
						break;
					case "IS_SEARCH":
						break;
					case "IS_FORCE_DIRTY":
						break;
					case "CHILDREN_NOT_LOADED":
						result.SetChildrenIsNotLoaded("X".Equals(entry.Value));
						break;
					case "WINDOW_MODE":
						LsapiNavMode mode;
						switch (entry.Value)
						{
							case "NEW_APP_WINDOW":
								mode = LsapiNavMode.WINDOW_MODE_NEW_APP_WINDOW; //2
								break;
							// NEW_APP_WITHOUT_NWBC and NEW_EXTERNAL_WINDOW both map to the
							// external-window mode.
							case "NEW_APP_WITHOUT_NWBC":
								mode = LsapiNavMode.WINDOW_MODE_NEW_EXTERNAL_WINDOW; // not supported !!
								break;
							case "NEW_EXTERNAL_WINDOW":
								mode = LsapiNavMode.WINDOW_MODE_NEW_EXTERNAL_WINDOW; // + 444
								break;
							default:
								Log.Error(" HttpRuntime: NavigationNode: Unknown Window Mode: [" + entry.Value + "]");
								mode = LsapiNavMode.DEFAULT;
								break;
						}
						// Unknown modes map to DEFAULT and are not applied, so the node keeps its
						// default navigation mode.
						if (mode != LsapiNavMode.DEFAULT)
						{
							result.SetNavigationMode(mode);
						}
						break;
					case "SM59_RFC_DEST_NAME":
					case "SM59_RFC_DESTINATION_NAME":
						// Both tag spellings fill the same property; if both appear, whichever is
						// enumerated later wins.
						result.RfcDestinationSystemName = entry.Value;
						break;
					case "APP_ID":
						//not used
						break;
					default:
						Log.Warn("HttpRuntime: Unknown Type in XML from ABAP system! The name for this NODE is [" + entry.Key + "]");
						break;
				}

			}
			// When no TEXT value was collected and DisplayName is still null, the node is titled
			// No Title.
			if (result.DisplayName == null)
			{
				result.SetDisplayName("No Title");
			}
			return result;
		}
	}

	/// <summary>
	/// Counts how many of the reported items contained each tag. PrintResults logs each count as a
	/// percentage of total with three decimals in an eight-wide column; for example, 45 of a total
	/// of 60 prints 75.000%. A total of 0 gives Infinity, since the division is done in double.
	/// </summary>
	public class TagStatisticInformer : IParserInformer
	{
		private System.Collections.Generic.Dictionary<string, int> TagInfo = new System.Collections.Generic.Dictionary<string, int>();

		public void OnAddNode(System.Collections.Generic.Dictionary<string, string> inTags)
		{
			foreach (string tagName in inTags.Keys)
			{
				if (TagInfo.ContainsKey(tagName))
				{
					TagInfo[tagName]++;
				}
				else
				{
					TagInfo.Add(tagName, 1);
				}
			}
		}
		public void PrintResults(int total)
		{
			Log.Verbose(" ------- Statistic ------");
			foreach (var tagInfo in TagInfo)
			{
				Log.Verbose(System.String.Format("\t{0,8:f3}%\t'{1}'", (tagInfo.Value * 100.0) / total, tagInfo.Key));
			}
		}
	}

	/// <summary>
	/// Tracks UNIQUE_ID values in static sets shared by all instances: the first sighting goes to
	/// UNIQUE, any later one to DUPLICATED. Items without UNIQUE_ID are ignored.
	/// </summary>
	public class UniqueInformer : IParserInformer
	{
		public static System.Collections.Generic.HashSet<string> UNIQUE = new System.Collections.Generic.HashSet<string>();
		public static System.Collections.Generic.HashSet<string> DUPLICATED = new System.Collections.Generic.HashSet<string>();

		public void OnAddNode(System.Collections.Generic.Dictionary<string, string> inTags)
		{
			if (!inTags.ContainsKey("UNIQUE_ID"))
			{
				return;
			}
			string id = inTags["UNIQUE_ID"];


			// The lock makes the check and the insert one step, so two threads reporting the same
			// new ID cannot both record it as unique.
			lock (UNIQUE)
			{
				if (UNIQUE.Contains(id))
				{
					DUPLICATED.Add(id);
				}
				else
				{
					UNIQUE.Add(id);
				}
			}
		}

		/// <summary>
		/// Logs each duplicated ID once, however often it occurred, ignores total, and empties both
		/// sets so the next run starts fresh.
		/// </summary>
		public void PrintResults(int total)
		{
			foreach (string id in DUPLICATED)
			{
				Log.Verbose("UNIQUE ID is not unique in NavigationTree: \t'", id, "'");
			}
			UNIQUE.Clear();
			DUPLICATED.Clear();
		}
	}
}
