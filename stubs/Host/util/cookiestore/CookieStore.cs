// Stand-in for the host program's API (namespace com.sap.nw.nwbc.util.cookiestore): only what src/ uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace com.sap.nw.nwbc.util.cookiestore
{
    /// <summary>Cookies by URL, kept in one CookieContainer.</summary>
    public class CookieStore
    {
        private readonly CookieContainer _container = new CookieContainer();

        /// <summary>Adds (or, when <paramref name="overwrite"/>, replaces) the cookie for the URL.</summary>
        public void Add(Uri uri, Cookie cookie, string cookieHeader, bool overwrite)
        {
            if (cookie == null)
                return;
            if (!overwrite && GetNamedCookiesForUrl(uri, cookie.Name).Count > 0)
                return;
            if (string.IsNullOrEmpty(cookie.Domain))
                _container.Add(uri, cookie);
            else
                _container.Add(cookie);
        }

        public void Add(Uri uri, CookieCollection cookies)
        {
            foreach (Cookie cookie in cookies)
                Add(uri, cookie, null, true);
        }

        public List<Cookie> GetCookiesForUrl(Uri uri)
        {
            return _container.GetCookies(uri).Cast<Cookie>().Where(c => !c.Expired).ToList();
        }

        public List<Cookie> GetNamedCookiesForUrl(Uri uri, string name)
        {
            return GetCookiesForUrl(uri).Where(c => c.Name == name).ToList();
        }

        public List<Cookie> GetPrefixCookiesForUrl(Uri uri, string prefix)
        {
            return GetCookiesForUrl(uri).Where(c => c.Name.StartsWith(prefix, StringComparison.Ordinal)).ToList();
        }

        /// <summary>The store's own container: requests sent with it send these cookies and keep the ones they get back.</summary>
        public CookieContainer GetCookiesForUrlAsContainer(Uri uri)
        {
            return _container;
        }
    }

    /// <summary>One cookie of an answer, with the URL it came from and the Set-Cookie header.</summary>
    public class CookieData
    {
        public CookieData(Uri uri, Cookie cookie, string cookieHeader)
        {
            Uri = uri;
            Cookie = cookie;
            CookieHeader = cookieHeader;
        }

        public Uri Uri { get; private set; }
        public Cookie Cookie { get; private set; }
        public string CookieHeader { get; private set; }
    }

    /// <summary>The host's cookie handling: one internal store shared by the host.</summary>
    public class CookieHandler
    {
        public static readonly CookieHandler Instance = new CookieHandler();

        private readonly CookieStore _internalStore = new CookieStore();

        public CookieStore GetInternalCookieStore() { return _internalStore; }

        /// <summary>Adds the cookies for the URL to <paramref name="store"/>, or to the internal store when it is null.</summary>
        public void Add(CookieStore store, Uri uri, CookieCollection cookies)
        {
            (store ?? _internalStore).Add(uri, cookies);
        }
    }
}
