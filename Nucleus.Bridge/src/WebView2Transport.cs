using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.WebView2.Core;

namespace Nucleus.Bridge
{
	/// <summary>
	///     Connects a <see cref="BridgeHost"/> to the WebView2 control: receives messages from the page,
	///     posts responses and events back, and stops when a new page loads.
	/// </summary>
	/// <remarks>
	///     <para>
	///         WebView2 must be used on the UI thread, so the host must have the UI thread's
	///         <c>SynchronizationContext</c>.
	///     </para>
	///     <para>
	///         The page asks for the native paths of dropped files with <c>$/filePaths</c>. The files do
	///         not arrive in the message: WebView2 puts them in
	///         <see cref="CoreWebView2WebMessageReceivedEventArgs.AdditionalObjects"/>, so this transport
	///         reads them from there and answers that request itself.
	///     </para>
	/// </remarks>
	public sealed class WebView2Transport : IDisposable
	{
		/// <summary>The method the page uses to get the native, full paths of dropped files.</summary>
		public const string FilePathsMethod = "$/filePaths";

		private readonly CoreWebView2 _webView;
		private readonly BridgeHost _host;
		private readonly string _origin;
		private bool _disposed;

		/// <param name="webView">The control, after CoreWebView2 initialization.</param>
		/// <param name="host">The host; it must have a UI <c>SynchronizationContext</c> captured.</param>
		/// <param name="allowedOrigin">The origin of the UI, for example https://app.example/; messages from any other origin are dropped.</param>
		public WebView2Transport(CoreWebView2 webView, BridgeHost host, string allowedOrigin)
		{
			if (host.SynchronizationContext == null)
			{
				throw new ArgumentException("Create the BridgeHost with the UI thread's SynchronizationContext: WebView2 must be called on the UI thread.", nameof(host));
			}

			_webView = webView ?? throw new ArgumentNullException(nameof(webView));
			_host = host;
			_origin = Origin.Of(allowedOrigin) ?? throw new ArgumentException($"'{allowedOrigin}' is not an absolute URL.", nameof(allowedOrigin));

			// Every subscription here is undone in Dispose.
			_webView.WebMessageReceived += OnWebMessageReceived;
			_webView.ContentLoading += OnContentLoading;
			_host.Outgoing += Post;
		}

		/// <summary>Detaches from the control and the host; call this before disposing the WebView.</summary>
		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}

			// Set before unsubscribing so a Post already in flight returns instead of posting.
			_disposed = true;
			_host.Outgoing -= Post;
			_webView.WebMessageReceived -= OnWebMessageReceived;
			_webView.ContentLoading -= OnContentLoading;
		}

		private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
		{
			// Checked before the message is read, so a foreign page's content is never parsed.
			if (!Origin.Matches(e.Source, _origin))
			{
				_host.Log(BridgeLogLevel.Warning, $"ignored a message from {e.Source}");
				return;
			}

			string message;
			try
			{
				// Throws ArgumentException when the page posted something other than a string.
				message = e.TryGetWebMessageAsString();
			}
			catch (ArgumentException)
			{
				_host.Log(BridgeLogLevel.Warning, "ignored a message that is not a string (post JSON strings only)");
				return;
			}

			// Our own methods (for example $/filePaths) are answered with the files that came along.
			string reply = TryAnswerFilePaths(message, e);
			if (reply == null)
			{
				// Awaited on the UI context the event was raised on, so the Post below runs on the
				// UI thread.
				reply = await _host.HandleAsync(message);
			}

			// Null means there is nothing to send back, for example after a notification.
			if (reply != null)
			{
				Post(reply);
			}
		}

		/// <summary>Answers <c>$/filePaths</c> with the native, trusted paths of the files the message arrived with; <c>null</c> when the message is not one to answer.</summary>
		private string TryAnswerFilePaths(string message, CoreWebView2WebMessageReceivedEventArgs e)
		{
			IReadOnlyList<object> additional = e.AdditionalObjects;
			// Without attached objects, even a $/filePaths request goes to the host.
			if (additional == null || additional.Count == 0)
			{
				return null;
			}

			JsonRpcRequest request = JsonRpcRequest.Parse(message, out _);
			// A notification has no id, so there is nothing to reply to.
			if (request?.Method != FilePathsMethod || request.IsNotification)
			{
				return null;
			}

			// Non-file objects are skipped; the result can be an empty array.
			string[] paths = additional.OfType<CoreWebView2File>().Select(f => f.Path).ToArray();
			_host.Log(BridgeLogLevel.Debug, $"{FilePathsMethod} #{request.IdText}: {paths.Length} file(s)");
			return JsonRpcWriter.Result(request.Id, paths);
		}

		private void OnContentLoading(object sender, CoreWebView2ContentLoadingEventArgs e)
		{
			// Every pending request is from a page that no longer exists.
			_host.CancelAll();
		}

		private void Post(string message)
		{
			// The origin is checked again at send time, because the page may have navigated since
			// the request arrived.
			if (_disposed || !Origin.Matches(_webView.Source, _origin))
			{
				return; // Never send bridge traffic to a page that is not ours.
			}

			try
			{
				_webView.PostWebMessageAsString(message);
			}
			catch (InvalidOperationException exception)
			{
				// The WebView was closed between the check and the post.
				_host.Log(BridgeLogLevel.Debug, $"message not posted: the WebView is closed ({exception.Message})");
			}
		}
	}

	/// <summary>Scheme, host, and port of a URL.</summary>
	internal static class Origin
	{
		/// <summary>The origin of a URL, or <c>null</c> when it is not absolute.</summary>
		public static string Of(string url)
		{
			if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
			{
				return null;
			}

			return uri.GetLeftPart(UriPartial.Authority);
		}

		/// <summary>
		/// A null or relative URL gives null, which never equals the non-null origin, so it never
		/// matches.
		/// </summary>
		public static bool Matches(string url, string origin) =>
			string.Equals(Of(url), origin, StringComparison.OrdinalIgnoreCase);
	}
}
