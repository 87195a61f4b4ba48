/*
 * Opens the host's PocketCamera.Web pipe as the web service does, then keeps the op field of the
 * first packet the host sends, which callers check for "busy" before sending frames.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace PocketCamera.Tests
{
    /// <summary>A client of the host's web bridge pipe, as the local web service connects.</summary>
    sealed class Bridge : IDisposable
    {
        public readonly NamedPipeClientStream Pipe = new NamedPipeClientStream(".", "PocketCamera.Web", PipeDirection.InOut, PipeOptions.Asynchronous);
        public string Op;

        public static async Task<Bridge> Connect()
        {
            var bridge = new Bridge();
            bridge.Pipe.Connect(5000);
            byte[] answer = await Wire.Packet(bridge.Pipe);
            // Byte 0 of a packet is its kind, so the JSON text starts at index 1.
            bridge.Op = (string)Wire.Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(Encoding.UTF8.GetString(answer, 1, answer.Length - 1))["op"];
            return bridge;
        }

        public void Dispose() { Pipe.Dispose(); }
    }
}
