/*
 * Builds a configuration object from the flat key/value pairs a server sends for its CONFIGURATION
 * section. Initialize is the only way to get an instance. It starts from the defaults set by the
 * private constructor and routes each known key to a property or to the nested System object. It
 * warns on unknown keys and finally expands a host-relative branding image. THEME_ATTRIBUTES is
 * split further into its own dictionary by SplitToValuePairs. The two ToString overloads render
 * the set values as tab-indented lines, and the StringBuilder form lets a caller such as
 * SystemInfo append several sections into one buffer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.systeminfo {
    /// <summary>
    /// Apart from PatchLevel (-1) and System (an empty object), every property stays null unless
    /// Initialize receives its key. The keyword comments record server-side defaults, but
    /// Initialize does not apply those defaults.
    /// </summary>
    public class Configuration {
        //  <OPTIONAL keyword="PATCH_LEVEL" default="-1"/>
        public Int32 PatchLevel { get; protected set; }

        //  <MANDATORY keyword="RUNTIME_VERSION"/>
        public Version RuntimeVersion { get; protected set; }

        //  <MANDATORY keyword="BASE_URL" ptype="CONFIG_URL?" example="sap/nwbc/desktop"/> 
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "url", Justification = "See XML definition")]
        //map = "ClientBaseURL", default = "nwbc/desktop"
        public String BaseUrl { get; set; }

        //  <MANDATORY keyword="FULL_QUALIFIED_BASE_URL" ptype="CONFIG_URL" example="http://myserver:1080/sap/nwbc/desktop?sap-client=001"/
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "url", Justification = "See XML definition")]
        //map = "FullBaseURL"
        public String FullBaseUrl { get; set; }

        /// <summary>
        /// Set from FULL_QUALIFIED_HOST. Initialize uses it as the prefix for a branding image path
        /// that starts with '/'.
        /// </summary>
        public String FullHost { get; set; }

        //  <OPTIONAL keyword="CSS_URL" default="%%BASEURL%%/portal_content/system_theme/application/css/custom.css"/>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "url", Justification = "See XML definition")]
        //map = "CssURL"
        public String CssUrl { get; set; }

        //  <OPTIONAL keyword="COCKPIT_TITLE" default=""/>
        public String CockpitTitle { get; protected set; }

        //  <OPTIONAL keyword="BRANDING_IMAGE" ptype="CONFIG_URL" default="%%BASEURL%%/themes/nwbc/pictures/NWBranding.png"/>
        public String BrandingImage { get; protected set; }

        //  <OPTIONAL keyword="BRANDING_URL" default=""/>
        //map = "BrandingURL"
        public String BrandingUrl { get; protected set; }

        //  <OPTIONAL keyword="BUSINESS_LINE" default=""/>
        public String BusinessLine { get; protected set; }

        //  <OPTIONAL keyword="INSTALL_DIRECTORY" default="portal_content/"/>
        public String InstallDir { get; protected set; }

        //  <OPTIONAL keyword="LOGOFF_URL" ptype="CONFIG_URL" default=""/>
        //map = "LogOffURL"
        public String LogOffUrl { get; protected set; }

        //  <SYSTEM> values
        public com.sap.nw.nwbc.httpruntime.systeminfo.System System { get; protected set; }

        //  <AssociatedServices_Service>
        //map = "GetAssociatedApps"
        public String AssociatedAppsService { get; protected set; }
        //map = "GetAssociatedLinks"
        public String AssociatedLinksService { get; protected set; }
        //map = "GetAssociated"
        public String AssociatedService { get; protected set; }
        //map = "GetAssociatedSearches"
        public String AssociatedSearchesService { get; protected set; }

        //  <SearchManager>
        //map = "Search_Service"
        public String ExpandHost { get; protected set; }

        //  <SystemAlias>
        public String ListSystemAliases { get; protected set; }
        public String ResolveSystemAlias { get; protected set; }
        /// <summary>
        /// Set from SYSTEM_ALIAS_LAST_MODIFIED. This entry and the alias and theme entries below
        /// are stored as raw strings, with no parsing or validation.
        /// </summary>
        public String SystemAliasLastModified { get; protected set; }

        //  <Themes and search services>
        public String UseThemes { get; protected set; }
        public String GetThemes { get; protected set; }
        public String GetQueriedApplications { get; protected set; }
        public String MaxAltModes { get; protected set; }

        /// <summary>
        /// Constructor is private. Instances are created by the
        /// Initialize factory method.
        /// </summary>
        private Configuration() {
            // System is created up front so the SYSTEM_* cases in Initialize can write into it
            // without a null check.
            System = new com.sap.nw.nwbc.httpruntime.systeminfo.System();
            // -1 stands for no patch level and is kept when PATCH_LEVEL is absent.
            PatchLevel = -1;
        }

        /// <summary>
        /// Factory method, which takes a set of key-value pairs features
        /// and assigns the values to the provided most specific Configuration member.
        /// </summary>
        /// <param name="inParams">Dictionary with Server defined configuration(Values)</param>
        /// <returns>Configuration an fully initialized instance of the Configuration class</returns>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "string", Justification = "Read from Server, object based")]
        public static Configuration Initialize(Dictionary<String, String> inParams) {
            Configuration config = new Configuration();
            
            // Each key is handled on its own. A Dictionary cannot carry a key twice, and nothing
            // depends on enumeration order, because the only step that combines keys (branding
            // image plus host) runs after the loop.
            foreach (KeyValuePair<String, String> pair in inParams) {
                switch (pair.Key) {
                    case "RUNTIME_VERSION":
                        // An empty value leaves RuntimeVersion null. A value the Version
                        // constructor cannot parse, such as "7" or "7.x", throws out of
                        // Initialize, and no Configuration is returned.
                        config.RuntimeVersion = pair.Value.IsSet() ? new Version(pair.Value) : null;
                        break; 
                    case "BASE_URL":
                        config.BaseUrl = pair.Value;
                        break; 
                    case "FULL_QUALIFIED_BASE_URL":
                        config.FullBaseUrl = pair.Value;
                        break; 
                    case "SYSTEM_ALIAS_LAST_MODIFIED":
                        config.SystemAliasLastModified = pair.Value;
                        break; 
                    case "CSS_URL":
                        config.CssUrl = pair.Value;
                        break; 
                    case "FULL_QUALIFIED_HOST":
                        config.FullHost = pair.Value;
                        break; 
                    case "COCKPIT_TITLE":
                        config.CockpitTitle = pair.Value;
                        break; 
                    case "BRANDING_IMAGE":
                        config.BrandingImage = pair.Value;
                        break; 
                    case "BRANDING_URL": 
                        config.BrandingUrl = pair.Value;
                        break;
                    case "BUSINESS_LINE":
                        config.BusinessLine = pair.Value;
                        break; 
                    case "INSTALL_DIRECTORY":
                        config.InstallDir = pair.Value;
                        break; 
                    case "LOGOFF_URL":
                        config.LogOffUrl = pair.Value;
                        break; 
                    case "SYSTEM_TYPE":
                        // The SYSTEM_* keys fill the nested System object field by field. Fields
                        // with no matching key, such as patch_level, stay null, because
                        // PATCH_LEVEL goes to PatchLevel instead.
                        config.System.type = pair.Value;
                        break; 
                    case "SYSTEM_REPOSITORY":
                        config.System.repository = pair.Value;
                        break; 
                    case "SYSTEM_HOST":
                        config.System.host = pair.Value;
                        break; 
                    case "SYSTEM_ID":
                        config.System.id = pair.Value;
                        break; 
                    case "SYSTEM_INSTANCE":
                        config.System.instance = pair.Value;
                        break; 
                    case "SYSTEM_SERVICE":
                        config.System.service = pair.Value;
                        break; 
                    case "SYSTEM_RELEASE":
                        config.System.release = pair.Value;
                        break; 
                    case "SYSTEM_SAP_BASIS":
                        config.System.release_basis = pair.Value;
                        break; 
                    case "SYSTEM_TROUBLE_SHOOTING_URL": 
                        config.System.trouble_shooting_url = pair.Value;
                        break; 
                    case "SYSTEM_WEBGUI_PATH": 
                        config.System.webgui_path = pair.Value;
                        break;
                    case "THEME_ATTRIBUTES":
                        // The raw "k=v;k=v" text becomes a dictionary; SplitToValuePairs decides
                        // how malformed entries are treated.
                        config.System.theme_attributes = SplitToValuePairs(pair.Value);
                        break;                    
                    case "PATCH_LEVEL": 
                        // An empty value gives the declared default of -1. Non-numeric text makes
                        // Convert throw a FormatException.
                        config.PatchLevel =  pair.Value.IsSet() ? Convert.ToInt32(pair.Value) : -1;
                        break;                     
                    case "GET_ASSOCIATED_APPS":
                        config.AssociatedAppsService = pair.Value;
                        break; 
                    case "GET_ASSOCIATED_LINKS":
                        config.AssociatedLinksService = pair.Value;
                        break; 
                    case "GET_ASSOCIATED_SEARCHES":
                        config.AssociatedSearchesService = pair.Value;
                        break; 
                    case "GET_ASSOCIATED":
                        config.AssociatedService = pair.Value;
                        break; 
                    case "RESOLVE_SYSTEM_ALIAS":
                        config.ResolveSystemAlias = pair.Value;
                        break; 
                    case "LIST_SYSTEM_ALIASES":
                        config.ListSystemAliases = pair.Value;
                        break; 
                    case "EXPAND_HOST":
                        config.ExpandHost = pair.Value;
                        break;
                    case "USE_THEMES":
                        config.UseThemes = pair.Value;
                        break;
                    case "GET_THEMES":
                        config.GetThemes = pair.Value;
                        break;
                    case "GET_QUERIED_APPLICATIONS":
                        config.GetQueriedApplications = pair.Value;
                        break;
                    case "MAX_ALT_MODES":
                        config.MaxAltModes = pair.Value;
                        break;
                    case "SYSTEM_INSTANCE_NAME":
                        config.System.instance_name = pair.Value;
                        break;
                    
                    // These keys fall through to a bare break, which keeps them out of the warning
                    // in the default branch.
                    case "SEARCH_ENGINE":
                    case "HELP_LINK":
                    case "SUPPORT_KEY":
                    case "THEME_HANDLER":
                    case "NAME":
                    case "DISPLAY":
                    case "VALUE":
                    case "SINGLE_WORKCENTER":
                    case "AUTO_HIDE_LONE_WORKCENTERS":
                        ////////////// NOT EVALUATED => (XHTML ONLY)
                        break;

                    default:
                        // Any other key is logged as a warning with its value and is otherwise
                        // ignored; the loop goes on with the next pair.
                        Log.Warn("Server defined configuration parameter(GetSystemInfo->CONFIGURATION): '" + pair.Key + "' = '{"+pair.Value+"}' will not be evaluated by NWBC for Desktop");
                        break;
                }
            }

            // Branding image doesn't include the full host - need to add
            if(config.BrandingImage != null && config.BrandingImage.StartsWith("/"))
            {
                config.BrandingImage = config.FullHost + config.BrandingImage;
            }

            return config;
        }

        /// <summary>
        /// Turns "a=1;b=2;junk" into {a:1, b:2}: the text is split on ';' and segments without '='
        /// are skipped.
        /// </summary>
        private static Dictionary<String, String> SplitToValuePairs(String values)
        {
            Dictionary<String, String> dict = new Dictionary<string, string>();

            String[] valueList = values.Split(';');
            foreach (String s in valueList)
            {
                if (s.Contains("="))
                {
                    // Only the text before the first '=' and the text between the first and second
                    // '=' are kept. So "a=b=c" yields key "a" with value "b", and "=x" yields an
                    // empty key.
                    String[] kv = s.Split('=');
                    String key = kv[0];
                    String value = kv[1];

                    // Add throws ArgumentException if the same key appears twice, and that
                    // exception propagates out of Initialize.
                    dict.Add(key, value);
                }
            }

            return dict;
        }

        public override String ToString()
        {
            // Passing null makes the overload below allocate a fresh builder.
            return ToString(null).ToString();
        }

        /// <summary>
        /// Appends one tab-indented "name:&lt;tab&gt;value" line for each non-null property and
        /// returns the same builder it wrote to, so calls can be chained. PatchLevel, CssUrl and
        /// the service, alias and theme strings are not written.
        /// </summary>
        public StringBuilder ToString(StringBuilder output) {
            if (output == null)
                output = new StringBuilder(1024);

            if (RuntimeVersion != null) {
                output.Append("\t RuntimeVersion:\t").AppendLine(RuntimeVersion.ToString());
            }
            if (FullBaseUrl != null) {
                output.Append("\t fullURL:\t").AppendLine(FullBaseUrl);
            }
            if (FullHost != null) {
                output.Append("\t host:\t").AppendLine(FullHost);
            }
            if (BaseUrl != null) {
                output.Append("\t url:\t").AppendLine(BaseUrl);
            }
            if (CockpitTitle != null) {
                output.Append("\t CockpitTitle:\t").AppendLine(CockpitTitle);
            }
            if (BrandingImage != null) {
                output.Append("\t BrandingImage:\t").AppendLine(BrandingImage);
            }
            if (BrandingUrl != null) {
                output.Append("\t BrandingUrl:\t").AppendLine(BrandingUrl);
            }
            if (BusinessLine != null) {
                output.Append("\t BusinessLine:\t").AppendLine(BusinessLine);
            }
            if (InstallDir != null) {
                output.Append("\t InstallDir:\t").AppendLine(InstallDir);
            }
            if (LogOffUrl != null) {
                output.Append("\t LogOffUrl:\t").AppendLine(LogOffUrl);
            }
            if (System != null) {
                // The nested System text is wrapped in a brace block on lines of its own.
                output.AppendLine("\t SYSTEM: {").AppendLine(System.ToString()).AppendLine("\t}");
            }

            return output;
        }
    }
}
