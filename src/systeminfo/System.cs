/*
 * Holds the descriptive fields of one backend system as plain settable strings plus a theme
 * attribute dictionary, and renders the non-null ones as indented text for diagnostics.
 */
using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.httpruntime.systeminfo {
    /// <summary>
    /// Configuration.Initialize fills these fields from the SYSTEM_* and THEME_ATTRIBUTES keys; it
    /// never sets patch_level or last_cache_cleaned.
    /// </summary>
    public class System : ISystem {
        #region System jco3

        public String type { get; set; }
        public String repository { get; set; }
        public String host { get; set; }
        public String id { get; set; }
        public String instance { get; set; }
        public String instance_name { get; set; }
        public String service { get; set; }
        public String release { get; set; }
        public String release_basis { get; set; }
        //map = getTroubleShootingURL
        public String trouble_shooting_url { get; set; }
        public String patch_level { get; set; }
        public String webgui_path { get; set; }
        public String last_cache_cleaned { get; set; }

        public Dictionary<String, String> theme_attributes { get; set; }
        #endregion
        public override string ToString() {
            // Each non-null field after type starts with a newline, so the text begins with a
            // newline when type is null. last_cache_cleaned is always written, as an empty value
            // when null, and instance_name is not written.
            return
                   (type != null ? "\t\t type:\t" + type : "") +
                   (repository != null ? "\n\t\t repository:\t" + repository : "") +
                   (host != null ? "\n\t\t host:\t" + host : "") +
                   (id != null ? "\n\t\t id:\t" + id : "") +
                   (instance != null ? "\n\t\t instance:\t" + instance : "") +
                   (service != null ? "\n\t\t service:\t" + service : "") +
                   (release != null ? "\n\t\t release:\t" + release : "") +
                   (release_basis != null ? "\n\t\t release_basis:\t" + release_basis : "") +
                   (trouble_shooting_url != null ? "\n\t\t trouble_shooting_url:\t" + trouble_shooting_url : "") +
                   (webgui_path != null ? "\n\t\t webgui_path:\t" + webgui_path : "") +
                   (theme_attributes != null ? "\n\t\t theme_attributes:\t" + theme_attributes : "") +
                   (patch_level != null ? "\n\t\t patch_level:\t" + patch_level : "") +
                   "\n\t\t last_cache_cleaned:\t" + last_cache_cleaned;
        }
    }
}
