/*
 * Resolves Android string resources by name through a shared static Context that must be set
 * first; without it Get returns the name unchanged, and a name with no resource falls back to a
 * default or the name itself.
 */
using System;
using Android.Content;

namespace Galvira.Util
{
    internal static class Text
    {
        private static Context m_context = null;
        public static Context Context
        {
            get { return Text.m_context; }
            set
            {
                Text.m_context = value;
            }
        }

        public static string GetStringByName(string sId, string sDefault = "")
        {
            try
            {
                int iId = m_context.Resources.GetIdentifier(sId, "string", m_context.PackageName);
                // GetIdentifier returns 0 for an unknown name; then a null or empty default makes
                // the name itself the result, so Get("x_missing") returns "x_missing".
                if (iId == 0) return sDefault == "" || sDefault == null ? sId : sDefault;
                return m_context.GetString(iId);
            }
            catch (Exception)  // MissingResourceException
            {
                return sDefault == "" || sDefault == null ? sId : sDefault;
            }
        }

        internal static string Get(string sResName, string sDefault = null)
        {
            if (m_context == null) return sResName;
            // A null or empty name yields null before any lookup.
            if (sResName == null || sResName == String.Empty)
            {
                return null;
            }
            string sResValue = GetStringByName(sResName, sDefault);
            if (sResValue == null)
            {
                return sResName;
            }
            else
            {
                return sResValue;
            }
        }

        internal static string Format(string sResName, params object[] vaParams)
        {
            string sResValue = Text.Get(sResName);
            return String.Format(sResValue, vaParams);
        }
    }
}
