/*
 * Reads SOAP responses of a portal navigation web service into objects, each in one forward-only
 * XmlTextReader pass. ParseNavigationUrlPrefixResponse pulls out a single string.
 * ParseNavigationTree builds a PortalNavigationTree and hands the shared reader to helpers. Each
 * helper reads until the end tag of the element it was called on, so its caller resumes right
 * after that element. Nodes nest through ParsePortalNavigationNodes and ParsePortalNavigationNode
 * calling each other, and attributes, collections and links have helpers of their own; a helper
 * that meets an XmlException logs it and returns null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.navigation.portal.parser
{
	// CAN_IGNORE START
	public class PortalNavigationWSParser
	// CAN_IGNORE END
	{
		/// <summary>
		/// Keep track of the already parsed collection IDs to prevent handling of doubled IDs
		/// </summary>
		private static readonly HashSet<string> CollectionIds = new HashSet<string>();

		/// <summary>
		/// No instance is created from outside; all parsing goes through the static methods.
		/// </summary>
		private PortalNavigationWSParser()
		{
		}

		/// <summary>
		/// Format of the XML:
		/// <?xml version="1.0" encoding="UTF-8"?> //NOSONAR,NOPMD
		/// <soap-env:Envelope xmlns:soap-env="http://schemas.xmlsoap.org/soap/envelope/">
		///  <soap-env:Body>
		///  <ns1:getNavigationURLPrefixResponse xmlns:ns1="urn:com.sapportals.portal.webservices:navigationws:7.3εmp6:R7.3εmp6:7.0">
		///   <navigationPrefixMode0 xsi:type="xsd:string">/irj/mp6/QCIC_TABSTRIP/?iView=</navigationPrefixMode0>
		///   </ns1:getNavigationURLPrefixResponse>
		/// </soap-env:Body>
		/// </soap-env:Envelope>.
		/// </summary>
		/// <param name="xml"> xml A string that contains all text of the xml file.</param>
		public static string ParseNavigationUrlPrefixResponse(string xml)
		{
			try
			{
				using (var reader = new XmlTextReader(new StringReader(xml)))
				{
					reader.DtdProcessing = DtdProcessing.Ignore;

					// Stays null until the response element is seen, then becomes an empty string.
					// Callers get null when that element never appears, and an empty string when
					// it appears without navigationPrefixMode0 text.
					string result = null;

					string lastNodeName = null;
					while (reader.Read())
					{
						switch (reader.NodeType)
						{
							case XmlNodeType.Document:
								break;
							case XmlNodeType.Element:
								lastNodeName = reader.LocalName;
								if ("getNavigationURLPrefixResponse".Equals(lastNodeName))
								{
									result = "";
								}

								break;
							case XmlNodeType.EndElement:
								break;
							case XmlNodeType.Text:
								// Text met before the response element opens is ignored, because
								// result is still null.
								if (result == null)
								{
									break;
								}

								switch (lastNodeName)
								{
									case "navigationPrefixMode0":
										// If several navigationPrefixMode0 elements appear, the
										// last one wins. For example,
										// <navigationPrefixMode0>/a/?iView=</navigationPrefixMode0>
										// gives "/a/?iView=".
										result = reader.Value;
										break;
								}

								break;
						}
					}
					return result;
				}
			}
			catch (XmlException exception)
			{
				// The exception is logged together with the whole input, and the method falls
				// through to return null.
				Log.LogException(exception, "HttpRuntime: Portal -> NavigationUrlPrefixResponse Failed to parse XML! Server provides the following 'XML' data:[[[\r\n" + xml + "\r\n]]]");
			}

			return null;
		}

		/// <summary>
		/// Parses a portal navigationTree, i.e. the current and possible UI start pages for the current portal user.
		/// </summary>
		/// <param name="xml"> xml A string that contains the xml formatted navigation tree.</param>
		public static PortalNavigationTree ParseNavigationTree(string xml)
		{
			try
			{
				using (var reader = new XmlTextReader(new StringReader(xml)))
				{
					reader.DtdProcessing = DtdProcessing.Ignore;

					PortalNavigationTree result = null;

					string lastNodeName = null;
					// Version text only reaches the tree through the PortalNavigationTree
					// constructor, so it counts only when the version element comes before
					// navigationTree. A later version value is kept in this local but never
					// reaches the tree.
					string version = null;
					while (reader.Read())
					{
						switch (reader.NodeType)
						{
							// For rootNodes, an empty <rootNodes/> gets an empty list directly,
							// because it has no end tag for the helper to stop at. Otherwise the
							// helper reads through </rootNodes> and gives the top nodes level 1.
							case XmlNodeType.Element:
								lastNodeName = reader.LocalName;

								if ("navigationTree".Equals(lastNodeName))
								{
									// Another navigationTree element would replace the tree built
									// so far.
									result = new PortalNavigationTree(version);
								}
								else if ("rootNodes".Equals(lastNodeName) && result != null)
								{
									// parse all nodes recursively without root node
									result.RootNodes = reader.IsEmptyElement ? new List<PortalNavigationNode>(0) : ParsePortalNavigationNodes(reader, "rootNodes", reader.Depth, 1);
								}
								break;
							case XmlNodeType.Text:
								// version is checked before the null test so that it can be
								// captured while no tree exists yet.
								if ("version".Equals(lastNodeName))
								{
									version = reader.Value;
									break;
								}

								// cacheLifeTime and lastModification text that comes before
								// navigationTree is dropped.
								if (result == null)
								{
									break;
								}

								switch (lastNodeName)
								{
									case "cacheLifeTime":
										result.CacheLifeTime = reader.Value;
										break;
									case "lastModification":
										result.LastModification = reader.Value;
										break;
								}

								break;
						}
					}
					return result;
				}
			}
			catch (XmlException exception)
			{
				Log.LogException(exception, "HttpRuntime: Portal -> NavigationTree Failed to parse XML! Server provides the following 'XML' data:[[[\r\n" + xml + "\r\n]]]");
			}

			return null;
		}

		// helper
		// START CAN_IGNORE
		private static List<PortalNavigationNode> ParsePortalNavigationNodes(XmlTextReader reader, string endNodeName, int depth, int level)
		// END CAN_IGNORE
		{
			try
			{
				// Collects nodes until the end tag named endNodeName. ParsePortalNavigationNode
				// reads each NavigationNode in full, including its nested children, so the first
				// matching end tag seen here closes this list.
				var result = new List<PortalNavigationNode>();

				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							if ("NavigationNode".Equals(reader.LocalName))
							{
								var node = ParsePortalNavigationNode(reader, reader.Depth, level);

								// A node for which ParsePortalNavigationNode returns null is left
								// out of the list.
								if (node != null)
								{
									result.Add(node);
								}
							}
							//else: there might be additional elements which need not be handled here!
							break;
						case XmlNodeType.EndElement:
							//if there are root nodes, we expect to receive 3 nodes (1= login node, 2= HTMLB WD start page, 3= ESR WD start page)
							if (endNodeName == reader.LocalName)
							{
								return result;
							}
							break;
					}
				}
			}
			catch (XmlException exception)
			{
				Log.LogException(exception, "HttpRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes");
			}

			// Reached when the input ends before the end tag, or after a logged XmlException; the
			// caller then stores null as the node list.
			return null;
		}

		private static bool IsTrueValue(string value)
		{
			// Only the exact lower-case string "true" counts; "True" or "1" give false.
			return value != null && value == "true";
		}

		private static bool IsFalseValue(string value)
		{
			// Any value that is not exactly "true", null included, is treated as false.
			return !(IsTrueValue(value));
		}

		private static bool IsHomepage(string value)
		{
			// Matches the priority strings "0" and "0.0" only; null or "0.00" give false.
			return value != null && (value == "0" || value == "0.0");
		}

		internal static PortalNavigationNode ParsePortalNavigationNode(XmlTextReader reader, int depth, int level)
		{
			// Shortcut for a node that closes with a NavigationNode end tag.
			return ParsePortalNavigationNode(reader, depth, level, "NavigationNode");
		}

		internal static PortalNavigationNode ParsePortalNavigationNode(XmlTextReader reader, int depth, int level, string nodeName)
		{
			List<PortalNavigationNode> childNodes = null;
			// The node is created up front with its level, and its fields fill in as child text
			// arrives; nodeName is the end tag that finishes it.
			var result = new PortalNavigationNode(level);

			try
			{
				string currentTag = null;
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							currentTag = reader.LocalName;
							switch (currentTag)
							{
								case "additionalAttributes":
									// An empty <additionalAttributes/> has no end tag, so the
									// helper is called only for a non-empty element. The entries
									// it returns are then turned into flags on the node.
									if (!reader.IsEmptyElement)
									{
										var additionalAttributes = ParsePortalKeyValueEntries(reader, "additionalAttributes", reader.Depth);
										ParseNavAttrKeyValueEntry(additionalAttributes, result);
									}

									break;
								case "childNodes":
									//empty childnodes (no children) results in a "EndElement" tag at the same depth. Value shall be an empty list.
									childNodes = reader.IsEmptyElement ? new List<PortalNavigationNode>(0) : ParsePortalNavigationNodes(reader, "childNodes", reader.Depth, level + 1);
									break;
								case "navigationCollections":
									// NavigationCollections stays unset when the element is empty.
									if (!reader.IsEmptyElement)
									{
										result.NavigationCollections = ParsePortalNavigationCollections(reader, "navigationCollections", reader.Depth);
									}
									break;
							}
							break;
						case XmlNodeType.EndElement:
							// Nested NavigationNode elements are consumed by the recursive
							// childNodes call, so the first matching end tag here is this node's
							// own.
							if (nodeName.Equals(reader.LocalName))
							{
								return result;
							}

							// Clearing the tag after each end tag keeps text that follows a closed
							// child from being stored under that child's name.
							currentTag = null;
							break;
						case XmlNodeType.Text:
							switch (currentTag)
							{
								case "id":
									result.Id = reader.Value;
									break;
								case "nodeURI":
									result.NodeUri = reader.Value;
									break;
								case "title":
									result.Title = reader.Value;
									break;
								case "targetId":
									result.TargetId = reader.Value;
									// Any targetId text marks the node as a homepage, whatever the
									// value is.
									result.IsHomepage = true;
									break;
								case "hasChildren":
									// May later be forced to true by the finally block when a
									// childNodes element was read.
									result.HasChildren = IsTrueValue(reader.Value);
									break;
							}

							break;
					}
				}
			}
			catch (XmlException exception)
			{
				Log.LogException(exception, "HttpRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes");
			}
			finally
			{
				// The finally block also runs after the return inside the loop. Since it works on
				// the same object, the returned node gets its children and HasChildren here. An
				// empty <childNodes/> gives a list of zero items, which is not null, so
				// HasChildren becomes true even with no children.
				if (childNodes != null)
				{
					result.ChildNodes = childNodes;
					result.HasChildren = true;
				}
			}

			// Reached when the input ends before the node's end tag, or after a logged
			// XmlException, so the caller skips the node.
			return null;
		}

		private static void ParseNavAttrKeyValueEntry(IEnumerable<PortalKeyValueEntry> additionalAttributes, PortalNavigationNode result)
		{
			// A null list, as a failed attribute parse returns, leaves the node unchanged.
			if (additionalAttributes == null)
			{
				return;
			}

			foreach (var keyValueEntry in additionalAttributes)
			{
				string key = keyValueEntry.Key;
				string value = keyValueEntry.Value;

				// Each entry is tested against the known keys in order, and at most one branch
				// applies. Keys are compared case-sensitively, and unknown keys are ignored.
				if ("com.sap.portal.navigation.IsLeaf" == key && IsTrueValue(value))
				{
					result.IsLeaf = true;
				}
				else if ("com.sapportals.portal.navigation.Invisible" == key && IsTrueValue(value))
				{
					result.Hidden = true;
				}
				else if ("com.sap.portal.navigation.Invisible" == key && IsTrueValue(value))
				{
					result.Hidden = true;
				}
				else if ("com.sap.portal.navigation.MergeId" == key)
				{
					// MergeId does not go through the true/false helpers; only the exact value
					// PORTAL_PERSONALIZATION marks the node.
					if (keyValueEntry.Value == "PORTAL_PERSONALIZATION")
					{
						result.IsPersonalizationNode = true;
					}
				}
				else if ("com.sap.portal.navigation.Priority" == key && IsHomepage(value))
				{
					// not considered here, only for com.sapportals.portal.navigation.Priority with value 0.0
					Log.Debug("Ignoring com.sap.portal.navigation.Priority=%s", key);
				}
				else if ("com.sapportals.portal.navigation.Priority" == key && IsHomepage(value))
				{ // as specified in FR_NW_BC_SSO_Portal_V1_1.052416.2331.doc page 38
					// Both Priority branches only log and change nothing on the node.
					Log.Debug("Ignoring com.sapportals.portal.navigation.Priority=%s", key);
				}
				else if ("com.sapportals.portal.navigation.FolderEntry" == key && IsTrueValue(value))
				{//not known which value
					Log.Warn("FolderEntry=true not considered in navigation tree!");
				}
				else if ("com.sap.portal.navigation.detailedtree.clicklaunch" == key && IsFalseValue(value))
				{
					Log.Warn("detailedtree.clicklaunch=false not considered in navigation tree!");
				}
				else if ("com.sap.portal.navigation.ShowType" == key && "1" == value)
				{//not known which value
					// Only the value "1" sets the external show type; other values leave
					// MyShowType as it was.
					result.MyShowType = PortalNavigationNode.ShowType.ShowExternal;
				}
				else if ("CodeLink" == key && !string.IsNullOrEmpty(value))
				{
					// Matching ignores case because the value is lower-cased first. A code link
					// that is not recognised sets IviewType to NotSpecified.
					switch (value.ToLowerInvariant())
					{
						case "com.sap.portal.appintegrator.sap.transaction":
							result.IviewType = PortalNavigationNode.IviewTypes.Transaction;
							break;
						case "com.sap.portal.appintegrator.sap.fiori":
							result.IviewType = PortalNavigationNode.IviewTypes.Fiori;
							break;
						default:
							result.IviewType = PortalNavigationNode.IviewTypes.NotSpecified;
							break;
					}
				}
				else if ("Technique" == key && !string.IsNullOrEmpty(value))
				{
					// As with CodeLink, the comparison ignores case, so "SSF" and "ssf" both give
					// SSF.
					switch (value.ToLowerInvariant())
					{
						case "ssf":
							result.TransactionTechnique = PortalNavigationNode.TransactionTechniques.SSF;

							break;
						case "ssd":
							result.TransactionTechnique = PortalNavigationNode.TransactionTechniques.SSD;

							break;
						default:
							result.TransactionTechnique = PortalNavigationNode.TransactionTechniques.NotSpecified;
							// There may also be other techniques, e.g. SSO
							break;
					}
				}
			}
		}

		private static List<PortalCollectionMapEntry> ParsePortalNavigationCollections(XmlReader reader, string endNodeName, int depth)
		{
			try
			{
				// Collects CollectionMapEntry children until endNodeName closes; entries that fail
				// to parse are dropped.
				var result = new List<PortalCollectionMapEntry>();

				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							if ("CollectionMapEntry".Equals(reader.LocalName))
							{
								var node = ParsePortalCollectionMapEntryNode(reader, "CollectionMapEntry", reader.Depth);
								if (node != null)
								{
									result.Add(node);
								}
							}
							break;
						case XmlNodeType.EndElement:
							if (endNodeName == reader.LocalName)
							{
								// The end tag must sit at the depth the list started at; a
								// matching name at another depth yields null for the whole list.
								// For example, a list that opened at depth 5 must close at depth
								// 5.
								return depth != reader.Depth ? null : result;
							}
							break;
					}
				}
			}
			catch (XmlException exception)
			{
				Log.LogException(exception, "HttpRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes");
			}

			return null;
		}

		private static PortalCollectionMapEntry ParsePortalCollectionMapEntryNode(XmlReader reader, string endNodeName, int depth)
		{
			try
			{
				var result = new PortalCollectionMapEntry();

				string currentTag = null;
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							currentTag = reader.LocalName;
							switch (currentTag)
							{
								case "collection":
									result.Collection = ParsePortalCollection(reader, "collection", reader.Depth);
									break;
							}
							break;
						case XmlNodeType.EndElement:
							if (endNodeName == reader.LocalName)
							{
								return result;
							}

							break;
						case XmlNodeType.Text:
							switch (currentTag)
							{
								case "collectionId":
									result.CollectionId = reader.Value;
									// Each collectionId goes into the static set shared by all
									// parses, where a repeated ID is stored once; the entry itself
									// is returned either way.
									CollectionIds.Add(result.CollectionId);
									break;
							}

							break;
					}
				}
			}
			catch (XmlException exception)
			{
				Log.LogException(exception, "HttpRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes");
			}

			return null;
		}

		private static PortalNavigationCollection ParsePortalCollection(XmlReader reader, string endNodeName, int depth)
		{
			try
			{
				string currentTag = null;
				List<PortalNavigationLink> links = null;
				// title and type default to an empty string, while links stay null unless a
				// non-empty links element appears.
				string title = "";
				string type = "";

				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							currentTag = reader.LocalName;
							switch (currentTag)
							{
								case "links":
									if (!reader.IsEmptyElement)
										links = ParsePortalLinks(reader, "links", reader.Depth);
									break;
								case "title":
									if (reader.IsEmptyElement)
										title = "";
									break;
								case "type":
									if (reader.IsEmptyElement)
										type = "";
									break;
								default:
									// Elements inside links are consumed by ParsePortalLinks, so
									// they never reach this log.
									Log.Debug("Unknown XML Node: [" + currentTag + "]");
									break;
							}

							break;
						case XmlNodeType.EndElement:
							if (endNodeName == reader.LocalName)
							{
								// The collection is built only on its own end tag, from whatever
								// values were seen by then.
								return new PortalNavigationCollection(type, title, links);
							}

							break;
						case XmlNodeType.Text:
							switch (currentTag)
							{
								case "title":
									title = reader.Value;
									break;
								case "type":
									type = reader.Value;
									break;
							}

							break;
					}
				}
			}
			catch (XmlException exception)
			{
				Log.LogException(exception, "HttpRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes");
			}

			return null;
		}

		private static List<PortalNavigationLink> ParsePortalLinks(XmlReader reader, string endNodeName, int depth)
		{
			try
			{
				var result = new List<PortalNavigationLink>();

				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							// An empty <NavigationLink/> is skipped, since it has no end tag for
							// ParsePortalNavigationLink to stop at.
							if ("NavigationLink".Equals(reader.LocalName) && !reader.IsEmptyElement)
							{
								var node = ParsePortalNavigationLink(reader, "NavigationLink", reader.Depth);
								if (node != null)
								{
									result.Add(node);
								}
							}

							break;
						case XmlNodeType.EndElement:
							if (endNodeName == reader.LocalName)
							{
								return depth != reader.Depth ? null : result;
							}

							break;
					}
				}
			}
			catch (XmlException exception)
			{
				Log.LogException(exception, "HttpRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes -> Links");
			}

			return null;
		}

		private static PortalNavigationLink ParsePortalNavigationLink(XmlReader reader, string endNodeName, int depth)
		{
			try
			{
				var result = new PortalNavigationLink();

				string currentTag = null;
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							currentTag = reader.LocalName;
							switch (currentTag)
							{
								case "additionalAttributes":
									if (reader.IsEmptyElement)
									{
										// An empty element gives an empty list instead of leaving
										// the property unset.
										result.AdditionalAttributes = new List<PortalKeyValueEntry>(0);
									}
									else
									{
										result.AdditionalAttributes = ParsePortalKeyValueEntries(reader, "additionalAttributes", reader.Depth);
									}

									break;
							}
							break;
						case XmlNodeType.EndElement:
							if (endNodeName == reader.LocalName)
							{
								return result;
							}

							break;
						case XmlNodeType.Text:
							// Text that arrives before any child element makes the whole link
							// null, so ParsePortalLinks leaves it out.
							if (currentTag == null)
							{
								return null;
							}

							switch (currentTag)
							{
								case "id":
									result.Id = reader.Value;
									break;
								case "showType":
									// A showType that is not an integer leaves ShowType at 0,
									// because TryParse writes 0 on failure.
									int.TryParse(reader.Value, out result.ShowType);
									break;
								case "title":
									result.Title = reader.Value;
									break;
								case "nodeURI":
									result.NodeUri = reader.Value;
									break;
								default:
									Log.Debug("Ups!!!! Unknown XML tag...");
									break;
							}

							break;
					}
				}
			}
			catch (XmlException exception)
			{
				Log.LogException(exception, "HttpRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes");
			}

			return null;
		}

		//for KEYS4COLL
		private static List<PortalKeyValueEntry> ParsePortalKeyValueEntries(XmlReader reader, string endNodeName, int depth)
		{
			try
			{
				// Gathers KeyValueEntry children until endNodeName closes; entries for which
				// ParsePortalKeyValueEntryNode returns null are skipped.
				var result = new List<PortalKeyValueEntry>();

				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							if ("KeyValueEntry".Equals(reader.LocalName))
							{
								var node = ParsePortalKeyValueEntryNode(reader, reader.Depth);
								if (node != null)
								{
									result.Add(node);
								}
							}
							break;
						case XmlNodeType.EndElement:
							if (endNodeName == reader.LocalName)
							{
								return result;
							}
							break;
					}
				}
			}
			catch (XmlException exception)
			{
				Log.LogException(exception, "HttpRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes");
			}

			return null;
		}

		//for KeyValueEntry
		private static PortalKeyValueEntry ParsePortalKeyValueEntryNode(XmlReader reader, int depth)
		{
			try
			{
				string currentTag = null;
				string key = null;
				string value = null;

				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							// currentTag is not reset on end tags, so it keeps the name of the
							// last element opened.
							currentTag = reader.LocalName;
							break;
						case XmlNodeType.EndElement:
							if ("KeyValueEntry".Equals(reader.LocalName))
							{
								// The closing KeyValueEntry must be at the same depth as its start
								// tag; otherwise the entry is rejected.
								if (depth != reader.Depth)
								{
									return null;
								}

								//hard implicit test to ensure that there is always at least a key in addnionalAttributes.
								//Even if the parser should not have an issue with a null key, I guess that every additionalAttribute
								//shall have at least a key!
								//Provider may provide a key without a value, in this case, the returned value shall be empty (null/"")
								if (key == null)
								{
									return null;
								}

								return new PortalKeyValueEntry(key, value);
							}
							break;
						case XmlNodeType.Text:
							switch (currentTag)
							{
								// The key comes from a name element. A missing value element
								// leaves value null.
								case "name":
									key = reader.Value;
									break;
								case "value":
									value = reader.Value;
									break;
								default:
									Log.Debug("HttpRuntime: Portal: Unknown XML Node in PortalKeyValueEntry = '" + currentTag + "'");
									break;
							}

							break;
					}
				}
			}
			catch (XmlException exception)
			{
				Log.LogException(exception, "HttpRuntime: Portal -> Error during Parsing KeyValueEntry");
			}

			return null;
		}
	}
}
