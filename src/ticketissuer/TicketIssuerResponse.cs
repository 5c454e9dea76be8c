/*
 * Parses a ticket issuer XML reply into a response holding the runtime version and the reentrance
 * ticket. The reader walks the nodes, remembers the last start element's name, and assigns text
 * found under RUNTIME_VERSION or Ticket; text under other elements is ignored. Malformed XML is
 * logged, values read before the error are kept, and an object is returned in every case.
 */
using System.IO;
using System.Security;
using System.Xml;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.ticketissuer
{
	public class TicketIssuerResponse
	{
        public string RuntimeVersion { get; private set; }

        public SecureString ReentranceTicket { get; private set; }

        private TicketIssuerResponse()
		{
		}

		public static TicketIssuerResponse Parse(string xml)
		{
			string currentTag = null;
			TicketIssuerResponse details = new TicketIssuerResponse();

			try
			{
				using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)))
				{
                    reader.DtdProcessing = DtdProcessing.Ignore;

					while (reader.Read())
					{
						switch (reader.NodeType)
						{
							case XmlNodeType.Document:
								// ignore
								break;
							case XmlNodeType.Element:
								// The name is not cleared at end elements, so a later text node
								// under the same name overwrites the earlier value.
								currentTag = reader.Name;
								break;
							case XmlNodeType.EndElement:
								// ignore
								break;
							case XmlNodeType.Text:
								if (currentTag != null)
								{
									switch (currentTag)
									{
										case ("RUNTIME_VERSION"):
											details.RuntimeVersion = reader.Value;
											break;
                                        case("Ticket"):
                                            // The ticket text is turned into a SecureString as
                                            // soon as it is read.
                                            details.ReentranceTicket = reader.Value.AsSecureString();
                                            break;
									}
								}
								break;
						}
					}
				}
			}
			catch (XmlException e)
			{
				// Only XmlException is caught here.
				Log.LogException(e, "Failed to parse XML! Server provides ticket issuer data that is not well formed.");
			}

			return details;
		}
	}
}
