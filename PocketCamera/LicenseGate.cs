/*
 * Holds an offline lease bound to this machine and Windows user. Accept verifies a signed token
 * against the embedded key and the device hash. Save stores the lease, a clock high-water mark and
 * a message in a DPAPI-encrypted file, which the constructor reads back and re-verifies. Callers
 * poll Allowed and NeedsCheck and report results through Accept or Deny.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
namespace PocketCamera {
/// <summary>Device-bound offline lease, verified against an embedded public key and cached locally with DPAPI.</summary>
internal sealed class LicenseGate {
    const string PublicKey="<RSAKeyValue><Modulus>5H59tdKknSKVIADSpj+kC7lsEFJG2WWyWmckN57WEDfF9YEdNv9wbbUVnc2q7/mBDibolsMClYA0b93LfFWk/eTb+THUnjE6qHcTnRt6BVMDmA5ww6YTtpaqKvCMtJMOVZq+vLhzoB1jpdkLgx3sjByQYScK/nAkSqDCI1CVmdms3mtkkyGBF3r8wRRvHEYYLT5J9RoD05AGLkKbvNddfzq9Wv1SWMruxCzWOlxtTMCO4GNx8XE6fyIZ07bWPBTMrg2copkKJ2yvYotYW/elmlDTr8WJ66+hRmAZyi79O/B6oreBiDzBM3CzWJsnaFgt4yg7F58s13MevEdS0ZPJ9w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    public readonly string Device;
    readonly object gate=new object();
    readonly string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PocketCamera","license.bin");
    string lease,message="尚未激活，请输入发布者提供的激活码";
    /// <summary>
    /// Unix milliseconds; lastSeen is the highest clock value seen, used to detect a clock that has
    /// been set back.
    /// </summary>
    long expires,issued,lastSeen,lastSaved,licenseExpires;
    bool rollback;
    static long Now { get{ return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }
    public LicenseGate(string cachePath=null){
        if(cachePath!=null) path=cachePath;
        string id;using(var k=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")){ id=Convert.ToString(k.GetValue("MachineGuid")); }
        if(string.IsNullOrEmpty(id))throw new InvalidOperationException("无法读取电脑身份");
        // Lowercase hex SHA-256 of the machine GUID plus the user SID, always 64 characters, so a
        // lease issued for another user or machine fails Accept.
        using(var h=SHA256.Create()) Device=BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(id+"|"+WindowsIdentity.GetCurrent().User.Value))).Replace("-","").ToLowerInvariant();
        try{ if(File.Exists(path)){
            var p=Wire.Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser)));
            // A clock more than 300000 ms (five minutes) behind the stored mark sets rollback.
            lastSeen=Convert.ToInt64(p["lastSeen"]); if(Now+300000L<lastSeen) rollback=true;
            // With save=false, rollback and lastSeen keep their loaded values; any failure,
            // including a missing key, lands in the catch and leaves no lease.
            if(p["lease"]!=null)Accept(Convert.ToString(p["lease"]),false);else if(p.ContainsKey("message"))message=Convert.ToString(p["message"]);
        }}catch{ message="本机授权记录无效，请联网重新激活"; }
    }
    /// <summary>
    /// Turns base64url into base64 and pads it to a multiple of four: "abc" becomes "abc=".
    /// </summary>
    static byte[] Decode(string s){ s=s.Replace('-','+').Replace('_','/'); return Convert.FromBase64String(s.PadRight((s.Length+3)/4*4,'=')); }
    public void Accept(string token,bool save=true){
        lock(gate) {
            if(string.IsNullOrEmpty(token) || token.Length>8192) throw new InvalidDataException("授权凭据无效");
            // The signature covers the encoded payload text, not the decoded JSON.
            var f=token.Split('.'); if(f.Length!=2) throw new InvalidDataException("授权凭据无效");
            using(var rsa=new RSACryptoServiceProvider()){ rsa.PersistKeyInCsp=false; rsa.FromXmlString(PublicKey); if(!rsa.VerifyData(Encoding.UTF8.GetBytes(f[0]),CryptoConfig.MapNameToOID("SHA256"),Decode(f[1]))) throw new InvalidDataException("授权签名不正确"); }
            var p=Wire.Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Decode(f[0])));
            long iat=Convert.ToInt64(p["iat"]),exp=Convert.ToInt64(p["exp"]);
            // The lease span is capped at 259200000 ms (three days); an exp already in the past
            // passes here and only fails Allowed.
            if(Convert.ToInt32(p["v"])!=1||Convert.ToString(p["device"])!=Device||exp<=iat||exp-iat>259200000L||iat>Now+300000L)throw new InvalidDataException("授权与此电脑不匹配或时间无效");
            lease=token;issued=iat;expires=exp;licenseExpires=p["licenseExpires"]==null?0L:Convert.ToInt64(p["licenseExpires"]);
            // Only a freshly accepted lease clears rollback and re-stamps the clock before saving.
            if(save){rollback=false;lastSeen=Now;Save();}
            message=licenseExpires==0?"已激活 · 永久授权":"已激活 · 到期 "+DateTimeOffset.FromUnixTimeMilliseconds(licenseExpires).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }
    }
    /// <summary>
    /// Every read raises the high-water mark, so rollback stays latched until a saved Accept.
    /// </summary>
    public bool Allowed{ get{ lock(gate){ long n=Now; if(n+300000L<lastSeen)rollback=true; lastSeen=Math.Max(n,lastSeen); return !rollback&&lease!=null&&n<expires; } } }
    /// <summary>
    /// Also true once the lease is a day old (86400000 ms); the nested lock is re-entrant.
    /// </summary>
    public bool NeedsCheck{ get{ lock(gate){ return !Allowed||Now-issued>=86400000L; } } }
    public string Summary{ get{ lock(gate) return Allowed?(licenseExpires==0?"已激活 · 永久授权":"已激活 · 到期 "+DateTimeOffset.FromUnixTimeMilliseconds(licenseExpires).ToLocalTime().ToString("yyyy-MM-dd HH:mm")):(lease==null?"未激活":"授权失效，请联网校验"); } }
    /// <summary>
    /// Order matters: rollback outranks a missing lease, which outranks expiry.
    /// </summary>
    public string Status{ get{ lock(gate){ if(rollback)return "系统时间异常，请联网校验授权"; if(lease==null)return message; if(Now>=expires)return "授权已到期或离线超过3天，请联网校验"; return message; } } }
    public void Deny(string reason){ lock(gate){ lease=null;expires=0;message=reason;Save();} }
    /// <summary>
    /// Saves at most once per 60000 ms, and only while a lease is held.
    /// </summary>
    public void PersistClock(){lock(gate) if(lease!=null&&Now-lastSaved>=60000L)Save();}
    /// <summary>
    /// Writing to .tmp and then calling File.Replace keeps the old record intact if the write
    /// fails.
    /// </summary>
    void Save(){ Directory.CreateDirectory(Path.GetDirectoryName(path));lastSeen=Math.Max(Now,lastSeen);lastSaved=Now; var plain=Encoding.UTF8.GetBytes(Wire.Json.Serialize(new {lease,lastSeen,message}));var tmp=path+".tmp"; File.WriteAllBytes(tmp,ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser)); if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path); }
}
}
