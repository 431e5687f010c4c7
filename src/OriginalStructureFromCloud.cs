/*
 * Holds the data shapes for platform settings and OS image entries, and a selector that picks one
 * image entry for an OS code, sub-code and language. FilterOutImage walks the list once. It
 * returns the first matching entry that has a locale starting with the language. Failing that, it
 * returns the first matching entry that lists "any", and otherwise null. OSInfo equality and
 * hashing use Code, SubCode and Index only, and ignore Locales and Wim.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace utilities
{
	public class Settings
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}

	public class Platform
	{
		public List<Settings> PFSettings{ get; set; }
	}

	public class WimInfo
	{
		public string Signature{ get; set; }
		public string Url{ get; set; }
	}

	public class OSInfo
	{
		public int Index {get; set;}
		public string Code { get; set; }
		public string SubCode{ get; set; }

		//
		// Languages the image supports; an entry "any" matches every language.
		//  We should treat it as list of different languages we will support.
		public List<string> Locales { get; set; }

		public List<WimInfo> Wim { get; set; }

		public override bool Equals(object obj)
		{
			if (obj == null || this.GetType() != obj.GetType())
			{
				return false;
			}

			OSInfo comparedOsInfo = obj as OSInfo;

			// Code and SubCode are compared case-sensitively here, unlike the case-insensitive
			// match in FilterOutImage.
			return comparedOsInfo!=null && string.Equals(this.Code, comparedOsInfo.Code) && string.Equals(this.SubCode, comparedOsInfo.SubCode) && this.Index == comparedOsInfo.Index;
		}

		public override int GetHashCode()
		{
			return string.Format("{0}:{1}:{2}", Code, SubCode, Index).GetHashCode();
		}
	}

	public class OSInfoOperation
	{
		private const string AnyLanguage="any";

		public static OSInfo FilterOutImage(List<OSInfo> osList, 
			string lang, 
			string os, string subos)
		{
			OSInfo retInfo = null;
			OSInfo anyLanguageInfo = null;

			if (null != osList)
			{
				foreach (OSInfo info in osList)
				{
					// Entries with null or empty Locales are skipped outright, even as an "any"
					// fallback.
					if (info.Locales != null &&
						info.Locales.Count()>0 && 
						String.Compare(os, info.Code, true) == 0 && 
						String.Compare(subos, info.SubCode, true) == 0)
					{
						if(info.Locales.Exists((string l)=>
							{
								// This is a prefix match: "en" matches "en-US", and an empty lang
								// matches every locale.
								return l.StartsWith(lang, StringComparison.OrdinalIgnoreCase);
							}))
						{
							retInfo = info;
							break;
						}
						// Only the first "any" entry in list order is kept, and a later
						// exact-language match still wins over it.
						if(null == anyLanguageInfo)
						{
							if(info.Locales.Exists((string l)=>
								{return l.ToLower()== AnyLanguage;}))
							{
								anyLanguageInfo=info;
							}	
						}
					}
				}
				if(null==retInfo && anyLanguageInfo!=null)
				{
					retInfo = anyLanguageInfo;
				}
			}
			return retInfo;
		}
	}
}
