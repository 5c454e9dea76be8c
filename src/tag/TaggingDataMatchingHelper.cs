/*
 * Matches a string against a simple wildcard pattern in which '*' stands for any run of
 * characters. Match first handles a null input or pattern itself. It then looks up or builds a
 * matcher delegate for the pattern and caches it in a static dictionary keyed by the pattern text,
 * so each distinct pattern is analysed once. SimpleMatchDelegates picks the matcher from the
 * pattern's shape. The filter classes hold the pattern pieces, and their methods ignore the
 * pattern argument that the delegate signature passes in.
 */
using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.httpruntime.tag
{
    public class TaggingDataMatchingHelper
    {
        /// <summary>
        /// Grows by one entry for each distinct non-null pattern; nothing removes entries.
        /// </summary>
        private static Dictionary<string, MatchDelegate> filters = new Dictionary<string, MatchDelegate>();

        public delegate bool MatchDelegate(string input, string matchingPattern);
        
        public static bool Match(String input, String matchingPattern)
        {
            // A null pattern matches only a null input, and a non-null pattern never matches a
            // null input, so the matchers below can assume non-null text.
            if (matchingPattern == null)
            {
                return input == null;
            }

            if (input == null)
            {
                return false;
            }

            if(filters.ContainsKey(matchingPattern))
            {
                return filters[matchingPattern](input, matchingPattern);
            }

            MatchDelegate matcher = SimpleMatchDelegates.MatchingDelegate(matchingPattern);
            filters.Add(matchingPattern, matcher);

            return matcher(input, matchingPattern);
        }


        protected static class SimpleMatchDelegates
        {
            public static MatchDelegate MatchingDelegate(String matchingPattern)
            {
                // "" matches only the empty string, and "*" or "**" match anything, including the
                // empty string.
                switch(matchingPattern)
                {
                    case "": return Empty;
                    case "*":
                    case "**": return Any;
                }

                //  Pattern like *FFF 
                String[] parts = matchingPattern.Split('*');

                // Split gives one piece more than there are '*' characters, so a single piece
                // means no wildcard and an exact, case-sensitive comparison.
                switch (parts.Length)
                {
                    case 1: return CheckIfEqual;
                    case 2:
                        if(String.IsNullOrEmpty(parts[0]))
                        {
                            //  *XXX
                            return new EndsWithFilter(parts[1]).EndsWith;
                        }
                        else if (String.IsNullOrEmpty(parts[1]))
                        {
                            //  XXX*
                            return new StartsWithFilter(parts[0]).StartsWith;
                        }
                        else
                        {
                            //  XXX*YYY
                            return new MiddleFilter(parts[0], parts[1]).Middle;
                        }

                    default:
                        // Two or more '*' go to DefaultFilter; for example, "a*b*c" splits into
                        // ["a","b","c"].
                        return new DefaultFilter(parts).Default;
                }
            }

            public static Boolean Any(String input, String matchingPattern)
            {
                return true;
            }


            public static Boolean CheckIfEqual(String input, String matchingPattern)
            {
                return input.Equals(matchingPattern);
            }


            public static Boolean Empty(String input, String matchingPattern)
            {
                return input.Length == 0;
            }

            
            private class MiddleFilter
            {
                private String Prefix { get; set; }
                private String Suffix { get; set; }

                public MiddleFilter(String prefix, String suffix)
                {
                    Prefix = prefix;
                    Suffix = suffix;
                }

                /// <summary>
                /// For the pattern "ab*yz", the input "abcyz" passes because it starts with "ab"
                /// and ends with "yz".
                /// </summary>
                public bool Middle(String input, String matchingPattern)
                {
                    if(!input.StartsWith(Prefix))
                    {
                        return false;
                    }

                    return input.EndsWith(Suffix);
                }
            }

            private class StartsWithFilter
            {
                private String Prefix { get; set; }
                
                public StartsWithFilter(String prefix)
                {
                    Prefix = prefix;
                }

                public bool StartsWith(String input, String matchingPattern)
                {
                    return input.StartsWith(Prefix);                    
                }
            }

            private class EndsWithFilter
            {
                private String Suffix { get; set; }
                
                public EndsWithFilter(String suffix)
                {
                    Suffix = suffix;
                }

                public bool EndsWith(String input, String matchingPattern)
                {
                    return input.EndsWith(Suffix);
                }
            }

            private class DefaultFilter
            {
                private String[] Parts { get; set; }

                public DefaultFilter(String[] parts)
                {
                    Parts = parts;                    
                }

                public bool Default(String input, String matchingPattern)
                {
                    // pos marks where the next middle part may begin, so middle parts must occur
                    // in pattern order.
                    int pos = 0;

                    if(!String.IsNullOrEmpty(Parts[0]))
                    {
                        if (!input.StartsWith(Parts[0]))
                        {
                            return false;
                        }
                        else
                        {
                            pos = Parts[0].Length;
                        }
                    }

                    // Trace "a*b*c" on "axbyc": the prefix sets pos to 1, "b" is found at 2 so pos
                    // becomes 3, and the input ends with "c", giving true. An empty first or last
                    // part, as in "*b*", skips that end's check.
                    for (int i = 1; i < Parts.Length - 1; i++)
                    {
                        if (pos >= input.Length)
                        {
                            return false;
                        }
                        pos = input.IndexOf(Parts[i], pos);
                        if (pos < 0)
                        {
                            return false;
                        }
                        pos += Parts[i].Length;
                    }
                    
                    String end = Parts[Parts.Length - 1];
                    if (!String.IsNullOrEmpty(end))
                    {
                        if (!input.EndsWith(end))
                        {
                            return false;
                        }
                    }
                    
                    return true;
                }
            }
            
        }

    }
}
