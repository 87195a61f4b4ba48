using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace PocketCamera.Tests
{
    // No key is made: every case here stays behind the signature check. These run after the desktop
    // has started, as two processes making Mono's first DPAPI user key at once keep different keys.
    [Collection("desktop")]
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own cache file, which Dispose deletes.
        /// </summary>
        readonly string cache = Path.Combine(Path.GetTempPath(), "pocketcamera-license-" + Guid.NewGuid().ToString("N") + ".bin");

        public void Dispose() { File.Delete(cache); }

        [Fact]
        public void MalformedOrBadlySignedTokensAreRefused()
        {
            var gate = new LicenseGate(cache);
            foreach (string token in new[] { "", "no-signature", "a.b.c" })
                Assert.Equal("授权凭据无效", Assert.Throws<InvalidDataException>(() => gate.Accept(token)).Message);
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"v\":1,\"device\":\"" + gate.Device + "\",\"iat\":0,\"exp\":1}"));
            // The payload is well formed and names this device. Its 256 zero bytes of signature
            // get past parsing, so the refusal comes from the signature check itself.
            Assert.Equal("授权签名不正确", Assert.Throws<InvalidDataException>(() => gate.Accept(payload + "." + Convert.ToBase64String(new byte[256]))).Message);
            Assert.False(gate.Allowed);
            // A refused token neither allows use nor writes a cache.
            Assert.False(File.Exists(cache));
        }

        [Fact]
        public void DenialIsCachedAndReadBack()
        {
            new LicenseGate(cache).Deny("授权已被停用");
            // A fresh gate reading the same file shows that the denial was stored rather than held
            // only in memory.
            var again = new LicenseGate(cache);
            Assert.Equal("授权已被停用", again.Status);
            Assert.Equal("未激活", again.Summary);
        }

        [Fact]
        public void LastSeenOverFiveMinutesAheadFlagsRollback()
        {
            // A lastSeen one minute ahead is within the five-minute margin, so the stored message
            // stands. Ten minutes ahead exceeds the margin and is reported as a clock rollback.
            foreach (var (ahead, status) in new[] { (60000L, "离线记录"), (600000L, "系统时间异常，请联网校验授权") })
            {
                byte[] plain = Encoding.UTF8.GetBytes(Wire.Json.Serialize(new { lease = (string)null, lastSeen = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ahead, message = "离线记录" }));
                // The cache is written as DPAPI CurrentUser-protected JSON, so the new gate reads
                // lastSeen from it.
                File.WriteAllBytes(cache, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
                Assert.Equal(status, new LicenseGate(cache).Status);
            }
        }
    }
}
