/*
 * Turns underscore-separated upper-case names into spaced words. An upper-case letter is kept and
 * the letters after it are lower-cased up to the next underscore, so FTC_FILE_LIST becomes Ftc
 * File List.
 */
using System;
using System.Linq;

namespace RDM.Ext;

public static class StringExt
{
	public static string ToPretty ( this string s )
	{
		var result = new System.Text.StringBuilder();
		bool capitalizeNext = false;

		foreach ( var c in s )
		{
			if ( c == '_' )
			{
				capitalizeNext = false;
				result.Append( ' ' );
			}
			else if ( capitalizeNext )
			{
				result.Append( char.ToLower( c ) );
			}
			else if ( char.IsUpper( c ) )
			{
				capitalizeNext = true;
				result.Append( c );
			}
			else
			{
				result.Append( c );
			}
		}

		return result.ToString();
	}
}
