/*
 * Searches byte arrays for the earliest match among several patterns and copies ranges out of
 * them.
 */
using System.Linq;

namespace System.Collections.Generic
{
	public static class ByteArrayExtensions
	{
		public static int LocateFirst( this byte[] buffer, params byte[][] patterns )
		{
			return LocateFirstFrom( buffer, 0, patterns );
		}

		public static int LocateFirstFrom( this byte[] buffer, int indexFrom, params byte[][] patterns )
		{
			// Scanning stops where the shortest pattern no longer fits, and longer patterns are
			// skipped near the end.
			int limit = buffer.Length - patterns.Min( pattern => pattern.Length );

			for ( int pos = indexFrom; pos <= limit; pos++ )
			{
				// Patterns are tried in order at each position, so the earliest position wins; for
				// example, buffer {1,2,3} with patterns {3} and {2,3} returns 1.
				foreach ( byte[] pattern in patterns )
				{
					if ( pos + pattern.Length > buffer.Length )
						continue;

					int patternPos = 0;
					for ( ; patternPos < pattern.Length; patternPos++ )
					{
						if ( buffer[pos + patternPos] != pattern[patternPos] )
							break;
					}

					if ( patternPos == pattern.Length )
						return pos;
				}
			}

			return -1;
		}

		public static byte[] SubArray( this byte[] buffer, int fromPosition, int length )
		{
			if ( (length - fromPosition) == buffer.Length )
				return buffer;

			byte[] newBuffer = new byte[length];
			Buffer.BlockCopy( buffer, fromPosition, newBuffer, 0, length );
			return newBuffer;
		}
	}
}
