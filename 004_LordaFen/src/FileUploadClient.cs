/*
 * Uploads a file by reading it whole, Base64-encoding it into a small JSON body and posting it
 * through the bridge HTTP service with a 60-second timeout. The sync and async entry points share
 * BuildRequest and return the raw response body, or throw when no successful response comes back.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Threading.Tasks;
using LordaFen.Bridge;

internal static class FileUploadClient
{
	public static string UploadFile(string filePath)
	{
		HttpProxyResponse httpProxyResponse = LordaFen.AttachBridge.Services.Http.SendHttpRequest(FileUploadClient.BuildRequest(filePath), 60000);
		// A null response and an unsuccessful one are handled alike; the message falls back to
		// fixed text when ErrorMessage is null.
		bool flag = httpProxyResponse == null || !httpProxyResponse.Success;
		if (flag)
		{
			throw new Exception("草料二维码返回失败，ErrNo=" + (((httpProxyResponse != null) ? httpProxyResponse.ErrorMessage : null) ?? "未知"));
		}
		return httpProxyResponse.Body;
	}

	public static async Task<string> UploadFileAsync(string filePath)
	{
		HttpProxyResponse httpProxyResponse = await LordaFen.AttachBridge.Services.Http.SendHttpRequestAsync(FileUploadClient.BuildRequest(filePath), 60000);
		bool flag = httpProxyResponse == null || !httpProxyResponse.Success;
		if (flag)
		{
			throw new Exception("草料二维码返回失败，ErrNo=" + (((httpProxyResponse != null) ? httpProxyResponse.ErrorMessage : null) ?? "未知"));
		}
		return httpProxyResponse.Body;
	}

	private static HttpProxyRequest BuildRequest(string filePath)
	{
		string text = Convert.ToBase64String(File.ReadAllBytes(filePath));
		// Base64 output contains no quotes or backslashes, so splicing it into the JSON needs no
		// escaping; a 3 MB file becomes about 4 MB of text.
		string text2 = "{\r\n    \"ErrNo\": 0,\r\n    \"ErrMsg\": \"\",\r\n    \"Base64\": \"" + text + "\"\r\n}";
		return new HttpProxyRequest
		{
			Method = "POST",
			Url = "https://cli.im/api/qrcode/code",
			Body = text2,
			TimeoutMilliseconds = new int?(60000),
			Headers = new Dictionary<string, string>
			{
				{
					"Content-Type",
					"application/json; charset=utf-8"
				}
			}
		};
	}
}
