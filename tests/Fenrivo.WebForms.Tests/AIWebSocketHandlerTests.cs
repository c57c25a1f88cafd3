using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>
	/// AIWebSocketHandler's sends and questions to the browser, on a socket that, like a real one, allows
	/// one send at a time (Mono's System.Web cannot accept a WebSocket, so the program cannot run them).
	/// </summary>
	public class AIWebSocketHandlerTests
	{
		private class Socket : WebSocket
		{
			private int _sending;
			public readonly List<string> Sent = new List<string>();
			public Exception Fail;

			public override async Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
			{
				if (Interlocked.Exchange(ref _sending, 1) == 1)
					throw new InvalidOperationException("There is already one outstanding 'SendAsync' call for this WebSocket instance.");
				await Task.Delay(20);
				_sending = 0;
				if (Fail != null)
					throw Fail;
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

		private static AIWebSocketHandler Handler(Socket socket)
		{
			var handler = new AIWebSocketHandler(null);
			typeof(WebSocketHandlerBase).GetProperty("Socket", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(handler, socket);
			return handler;
		}

		/// <summary>The browser's answer, straight to its handler (under Mono the dynamic dispatch of OnMessageReceived cannot bind on this class).</summary>
		private static void AlertAnswered(AIWebSocketHandler handler, int id, bool result) =>
			typeof(AIWebSocketHandler).GetMethod("HandleDisplayAlertResult", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(handler, new object[] { new JObject { ["id"] = id, ["result"] = result } });

		/// <summary>A lost connection; its StackTrace is not built, because Mono cannot build one through WebSocketHandlerBase.</summary>
		private class ConnectionLost : Exception
		{
			public override string StackTrace => null;
		}

		[Fact]
		public void TwoRepliesAtOnceBothGoOut()
		{
			var socket = new Socket();
			var handler = Handler(socket);
			Task.WaitAll(handler.SendAsync("první"), handler.SendAsync("druhá"));
			Assert.Equal(new[] { "druhá", "první" }, socket.Sent.ToArray().OrderBy(s => s));
		}

		[Fact]
		public void AnAlertAnsweredInTimeGetsTheAnswer_AndNoTimeoutMessage()
		{
			var socket = new Socket();
			var handler = Handler(socket);
			var answer = handler.DisplayAlert("Změna", "Zakázka Gama", "Ano", "Ne");
			AlertAnswered(handler, 1, true);
			Assert.True(answer.Result);
			Thread.Sleep(200);
			Assert.Single(socket.Sent);
			Assert.Contains("\"type\":\"displayAlert\"", socket.Sent[0]);
		}

		[Fact]
		public void AFailedSendFailsTheAlertAndTheFormAtOnce()
		{
			var handler = Handler(new Socket { Fail = new ConnectionLost() });
			Assert.Throws<AggregateException>(() => handler.DisplayAlert("Změna", "Zakázka Gama", "Ano", "Ne").Wait(TimeSpan.FromSeconds(5)));
			Assert.Throws<AggregateException>(() => handler.OpenForm("259541,11241").Wait(TimeSpan.FromSeconds(5)));
		}
	}
}
