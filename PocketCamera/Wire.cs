/*
 * Frames messages over a stream as a 4-byte big-endian length, a kind byte and UTF-8 JSON. It also
 * provides random tokens and a string comparison whose timing does not depend on where the inputs
 * differ.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace PocketCamera {
/// <summary>Length-prefixed frames: byte kind, then a JSON object.</summary>
internal static class Wire {
    public const int MaxPacket=16*1024*1024;
    public static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
    public static async Task<byte[]> Read(Stream stream,int size){
        var data=new byte[size]; int offset=0;
        // Loops because ReadAsync may return fewer bytes than asked; a return of 0 means the
        // stream ended early.
        while(offset<size){ int n=await stream.ReadAsync(data,offset,size-offset); if(n==0)throw new EndOfStreamException(); offset+=n; }
        return data;
    }
    public static async Task<byte[]> Packet(Stream stream){
        // The length counts the kind byte, which stays first in the returned array; a length of 0
        // or over 16 MiB is rejected.
        var head=await Read(stream,4); uint len=((uint)head[0]<<24)|((uint)head[1]<<16)|((uint)head[2]<<8)|head[3];
        if(len<1||len>MaxPacket)throw new InvalidDataException("Invalid packet length");
        return await Read(stream,(int)len);
    }
    public static async Task Send(Stream stream,byte kind,object value){
        var body=Encoding.UTF8.GetBytes(Json.Serialize(value)); int len=body.Length+1; var packet=new byte[len+4];
        // A body of "{}" gives len 3 and the packet 00 00 00 03, kind, '{', '}'.
        packet[0]=(byte)(len>>24);packet[1]=(byte)(len>>16);packet[2]=(byte)(len>>8);packet[3]=(byte)len;packet[4]=kind;Buffer.BlockCopy(body,0,packet,5,body.Length);
        await stream.WriteAsync(packet,0,packet.Length);
    }
    /// <summary>
    /// Returns base64 of count random bytes, which is 4*ceil(count/3) characters long.
    /// </summary>
    public static string Random(int count){ var b=new byte[count]; using(var rng=RandomNumberGenerator.Create())rng.GetBytes(b); return Convert.ToBase64String(b); }
    /// <summary>Prevent secrets from being guessed through response timing.</summary>
    public static bool Equal(string a,string b){
        byte[] x=Encoding.UTF8.GetBytes(a??""),y=Encoding.UTF8.GetBytes(b??""); int diff=x.Length^y.Length;
        // Always walks the longer input and folds in the length difference; null compares as
        // empty.
        for(int i=0;i<Math.Max(x.Length,y.Length);i++) diff|=(i<x.Length?x[i]:0)^(i<y.Length?y[i]:0);
        return diff==0;
    }
}
}
