/*
 * Checks that AIWebSocketHandler can send two replies at once on a socket that throws when a send
 * overlaps another. The test puts its own socket into the handler's non-public Socket property,
 * starts both sends together and waits for them. It then checks that both texts arrived, in either
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>
	/// AIWebSocketHandler's sends to the browser, on a socket that, like a real one, allows one send at a
	/// time (Mono's System.Web cannot accept a WebSocket, so the program cannot run them).
	/// </summary>
	public class AIWebSocketHandlerTests
	{
		private class Socket : WebSocket
		{
			/// <summary>
			/// This is 0 while idle and 1 while a send is in flight. Interlocked.Exchange sets it
			/// to 1 and returns the old value, so a caller that overlaps another sees 1 and throws.
			/// </summary>
			private int _sending;
			public readonly List<string> Sent = new List<string>();

			public override async Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
			{
				if (Interlocked.Exchange(ref _sending, 1) == 1)
					throw new InvalidOperationException("There is already one outstanding 'SendAsync' call for this WebSocket instance.");
				// The 20 ms pause keeps each send in flight, so two sends that the handler does
				// not serialize would overlap.
				await Task.Delay(20);
				_sending = 0;
				// Sends may complete on different pool threads, so adding to the list is locked.
				lock (Sent)
					Sent.Add(Encoding.UTF8.GetString(buffer.Array, buffer.Offset, buffer.Count));
			}

			public override WebSocketState State => WebSocketState.Open;
			public override WebSocketCloseStatus? CloseStatus => null;
			public override string CloseStatusDescription => null;
			public override string SubProtocol => null;
			public override void Abort() { }
			public override void Dispose() { }
			public override Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) => Task.CompletedTask;
			public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) => Task.CompletedTask;
			public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken) => throw new NotSupportedException();
		}

		[Fact]
		public void TwoRepliesAtOnceBothGoOut()
		{
			var socket = new Socket();
			var handler = new AIWebSocketHandler(null);
			// The property is not public, so it is set by reflection. If it is renamed,
			// GetProperty returns null and SetValue throws NullReferenceException.
			typeof(WebSocketHandlerBase).GetProperty("Socket", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(handler, socket);
			Task.WaitAll(handler.SendAsync("první"), handler.SendAsync("druhá"));
			// The order in which the sends finish is not fixed, so the texts are sorted before
			// comparing.
			Assert.Equal(new[] { "druhá", "první" }, socket.Sent.ToArray().OrderBy(s => s));
		}
	}
}
