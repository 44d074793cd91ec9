using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Web requests for coroutines: Send is yielded until the request is done.
/// </summary>
public static class WebRequestHelper
{
	/// <summary>
	/// Requests in flight that close a session on the server.
	/// </summary>
	public static int ied;

	public static UnityWebRequestAsyncOperation Send(UnityWebRequest request)
	{
		return request.SendWebRequest();
	}

	public static bool HasError(UnityWebRequest request)
	{
		return request.result != UnityWebRequest.Result.Success;
	}

	/// <summary>
	/// Starts a GET of the url with the extra parameters, and calls onDone with the request when it is done,
	/// failed or not. The returned coroutine can be yielded.
	/// </summary>
	public static Coroutine Get(string url, Action<UnityWebRequest> onDone, QueryParam[] extraParams, bool flag)
	{
		if (extraParams != null)
		{
			foreach (QueryParam param in extraParams)
				url = NetworkSession.AppendQueryParam(url, param, url.IndexOf('?') < 0);
		}
		return GameUtils.StartRoutine(Fetch(UnityWebRequest.Get(url), onDone));
	}

	static IEnumerator Fetch(UnityWebRequest request, Action<UnityWebRequest> onDone)
	{
		yield return Send(request);
		onDone?.Invoke(request);
	}
}
