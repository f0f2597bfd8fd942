using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace SupportAgent.Core
{
    /// <summary>
    /// The binary frame layout for the screen-share "frame" channel:
    /// 4-byte big-endian header length · UTF-8 JSON header · JPEG bytes.
    /// </summary>
    public static class ScreenFrameCodec
    {
        public static byte[] Build(JObject header, byte[] jpeg)
        {
            var json = Encoding.UTF8.GetBytes(header.ToString(Newtonsoft.Json.Formatting.None));
            var frame = new byte[4 + json.Length + jpeg.Length];
            // Length is written big-endian, most significant byte first, to match Read.
            frame[0] = (byte)(json.Length >> 24);
            frame[1] = (byte)(json.Length >> 16);
            frame[2] = (byte)(json.Length >> 8);
            frame[3] = (byte)json.Length;
            Buffer.BlockCopy(json, 0, frame, 4, json.Length);
            Buffer.BlockCopy(jpeg, 0, frame, 4 + json.Length, jpeg.Length);
            return frame;
        }

        /// <summary>Header + JPEG start offset, or null when malformed.</summary>
        public static (JObject Header, int JpegStart)? Read(byte[] frame)
        {
            if (frame.Length < 4) return null;
            // A first byte of 0x80 or more makes len negative, which the next check rejects.
            var len = (frame[0] << 24) | (frame[1] << 16) | (frame[2] << 8) | frame[3];
            // A zero length is rejected, and the header may not run past the buffer; the JPEG part
            // may be empty.
            if (len <= 0 || len > frame.Length - 4) return null;
            try
            {
                // Returns the offset instead of copying the JPEG so callers read it in place.
                return (JObject.Parse(Encoding.UTF8.GetString(frame, 4, len)), 4 + len);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return null;
            }
        }
    }
}
