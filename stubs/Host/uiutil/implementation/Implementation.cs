// Stand-in for the host program's API (namespace com.sap.nw.nwbc.uiutil.implementation): only what src/ uses.
using System;
using System.Collections.Generic;
using System.IO;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.uiutil.implementation
{
    /// <summary>A theme the host can show.</summary>
    public abstract class Theme
    {
        /// <summary>The value of the sap-theme URL parameter for this theme (null: none).</summary>
        public virtual string SapThemeUrlParameterValue { get; set; }
        /// <summary>The theme value put into WebUI URL mangling (null: none).</summary>
        public virtual string WUIManglingParameterValue { get; set; }
        public virtual bool HighContrast { get; set; }

        public bool IsHighContrast() { return HighContrast; }
    }

    /// <summary>A theme that comes with the host.</summary>
    public class NwbcBuiltInTheme : Theme
    {
        public NwbcBuiltInTheme(string sapTheme)
        {
            SapThemeUrlParameterValue = sapTheme;
            WUIManglingParameterValue = sapTheme;
        }
    }

    /// <summary>
    /// The current theme and the icons: an icon key names a PNG file "&lt;key&gt;.png" in <see cref="IconFolder"/>
    /// ("icons" beside the host assembly unless set).
    /// </summary>
    public class ThemeManager
    {
        public enum UseThemes
        {
            Never = 0,
            Optional = 1,
        }

        public static ThemeManager CurrentInstance { get; set; } = new ThemeManager();

        public static string IconFolder { get; set; } =
            Path.Combine(Path.GetDirectoryName(typeof(ThemeManager).Assembly.Location) ?? ".", "icons");

        private readonly List<BackendTheme> _customThemes = new List<BackendTheme>();

        public Theme CurrentTheme { get; set; } = new NwbcBuiltInTheme(null);
        /// <summary>The runtime the host loaded: its logged-on connection names the default theme.</summary>
        public Runtime Runtime { get; set; }
        /// <summary>
        /// The theme id that the logged-on connection's system information names as default (SysThemeId: a plain id
        /// or "id@rootUrl"), in upper case; null when no connection is logged on.
        /// </summary>
        public string DeafultThemeIdFromSystemInfo
        {
            get { return Runtime?.ActivePrimaryConnection()?.GetSysParamValue(SystemInfoParamT.SysThemeId)?.Split('@')[0].ToUpperInvariant(); }
        }
        public bool IsCustomThemeAvailable { get; set; }
        public bool IsCustomThemeAvailableAtBackend { get; set; }
        public UseThemes UseThemesMode { get; set; }

        public void AddCustomTheme(BackendTheme theme)
        {
            lock (_customThemes)
                if (!_customThemes.Contains(theme))
                    _customThemes.Add(theme);
        }

        public bool ContainsIcon(string iconKey)
        {
            return !string.IsNullOrEmpty(iconKey) && iconKey.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                   File.Exists(Path.Combine(IconFolder, iconKey + ".png"));
        }

        /// <summary>The icon key of the icon name in the size (e.g. "16x16"), or null when there is no such icon.</summary>
        public string GetIconResourceKey(string iconName, string size)
        {
            string key = iconName + size;
            return ContainsIcon(key) ? key : null;
        }

        /// <summary>The icon's PNG file in base64 ("&lt;key&gt;_rtl.png" first for right-to-left); null when there is none.</summary>
        public static string GetBase64StringForIcon(string iconKey, int width, int height, bool rtl = false)
        {
            if (!CurrentInstance.ContainsIcon(iconKey))
                return null;
            string path = Path.Combine(IconFolder, iconKey + ".png");
            string rtlPath = Path.Combine(IconFolder, iconKey + "_rtl.png");
            return Convert.ToBase64String(File.ReadAllBytes(rtl && File.Exists(rtlPath) ? rtlPath : path));
        }
    }

    public static class ThemeImage
    {
        /// <summary>The folder of the theme's images, as a URI ending in '/'.</summary>
        public static Uri GetThemeBase()
        {
            return new Uri(Path.GetFullPath(ThemeManager.IconFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        }
    }
}
