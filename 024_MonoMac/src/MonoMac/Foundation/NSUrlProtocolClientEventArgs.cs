/*
 * Six EventArgs subclasses that each hold the Foundation objects given to their constructors: a
 * redirect request with its response, a cached response, a response with a cache storage policy,
 * data, an error, or an authentication challenge. Each constructor copies its arguments into
 * public read-write properties without checks, so null arguments pass straight through.
 */
using System;

namespace MonoMac.Foundation
{
	public class NSUrlProtocolRedirectEventArgs : EventArgs
	{
		public NSUrlProtocolRedirectEventArgs (NSUrlRequest redirectedToEequest, NSUrlResponse redirectResponse)
		{
			RedirectedToEequest = redirectedToEequest;
			RedirectResponse = redirectResponse;
		}

		/// <summary>
		/// The setters are public, so a handler can replace either value after construction.
		/// </summary>
		public NSUrlRequest RedirectedToEequest {get;set;}
		public NSUrlResponse RedirectResponse { get ;set;}
	}

	public class NSUrlProtocolCachedResponseEventArgs : EventArgs
	{
		public NSUrlProtocolCachedResponseEventArgs (NSCachedUrlResponse cachedResponse)
		{
			CachedResponse = cachedResponse;
		}

		public NSCachedUrlResponse CachedResponse {get;set;}
	}

	public class NSUrlProtocolResponseEventArgs : EventArgs
	{
		/// <summary>
		/// The policy is stored beside the response it was passed with.
		/// </summary>
		public NSUrlProtocolResponseEventArgs (NSUrlResponse response, NSUrlCacheStoragePolicy policy)
		{
			Response = response;
			Policy = policy;
		}

		public NSUrlResponse Response {get;set;}
		public NSUrlCacheStoragePolicy Policy { get ;set;}
	}

	public class NSUrlProtocolDataEventArgs : EventArgs
	{
		public NSUrlProtocolDataEventArgs (NSData data)
		{
			Data = data;
		}

		public NSData Data {get;set;}
	}
	
	public class NSUrlProtocolErrorEventArgs : EventArgs
	{
		public NSUrlProtocolErrorEventArgs (NSError error)
		{
			Error = error;
		}
		
		public NSError Error {get;set;}
	}
	
	public class NSUrlProtocolChallengeEventArgs : EventArgs
	{
		public NSUrlProtocolChallengeEventArgs (NSUrlAuthenticationChallenge challenge)
		{
			Challenge = challenge;
		}
		
		public NSUrlAuthenticationChallenge Challenge {get;set;}
	}
}
